using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Logger;

namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
///     A base class for background workers that use a working interval between work cycles.
/// </summary>
public abstract class BackgroundWorkerBase : IBackgroundWorker
{
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="BackgroundWorkerBase"/> class.
    /// </summary>
    /// <param name="timingProvider">The timing provider.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="workingIntervalMilliseconds">The working interval in milliseconds.</param>
    /// <param name="startWork">Whether to start work immediately.</param>
    public BackgroundWorkerBase(ITimingProvider timingProvider, IRalbenorLogger logger, int workingIntervalMilliseconds,
        bool startWork = true)
    {
        // Guard throws on null, so the properties are never null after construction.
        Guard.IsNotNull(timingProvider);
        Guard.IsNotNull(logger);

        TimingProvider = timingProvider;
        Logger = logger;
        // When startWork is false the loop only sleeps until StartWork is called.
        DoWork = startWork;
        WorkingIntervalMilliseconds = workingIntervalMilliseconds;
    }

    /// <summary>
    /// Finalizer runs with disposing false, so only DoWork and the flag are touched, never managed
    /// objects.
    /// </summary>
    ~BackgroundWorkerBase()
    {
        Dispose(disposing: false);
    }

    /// <summary>
    /// Whether the worker is currently doing work.
    /// </summary>
    protected bool DoWork { get; set; }

    /// <summary>
    /// The system timing provider.
    /// </summary>
    protected ITimingProvider TimingProvider { get; set; }

    /// <inheritdoc />
    public IRalbenorLogger Logger { get; }

    /// <summary>
    /// The interval in milliseconds between two subsequent work cycles.
    /// </summary>
    public int WorkingIntervalMilliseconds { get; private set; }

    /// <inheritdoc />
    public void StartWork() => DoWork = true;

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Defines the actions required on Dispose. Called once at object dispose.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Makes disposal idempotent; later calls do nothing.
        if (_disposed) return;
        DoWork = false;
        _disposed = true;
    }

    /// <summary>
    /// The background work code that is being executed in a loop.
    /// </summary>
    public abstract void WorkStep();

    /// <summary>
    /// Updates the working interval at run-time.
    /// </summary>
    /// <param name="intervalMilliseconds">The updated interval in milliseconds.</param>
    public virtual void UpdateInterval(int intervalMilliseconds)
    {
        // Base only stores the value; subclasses apply it to their timers.
        WorkingIntervalMilliseconds = intervalMilliseconds;
    }
}
