/*
 * Keeps the undo and redo history of IUndoableCommand objects and runs each execute, undo and redo
 * one at a time by holding a one-slot semaphore. ExecuteAsync runs a command and pushes it onto
 * the undo stack, merging it with the top entry when the command allows, and clears redo.
 * UndoAsync and RedoAsync move single commands between the two stacks. While a scope from
 * BeginCompoundOperation is open, executed commands are collected into one CompoundCommand that is
 * pushed as a single entry when the outermost scope is disposed. Timestamps of the last execution
 * and of the last undo or redo feed time-window flags that callers can read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Services;
using ReactiveUI;

namespace RALBENOR.Commands.Core;

public sealed class CommandManager : ReactiveObject, ICommandManager, IShowSessionParticipant
{
    /// <summary>
    /// The top of each stack is the newest entry. Each stack object is also the lock that guards
    /// its own contents.
    /// </summary>
    private readonly Stack<IUndoableCommand> _undoStack = new();
    private readonly Stack<IUndoableCommand> _redoStack = new();
    private readonly IRalbenorLogger _logger;
    private readonly ITimingProvider _timingProvider;
    /// <summary>
    /// A single slot, held for the whole of ExecuteAsync, UndoAsync and RedoAsync, so those three
    /// never overlap. Clear, RemoveCommandsOfType and the compound begin and end methods do not
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// The first BeginCompoundOperation creates this and the outermost scope end pushes it. The
    /// depth counts nested open scopes, so inner scopes add commands to the same compound.
    /// </summary>
    private CompoundCommand? _activeCompoundCommand;
    private int _compoundOperationDepth;

    private bool _isUndoingOrRedoing;
    private bool _isExecuting;
    /// <summary>
    /// MinValue equals default(DateTime), so IsWithinTimeWindow treats a timestamp that has never
    /// been set as outside every window.
    /// </summary>
    private DateTime _lastUndoOrRedoOperation = DateTime.MinValue;
    private DateTime _lastCommandExecution = DateTime.MinValue;

    private TimeSpan _commandSuppressionWindow = TimeSpan.FromMilliseconds(500);
    private int _maxHistorySize = 100;

    public event EventHandler? UndoCompleted;
    public event EventHandler? RedoCompleted;

    public CommandManager(IRalbenorLogger logger, ITimingProvider timingProvider)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
    }

    /// <summary>
    /// A null handler means there are no subscribers and is skipped. Otherwise the handler is
    /// invoked directly on the UI thread or marshalled there through the timing provider.
    /// </summary>
    private void RaiseEventOnUiThread(EventHandler? eventHandler)
    {
        if (eventHandler == null)
            return;

        if (_timingProvider.CheckUiThread())
        {
            RaiseEvent(eventHandler);
        }
        else
        {
            _timingProvider.ExecuteInUIThread(() => RaiseEvent(eventHandler));
        }
    }

    /// <summary>
    /// Subscriber exceptions are logged and swallowed, so a failing handler cannot throw out of the
    /// finally blocks of UndoAsync and RedoAsync.
    /// </summary>
    private void RaiseEvent(EventHandler eventHandler)
    {
        try
        {
            eventHandler(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }

    /// <summary>
    /// False while a compound operation is open, because the commands collected so far are not on
    /// the stack yet.
    /// </summary>
    public bool CanUndo
    {
        get
        {
            lock (_undoStack)
            {
                return _undoStack.Count > 0 && _compoundOperationDepth == 0;
            }
        }
    }

    public bool CanRedo
    {
        get
        {
            lock (_redoStack)
            {
                return _redoStack.Count > 0 && _compoundOperationDepth == 0;
            }
        }
    }

    public string? UndoDescription
    {
        get
        {
            lock (_undoStack)
            {
                return _undoStack.Count > 0 ? _undoStack.Peek().Description : null;
            }
        }
    }

    public string? RedoDescription
    {
        get
        {
            lock (_redoStack)
            {
                return _redoStack.Count > 0 ? _redoStack.Peek().Description : null;
            }
        }
    }

    public int MaxHistorySize
    {
        get => _maxHistorySize;
        // Values of zero or less are rejected. The history is trimmed at once, so lowering the
        // limit from 100 to 10 on a full stack drops the 90 oldest entries.
        set
        {
            if (value <= 0)
                throw new ArgumentException("MaxHistorySize must be greater than zero.", nameof(value));

            this.RaiseAndSetIfChanged(ref _maxHistorySize, value);
            TrimHistoryIfNeeded();
        }
    }

    public bool IsUndoingOrRedoing => _isUndoingOrRedoing;

    /// <summary>
    /// True during an undo or redo and for one window after it ends. With the 500 ms default, an
    /// undo finishing at t=1000 ms suppresses until t=1500 ms.
    /// </summary>
    public bool ShouldSuppressCommandCreation
    {
        get
        {
            if (_isUndoingOrRedoing)
                return true;

            return IsWithinCommandSuppressionWindow(_lastUndoOrRedoOperation);
        }
    }

    /// <summary>
    /// Broader than ShouldSuppressCommandCreation: this also covers a running ExecuteAsync and the
    /// window after the last execution finished.
    /// </summary>
    public bool ShouldPreserveUndoHistory
    {
        get
        {
            if (_isExecuting || _isUndoingOrRedoing)
                return true;

            bool inUndoRedoWindow = IsWithinCommandSuppressionWindow(_lastCommandExecution);
            bool inUndoExecutionWindow = IsWithinCommandSuppressionWindow(_lastUndoOrRedoOperation);

            return inUndoRedoWindow || inUndoExecutionWindow;
        }
    }

    /// <summary>
    /// Elapsed UTC time is compared strictly against the window, so a zero window never matches. An
    /// unset timestamp reports TimeSpan.MaxValue and false.
    /// </summary>
    private bool IsWithinTimeWindow(DateTime timestamp, out TimeSpan timeSinceTimestamp)
    {
        if (timestamp == default)
        {
            timeSinceTimestamp = TimeSpan.MaxValue;
            return false;
        }

        timeSinceTimestamp = DateTime.UtcNow - timestamp;
        return timeSinceTimestamp < _commandSuppressionWindow;
    }

    private bool IsWithinCommandSuppressionWindow(DateTime operationTime)
    {
        return IsWithinTimeWindow(operationTime, out _);
    }

    public TimeSpan CommandSuppressionWindow
    {
        get => _commandSuppressionWindow;
        set
        {
            // Zero is accepted and turns both windows off.
            if (value < TimeSpan.Zero)
                throw new ArgumentException("Suppression window must be non-negative.", nameof(value));
            this.RaiseAndSetIfChanged(ref _commandSuppressionWindow, value);
        }
    }

    /// <summary>
    /// If the command throws, nothing is recorded and the exception is logged and rethrown. The
    /// ChangedNothing early return still passes through finally, which stamps the execution time
    /// and releases the semaphore.
    /// </summary>
    public async Task ExecuteAsync(IUndoableCommand command, CancellationToken ct = default)
    {
        if (command == null)
            throw new ArgumentNullException(nameof(command));

        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        _isExecuting = true;

        try
        {
            await command.ExecuteAsync(ct).ConfigureAwait(false);

            // Skip adding to undo stack if command reported no changes.
            if (command.ChangedNothing)
                return;

            // Inside a compound operation the command only joins the compound. The stacks stay
            // unchanged and no property notifications are raised until the outermost scope ends.
            if (_activeCompoundCommand != null)
            {
                _activeCompoundCommand.Add(command);
            }
            else
            {
                var commandToAdd = command;
                lock (_undoStack)
                {
                    if (_undoStack.Count > 0)
                    {
                        var lastCommand = _undoStack.Peek();
                        // The new command is asked whether it can merge with the current top. If
                        // MergeWith returns null, both commands stay as separate entries. Example:
                        // top A and new B merge into C, so the stack holds C instead of A then B.
                        if (command.CanMergeWith(lastCommand))
                        {
                            var mergedCommand = command.MergeWith(lastCommand);
                            if (mergedCommand != null)
                            {
                                _undoStack.Pop();
                                commandToAdd = mergedCommand;
                                _logger.LogDebug($"Merged command: {commandToAdd.Description}");
                            }
                        }
                    }

                    _undoStack.Push(commandToAdd);
                    // Any new history entry makes the redo entries unreachable.
                    _redoStack.Clear();
                    TrimHistoryIfNeeded();
                }

                // Logs the incoming command's description even when a merged command was stored.
                _logger.LogDebug($"Executed command: {command.Description}");
                RaiseUndoRedoPropertyChanges();
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            throw;
        }
        finally
        {
            _isExecuting = false;
            _lastCommandExecution = DateTime.UtcNow;
            _semaphore.Release();
        }
    }

    /// <summary>
    /// CanUndo is checked before waiting on the semaphore, and the stack is checked again under the
    /// lock because another operation may have emptied it meanwhile. If command.UndoAsync throws,
    /// the command has already been popped and is not pushed to redo.
    /// </summary>
    public async Task UndoAsync(CancellationToken ct = default)
    {
        if (!CanUndo)
            return;

        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        _isUndoingOrRedoing = true;

        try
        {
            IUndoableCommand? command;

            lock (_undoStack)
            {
                if (_undoStack.Count == 0)
                    return;

                command = _undoStack.Pop();
            }

            await command.UndoAsync(ct).ConfigureAwait(false);

            lock (_redoStack)
            {
                _redoStack.Push(command);
            }

            _logger.LogInfo($"Undone command: {command.Description}");
            RaiseUndoRedoPropertyChanges();
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            throw;
        }
        finally
        {
            // The flag, the timestamp and the semaphore release all come before the event.
            // Handlers therefore see IsUndoingOrRedoing as false and can start another operation.
            // The event is raised even after a failure or an empty stack.
            _isUndoingOrRedoing = false;
            _lastUndoOrRedoOperation = DateTime.UtcNow;
            _semaphore.Release();
            
            // Raise event on UI thread after all properties are set
            RaiseEventOnUiThread(UndoCompleted);
        }
    }

    /// <summary>
    /// Redo runs the command's ExecuteAsync again and pushes it straight back onto the undo stack,
    /// without merging, clearing redo or trimming.
    /// </summary>
    public async Task RedoAsync(CancellationToken ct = default)
    {
        if (!CanRedo)
            return;

        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        _isUndoingOrRedoing = true;

        try
        {
            IUndoableCommand? command;

            lock (_redoStack)
            {
                if (_redoStack.Count == 0)
                    return;

                command = _redoStack.Pop();
            }

            await command.ExecuteAsync(ct).ConfigureAwait(false);

            lock (_undoStack)
            {
                _undoStack.Push(command);
            }

            _logger.LogInfo($"Redone command: {command.Description}");
            RaiseUndoRedoPropertyChanges();
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            throw;
        }
        finally
        {
            _isUndoingOrRedoing = false;
            _lastUndoOrRedoOperation = DateTime.UtcNow;
            _semaphore.Release();
            
            // Raise event on UI thread after all properties are set
            RaiseEventOnUiThread(RedoCompleted);
        }
    }

    /// <summary>
    /// Every call increments the depth and must be matched by disposing the returned scope.
    /// Properties are re-raised because CanUndo and CanRedo turn false while the depth is above
    /// zero.
    /// </summary>
    public IDisposable BeginCompoundOperation(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Description cannot be null or empty.", nameof(description));

        _compoundOperationDepth++;

        if (_activeCompoundCommand == null)
        {
            // The outermost description names the compound; nested descriptions only appear in log
            // messages.
            _activeCompoundCommand = new CompoundCommand(description, []);
            _logger.LogDebug($"Started compound operation: {description}");
        }

        RaiseUndoRedoPropertyChanges();
        return new CompoundOperationScope(this, description);
    }

    ShowSessionPhase IShowSessionParticipant.Phase => ShowSessionPhase.DataProjections;

    void IShowSessionParticipant.Attach(RALBENOR.Data.Services.ShowSession session, CompositeDisposable d)
    {
        // Clear is registered as a disposal action, so the history is wiped when the session's
        // disposables are disposed.
        d.Add(Disposable.Create(Clear));
    }

    /// <summary>
    /// Neither takes the semaphore nor touches an open compound, so commands collected in a pending
    /// compound survive.
    /// </summary>
    public void Clear()
    {
        lock (_undoStack)
        {
            _undoStack.Clear();
        }

        lock (_redoStack)
        {
            _redoStack.Clear();
        }

        _logger.LogDebug("Cleared command history");
        RaiseUndoRedoPropertyChanges();
    }

    /// <summary>
    /// Where enumerates each stack from top to bottom, so pushing the kept list back in reverse
    /// restores the original order. Example: top-to-bottom A, B, C with B of type T keeps A and C,
    /// pushes C then A, and A is on top again.
    /// </summary>
    public void RemoveCommandsOfType<T>() where T : class
    {
        int removedFromUndo = 0;
        int removedFromRedo = 0;

        lock (_undoStack)
        {
            var originalCount = _undoStack.Count;
            var itemsToKeep = _undoStack.Where(cmd => cmd is not T).ToList();
            _undoStack.Clear();

            for (int i = itemsToKeep.Count - 1; i >= 0; i--)
            {
                _undoStack.Push(itemsToKeep[i]);
            }

            removedFromUndo = originalCount - _undoStack.Count;
        }

        lock (_redoStack)
        {
            var originalCount = _redoStack.Count;
            var itemsToKeep = _redoStack.Where(cmd => cmd is not T).ToList();
            _redoStack.Clear();

            for (int i = itemsToKeep.Count - 1; i >= 0; i--)
            {
                _redoStack.Push(itemsToKeep[i]);
            }

            removedFromRedo = originalCount - _redoStack.Count;
        }

        if (removedFromUndo > 0 || removedFromRedo > 0)
        {
            _logger.LogDebug($"Removed {removedFromUndo + removedFromRedo} commands of type {typeof(T).Name} (undo: {removedFromUndo}, redo: {removedFromRedo})");
            RaiseUndoRedoPropertyChanges();
        }
    }

    /// <summary>
    /// Only the semaphore is released; the stacks are left as they are.
    /// </summary>
    public void Dispose()
    {
        _semaphore?.Dispose();
    }

    /// <summary>
    /// Each pass copies the stack top-first, drops the last array element (the oldest entry) by
    /// starting at Length-2, and pushes the rest back in reverse. Example: a limit of 2 and C, B, A
    /// yields C, B. Callers already hold the lock; Monitor locks are re-entrant.
    /// </summary>
    private void TrimHistoryIfNeeded()
    {
        lock (_undoStack)
        {
            while (_undoStack.Count > _maxHistorySize)
            {
                var items = _undoStack.ToArray();
                _undoStack.Clear();

                for (int i = items.Length - 2; i >= 0; i--)
                {
                    _undoStack.Push(items[i]);
                }
            }
        }
    }

    private void RaiseUndoRedoPropertyChanges()
    {
        this.RaisePropertyChanged(nameof(CanUndo));
        this.RaisePropertyChanged(nameof(CanRedo));
        this.RaisePropertyChanged(nameof(UndoDescription));
        this.RaisePropertyChanged(nameof(RedoDescription));
    }

    /// <summary>
    /// Only the close that brings the depth to zero records anything. A compound with no commands
    /// is discarded, and a non-empty one is pushed without trying to merge it with the top.
    /// </summary>
    private void EndCompoundOperation(string description)
    {
        _compoundOperationDepth--;

        if (_compoundOperationDepth == 0 && _activeCompoundCommand != null)
        {
            if (_activeCompoundCommand.CommandCount > 0)
            {
                lock (_undoStack)
                {
                    _undoStack.Push(_activeCompoundCommand);
                    _redoStack.Clear();
                    TrimHistoryIfNeeded();
                }

                _logger.LogDebug($"Completed compound operation: {description} ({_activeCompoundCommand.CommandCount} commands)");
            }
            else
            {
                _logger.LogDebug($"Completed empty compound operation: {description}");
            }

            _activeCompoundCommand = null;
            RaiseUndoRedoPropertyChanges();
        }
    }

    /// <summary>
    /// The _disposed flag makes repeated Dispose calls end the operation only once, keeping the
    /// depth count balanced.
    /// </summary>
    private sealed class CompoundOperationScope : IDisposable
    {
        private readonly CommandManager _manager;
        private readonly string _description;
        private bool _disposed;

        public CompoundOperationScope(CommandManager manager, string description)
        {
            _manager = manager;
            _description = description;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _manager.EndCompoundOperation(_description);
                _disposed = true;
            }
        }
    }
}
