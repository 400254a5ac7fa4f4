namespace RALBENOR.Rendering.Abstractions;

/// <summary>
/// Optional capability for content sources whose ElapsedTime is actively tracked and
/// used by their internal animations (e.g. shader time uniforms, video playback clocks).
/// </summary>
public interface ITimeTrackingContentSource
{
    /// <summary>
    /// Read and written by the engine for scrubbing and time sync; only sources that implement this
    /// interface expose it.
    /// </summary>
    double ElapsedTime { get; set; }
}
