using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Logger;

namespace RALBENOR.Output.Network;

/// <summary>
/// Runs a send job on the program's timer worker thread, one step per interval, until disposed.
/// </summary>
public sealed class NetworkUniverseTimerSender : RalbenorTimerBackgroundWorker, INetworkUniverseBackgroundSender
{
    private readonly ISendOutputJob job;
    private Action? onDisposed;

    public NetworkUniverseTimerSender(ITimingProvider timingProvider, IRalbenorLogger logger, ISendOutputJob job,
        int intervalMilliseconds, Action? onDisposed = null)
        : base(timingProvider, logger, intervalMilliseconds)
    {
        this.job = job;
        this.onDisposed = onDisposed;
        StartWorkingThread();
    }

    /// <summary>
    /// One step of the job; the worker waits for its end before the next timer trigger.
    /// </summary>
    public override void WorkStep() => job.WorkStepAsync(ShutdownToken).AsTask().GetAwaiter().GetResult();

    /// <inheritdoc />
    public void UpdateSendingInterval(int intervalMilliseconds) => UpdateInterval(intervalMilliseconds);

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The owner hears of the end once, however often the sender is disposed.
        Interlocked.Exchange(ref onDisposed, null)?.Invoke();
    }
}
