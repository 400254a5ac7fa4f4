using System;

namespace RALBENOR.Rendering.Presentation;

/// <summary>Windows-only vsync-driven pacer.</summary>
public interface IWindowsPresentationPacer : IDisposable
{
    /// <summary>
    /// Raised for each vsync while the pacer is running.
    /// </summary>
    event System.Action<PacerVsyncEventArgs> OnVsync;

    /// <summary>
    /// Start pacing.
    /// </summary>
    void Start();

    /// <summary>
    /// Stop pacing. Call Dispose() for full cleanup.
    /// </summary>
    void Stop();

    /// <summary>
    /// True when the pacer is running.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Implementation kind.
    /// </summary>
    PacerKind Kind { get; }

    /// <summary>
    /// Indicates why the pacer could not start, if it failed.
    /// </summary>
    PacerFailureKind FailureKind { get; }
}
