namespace RALBENOR.Rendering.Presentation;

/// <summary>One vertical blank reported by an <see cref="IPresentationPacer"/>.</summary>
public sealed class PacerVsyncEventArgs : EventArgs
{
    public PacerVsyncEventArgs(long timestamp)
    {
        Timestamp = timestamp;
    }

    /// <summary>The <see cref="System.Diagnostics.Stopwatch"/> timestamp of the blank.</summary>
    public long Timestamp { get; }
}
