using ReactiveUI;
using Splat;

namespace RALBENOR.Commands.Core;

public interface ICommandManager : IReactiveObject, IEnableLogger, IDisposable
{
    bool CanUndo { get; }
    bool CanRedo { get; }
    String UndoDescription { get; }
    String RedoDescription { get; }
    /// <summary>
    /// Bounds how many commands the undo history keeps.
    /// </summary>
    int MaxHistorySize { get; set; }
    /// <summary>
    /// True while an undo or redo is running, so command handlers can tell replayed changes from
    /// new user edits.
    /// </summary>
    bool IsUndoingOrRedoing { get; }

    /// <summary>True while a macro/reconcile op is suppressing command creation (higher-level command is the undo unit).</summary>
    bool ShouldSuppressCommandCreation { get; }

    /// <summary>True if executing a command should NOT clear undo/redo stacks
    /// (e.g. background auto-save).</summary>
    bool ShouldPreserveUndoHistory { get; }

    /// <summary>
    /// Minimum time that must pass since the last undo/redo before a new IUndoableCommand
    /// can be pushed. Blocks re-entrant macros from recording state changes that happened
    /// as a side-effect of the undo itself.
    /// </summary>
    TimeSpan CommandSuppressionWindow { get; set; }
    event EventHandler? UndoCompleted;
    event EventHandler? RedoCompleted;

    Task ExecuteAsync(IUndoableCommand command, CancellationToken ct = default);
    Task UndoAsync(CancellationToken ct = default);
    Task RedoAsync(CancellationToken ct = default);
    /// <summary>
    /// Commands executed before the returned handle is disposed are grouped under this description
    /// as one undo unit.
    /// </summary>
    IDisposable BeginCompoundOperation(string description);

    void Clear();

    /// <summary>
    /// Removes all commands in the undo and redo stacks whose runtime type is T.
    /// </summary>
    void RemoveCommandsOfType<T>() where T : class;
}
