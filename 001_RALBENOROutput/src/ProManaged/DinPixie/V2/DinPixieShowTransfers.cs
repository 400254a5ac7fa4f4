/*
 * Runs upload, full-read and erase transfers against one client, one at a time, and also allows an
 * inline partial read that excludes them. Start records each transfer as _last under the lock and
 * gives it a completion task. It then queues RunAsync on the background worker and raises change
 * notifications when the transfer starts and when it ends. Current, Last and Completion read _last
 * under the same lock. ReadPartAsync is guarded by its own flag. Exceptions from change listeners
 * are logged rather than rethrown.
 */
using RALBENOR.Data.Logger;
using RALBENOR.Data.Time;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed class DinPixieShowTransfers
{
    /// <summary>
    /// Guards _last and _readPartInProgress; the _changed delegate is not updated under it.
    /// </summary>
    private readonly object _lock = new();
    private readonly IRalbenorLogger _logger;
    private readonly IBackgroundWork _background;
    private readonly CancellationToken _cancellationToken;
    private readonly Action _publishChanged;
    /// <summary>
    /// The most recently started transfer; it is kept after it ends so Last can still report it.
    /// </summary>
    private DinPixieShowTransfer? _last;
    private bool _readPartInProgress;
    private EventHandler? _changed;

    internal DinPixieShowTransfers(
        IDinPixieShowClient client,
        IRalbenorLogger logger,
        IBackgroundWork background,
        CancellationToken cancellationToken,
        Action? publishChanged = null
    )
    {
        Client = client ?? throw new ArgumentNullException(nameof(client));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _background = background ?? throw new ArgumentNullException(nameof(background));
        _cancellationToken = cancellationToken;
        // A no-op default lets Start call the callback without a null check.
        _publishChanged = publishChanged ?? (static () => { });
    }

    internal IDinPixieShowClient Client { get; }

    /// <summary>
    /// Null once the last transfer has ended, even though Last still returns it.
    /// </summary>
    public DinPixieShowTransfer? Current
    {
        get
        {
            lock (_lock)
                return _last?.IsRunning == true ? _last : null;
        }
    }

    public DinPixieShowTransfer? Last
    {
        get
        {
            lock (_lock)
                return _last;
        }
    }

    public event EventHandler? Changed
    {
        add => _changed += value;
        remove => _changed -= value;
    }

    /// <summary>
    /// The continuation ignores the outcome, so the returned task completes normally when the last
    /// transfer ends, whether it succeeded, faulted or was canceled. It only covers the transfer
    /// current at the time of the call, and is already complete if none has started.
    /// </summary>
    internal Task Completion
    {
        get
        {
            lock (_lock)
                return _last?.Completion.ContinueWith(
                    static _ => { },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default
                ) ?? Task.CompletedTask;
        }
    }

    public DinPixieShowTransfer Upload(DinPixieShowImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return Start(
            new DinPixieShowTransfer(DinPixieShowTransferKind.Upload, image: image),
            async (transfer, ct) =>
            {
                DinPixieShowResult result = await Client.UploadAsync(image, transfer.CooperativeMode, ct)
                    .ConfigureAwait(false);
                return new DinPixieShowTransferResult(result, null);
            }
        );
    }

    public DinPixieShowTransfer Read(
        string destination,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> store
    )
    {
        ArgumentException.ThrowIfNullOrEmpty(destination);
        ArgumentNullException.ThrowIfNull(store);
        return Start(
            new DinPixieShowTransfer(DinPixieShowTransferKind.Read, destination: destination),
            async (transfer, ct) =>
            {
                DinPixieShowReadResult read = await Client.ReadAsync(transfer.CooperativeMode, ct)
                    .ConfigureAwait(false);
                // The callback is only invoked for a Found result, which is taken to carry a
                // non-null image.
                if (read.Outcome == DinPixieShowReadOutcome.Found)
                    await store(read.Image!, ct).ConfigureAwait(false);

                return new DinPixieShowTransferResult(null, read);
            }
        );
    }

    public async Task<DinPixieShowReadResult> ReadPartAsync(
        uint offset,
        uint length,
        IProgress<DinPixieShowProgress>? progress,
        CancellationToken cancellationToken
    )
    {
        lock (_lock)
        {
            // The check and the flag set share one lock, so two callers cannot both pass.
            if (_readPartInProgress || _last?.IsRunning == true)
                throw new InvalidOperationException("DinPixieShow is busy with another transfer.");

            _readPartInProgress = true;
        }

        try
        {
            return await Client.ReadAsync(offset, length, progress, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the read throws or is canceled, so later transfers are not blocked.
            lock (_lock)
                _readPartInProgress = false;
        }
    }

    public DinPixieShowTransfer Erase()
    {
        return Start(
            new DinPixieShowTransfer(DinPixieShowTransferKind.Erase),
            async (transfer, ct) =>
            {
                DinPixieShowResult result = await Client.EraseAsync(transfer.CooperativeMode, ct)
                    .ConfigureAwait(false);
                return new DinPixieShowTransferResult(result, null);
            }
        );
    }

    private DinPixieShowTransfer Start(
        DinPixieShowTransfer transfer,
        Func<DinPixieShowTransfer, CancellationToken, Task<DinPixieShowTransferResult>> action
    )
    {
        // The completion task is attached to the transfer before the transfer becomes visible as
        // _last, so readers never see it without a Completion.
        TaskCompletionSource<DinPixieShowTransferResult> complete = new();
        lock (_lock)
        {
            if (_last?.IsRunning == true)
                throw new InvalidOperationException(
                    $"DinPixieShow {_last.Kind} must end before starting another transfer."
                );

            // Mirrors the check in ReadPartAsync, so the two kinds of work exclude each other in
            // both directions.
            if (_readPartInProgress)
                throw new InvalidOperationException("DinPixieShow partial read is in progress.");

            transfer.Completion = complete.Task;
            _last = transfer;
        }

        try
        {
            // Runs outside the lock; if it throws, the failure is only logged and the transfer
            // still starts.
            _publishChanged();
        }
        catch (Exception ex)
        {
            _logger.LogInfo($"DinPixieShow UI action failed: {ex.GetType().Name}: {ex.Message}");
        }

        // This is registered before the work is queued, so completion is never missed. The static
        // lambda receives this through the state argument.
        complete.Task.ContinueWith(
            static (task, state) => ((DinPixieShowTransfers)state!).CompleteChanged(task),
            this,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default
        );
        // The action receives the token given to the constructor, not a per-call token.
        _background.Run(() => RunAsync(transfer, action, complete));
        PublishChanged();
        return transfer;
    }

    private async Task RunAsync(
        DinPixieShowTransfer transfer,
        Func<DinPixieShowTransfer, CancellationToken, Task<DinPixieShowTransferResult>> action,
        TaskCompletionSource<DinPixieShowTransferResult> complete
    )
    {
        try
        {
            // Every outcome is funneled into the completion source: a result, a cancellation
            // carrying the exception's token, or a fault. The background task therefore does not
            // fault because of the action.
            complete.SetResult(await action(transfer, _cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException ex)
        {
            complete.SetCanceled(ex.CancellationToken);
        }
        catch (Exception ex)
        {
            complete.SetException(ex);
        }
    }

    /// <summary>
    /// Runs on whichever thread completed the source, because the continuation executes
    /// synchronously.
    /// </summary>
    private void CompleteChanged(Task<DinPixieShowTransferResult> task)
    {
        LogFault(task);
        PublishChanged();
    }

    private void PublishChanged()
    {
        try
        {
            // If one handler throws, the remaining handlers in the list are not called, and the
            // exception is logged.
            _changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogInfo("DinPixieShow UI notification failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void LogFault(Task<DinPixieShowTransferResult> task)
    {
        // A canceled task has no Exception, so only faults are logged; GetBaseException unwraps
        // the AggregateException.
        Exception? fault = task.Exception?.GetBaseException();
        if (fault is not null)
            _logger.LogInfo(
                "DinPixieShow observer task failed: " + fault.GetType().Name + ": " + fault.Message
            );
    }
}
