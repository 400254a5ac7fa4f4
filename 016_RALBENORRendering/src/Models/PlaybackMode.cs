namespace RALBENOR.Rendering.Models;

/// <summary>
/// Controls how a canvas determines whether its content source is playing or paused.
/// </summary>
public enum PlaybackMode
{
    /// <summary>
    /// Engine automatically determines play state.
    /// </summary>
    Auto = 0,

    /// <summary>
    /// User explicitly set the content to play.
    /// </summary>
    ManualPlay = 1,

    /// <summary>
    /// User explicitly paused the content.
    /// </summary>
    ManualPause = 2,
    /// <summary>Plays continuously at normal speed.</summary>
    StandardSpeed = 3,
}
