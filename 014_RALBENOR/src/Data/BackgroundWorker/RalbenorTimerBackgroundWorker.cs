/*
 * Runs the subclass's WorkStep over and over on its own background thread, paced by a timer that
 * comes from the supplied fabric or from RalbenorTimerFabric.Instance. The constructor creates the
 * thread, but it only runs once StartWorkingThread is called, and it loops until Dispose cancels
 * the shutdown token. While DoWork is false, the loop just sleeps for the interval. If WorkStep
 * throws, the exception is logged and the loop goes on. If waiting on the timer throws, the loop
 * sleeps for the interval instead.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Timers;

namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
/// A background worker based on hardware high-precision timers.
/// </summary>
public abstract class RalbenorTimerBackgroundWorker : BackgroundWorkerBase
{
    /// <summary>
    /// The underlying hardware timer.
    /// </summary>
    protected readonly IRalbenorTimer _ralbenorTimer;
    private readonly Thread _thread;
    private readonly CancellationTokenSource _shutdownTokenSource;

    /// <summary>
    /// Initializes a new instance of the <see cref="RalbenorTimerBackgroundWorker"/> class.
    /// </summary>
    protected RalbenorTimerBackgroundWorker(ITimingProvider timingProvider, IRalbenorLogger logger, int workingIntervalMilliseconds, bool startWork = true, IRalbenorTimerFabric? ralbenorTimerFabric = null)
        : base(timingProvider, logger, workingIntervalMilliseconds, startWork)
    {
        ralbenorTimerFabric ??= RalbenorTimerFabric.Instance;
        _ralbenorTimer = ralbenorTimerFabric.CreateTimer(Logger);
        _shutdownTokenSource = new CancellationTokenSource();

        // The timer starts running here, before the thread exists; SetTimer always stops the timer
        // first, so the same method also serves UpdateInterval.
        SetTimer(workingIntervalMilliseconds);

        _thread = new Thread(Routine)
        {
            IsBackground = true
        };
    }

    /// <summary>
    /// A worker on the system timing provider and the application log, ticking at the 60 fps
    /// update interval; its thread carries <paramref name="name"/>.
    /// </summary>
    protected RalbenorTimerBackgroundWorker(string name)
        : this(new TimingProvider(), SerilogLogger.Instance, AppConstraints.UpdateIntervalMillisecondsFor60Fps)
    {
        // The name is set after the chained constructor has built the thread, and before anything
        // can start it.
        _thread.Name = name;
    }

    private Thread Thread => _thread;

    /// <summary>
    /// Starts the background thread.
    /// </summary>
    protected void StartWorkingThread()
    {
        // Calling Thread.Start twice throws, so this check makes repeated calls harmless; once the
        // thread has finished, it cannot be restarted.
        if (Thread.ThreadState.HasFlag(ThreadState.Unstarted))
        {
            Thread.Start();
        }
    }

    /// <summary>
    /// Canceled upon destruction.
    /// </summary>
    protected CancellationToken ShutdownToken => _shutdownTokenSource.Token;

    /// <inheritdoc />
    public override void UpdateInterval(int intervalMilliseconds)
    {
        base.UpdateInterval(intervalMilliseconds);
        // The base property and the timer are updated together, so the sleep fallbacks and the
        // timer use the same interval.
        SetTimer(intervalMilliseconds);
    }

    private void SetTimer(int intervalMilliseconds)
    {
        _ralbenorTimer.Stop();

        var interval = TimeSpan.FromMilliseconds(intervalMilliseconds);
        _ralbenorTimer.Start(interval);
    }

    private void Routine()
    {
        while (!_shutdownTokenSource.IsCancellationRequested)
        {
            if (DoWork)
            {
                try
                {
                    WorkStep();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    Logger.LogInfo(ex.Message);
                }

                try
                {
                    // Waiting on the timer sets the pace of the cycles; if the wait fails, the
                    // sleep below stops the loop from spinning.
                    _ralbenorTimer.WaitForTrigger();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    TimingProvider.ThreadSleep(WorkingIntervalMilliseconds);
                }
            }
            else
            {
                // A paused worker checks DoWork about once per interval, so StartWork takes effect
                // within roughly one interval.
                TimingProvider.ThreadSleep(WorkingIntervalMilliseconds);
            }
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The loop only checks cancellation at the top of each pass, so a step or wait that is
        // already running finishes first.
        _shutdownTokenSource.Cancel();

        if (disposing)
        {
            // The timer is disposed only on explicit Dispose; the finalizer path leaves it alone.
            _ralbenorTimer.Dispose();
        }
    }
}
