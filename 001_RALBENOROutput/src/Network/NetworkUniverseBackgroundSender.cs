/*
 * Runs an ISendOutputJob on the timer worker from its base class. On each tick it copies the
 * current interval onto the job and blocks until one asynchronous step of the job finishes. The
 * worker thread starts inside the constructor, so the job must be ready before the sender is
 * built.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Logger;

namespace RALBENOR.Output.Network;

public class NetworkUniverseBackgroundSender : RalbenorTimerBackgroundWorker, INetworkUniverseBackgroundSender, IDisposable
{
    private readonly ISendOutputJob _job;

    public NetworkUniverseBackgroundSender(ITimingProvider timingProvider, IRalbenorLogger logger, int sendingIntervalMilliseconds, ISendOutputJob job)
        : base(timingProvider, logger, sendingIntervalMilliseconds, bc.bk(1) != 0, null)
    {
        Guard.IsNotNull(job, bb.bh(41338));
        _job = job;
        StartWorkingThread();
    }

    public override void WorkStep()
    {
        // The interval is copied on every step, so a change made through UpdateSendingInterval
        // reaches the job on the next tick.
        _job.IntervalMilliseconds = base.WorkingIntervalMilliseconds;
        var valueTask = _job.WorkStepAsync(base.ShutdownToken);
        // A ValueTask may be consumed only once. An unfinished one is converted to a Task before
        // blocking, while a finished one gives its result or exception directly.
        if (!valueTask.IsCompleted)
        {
            valueTask.AsTask().GetAwaiter().GetResult();
        }
        else
        {
            valueTask.GetAwaiter().GetResult();
        }
    }

    public void UpdateSendingInterval(int intervalMilliseconds)
    {
        UpdateInterval(intervalMilliseconds);
    }
}
