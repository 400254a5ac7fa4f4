/*
 * A startable and stoppable pacer that raises OnVsync, reports its pacing kind and running state,
 * and records why its loop stopped.
 */
namespace RALBENOR.Rendering.Presentation;

public enum PacerKind
{
    DwmFlush,
    Sleep,
    DisplayLink,
}

public enum PacerFailureKind
{
    /// <summary>
    /// As the zero value, a FailureKind left at its default reads as None.
    /// </summary>
    None,
    DwmFlushReturnedError,
    LoopUnhandledException,
}

public interface IPresentationPacer : IDisposable
{
    event Action<PacerVsyncEventArgs>? OnVsync;
    void Start();
    void Stop();
    
    bool IsRunning { get; }
    PacerKind Kind { get; }
    
    /// <summary>Set when the loop died (error or exception).</summary>
    PacerFailureKind FailureKind { get; }
}
