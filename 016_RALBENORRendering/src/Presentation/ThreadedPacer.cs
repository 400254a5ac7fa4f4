using System.Diagnostics;

namespace RALBENOR.Rendering.Presentation;

/// <summary>
/// Pacer whose vertical blanks come from a blocking wait on its own background thread: each
/// completed wait raises <see cref="OnVsync"/>. A wait that reports failure or a loop that
/// throws stops the pacer and records why in <see cref="FailureKind"/>.
/// </summary>
public abstract class ThreadedPacer : IPresentationPacer
{
    private readonly object _gate = new();
    private Thread? _thread;
    private volatile bool _running;

    public event Action<PacerVsyncEventArgs>? OnVsync;

    public bool IsRunning => _running;

    public abstract PacerKind Kind { get; }

    public PacerFailureKind FailureKind { get; private set; }

    public void Start()
    {
        lock (_gate)
        {
            if (_running)
                return;
            _running = true;
            FailureKind = PacerFailureKind.None;
            _thread = new Thread(Loop) { Name = $"{Kind}Pacer", IsBackground = true };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            _running = false;
            thread = _thread;
            _thread = null;
        }

        WakeWaiter();
        if (thread != null && thread != Thread.CurrentThread)
            thread.Join();
    }

    /// <summary>
    /// Blocks until the next vertical blank. Returns the failure that ends the loop, or
    /// <see cref="PacerFailureKind.None"/> to go on.
    /// </summary>
    protected abstract PacerFailureKind WaitForVsync();

    /// <summary>Releases a thread blocked in <see cref="WaitForVsync"/> when the pacer stops.</summary>
    protected virtual void WakeWaiter()
    {
    }

    private void Loop()
    {
        try
        {
            while (_running)
            {
                PacerFailureKind failure = WaitForVsync();
                if (failure != PacerFailureKind.None)
                {
                    FailureKind = failure;
                    _running = false;
                    return;
                }

                if (_running)
                    OnVsync?.Invoke(new PacerVsyncEventArgs(Stopwatch.GetTimestamp()));
            }
        }
        catch (Exception ex)
        {
            RALBENOR.Utils.ClaudeDebugLog.Write($"{Kind}Pacer loop {ex.GetType().Name}: {ex.Message}");
            FailureKind = PacerFailureKind.LoopUnhandledException;
            _running = false;
        }
    }

    public virtual void Dispose()
    {
        Stop();
    }
}
