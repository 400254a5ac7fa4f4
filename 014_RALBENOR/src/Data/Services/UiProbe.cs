namespace RALBENOR.Data.Services;

/// <summary>
/// A view's pixels as a test would have seen them.
/// </summary>
/// <param name="Png"><see langword="null"/> unless a test asked for the picture.</param>
/// <param name="Width">The picture's width, in pixels.</param>
/// <param name="Height">The picture's height, in pixels.</param>
/// <param name="IncludesGpuContent">Whether the picture includes what the view drew on the GPU.</param>
public sealed record UiImage(
    byte[]? Png,
    int Width,
    int Height,
    bool IncludesGpuContent);

/// <summary>
/// A view measured over one frame: how many of its pixels changed and how many were drawn
/// and then lost.
/// </summary>
/// <param name="FlickeringPixels">
/// Pixels that differ from the same pixel a frame earlier.
/// </param>
/// <param name="BeamHolePixels">
/// Pixels that were drawn and then went again.
/// </param>
/// <param name="Marked">
/// A picture marking those pixels, <see langword="null"/> when the picture was not asked for.
/// </param>
public sealed record UiSteadiness(int FlickeringPixels, int BeamHolePixels, UiImage? Marked = null)
{
    /// <summary>Whether the view held still, which is what a pass is asserted from.</summary>
    public bool IsSteady => FlickeringPixels == 0 && BeamHolePixels == 0;
}
