namespace RALBENOR.Rendering.Models;

/// <summary>
///     Configuration for rendering, resolution, and performance settings.
/// </summary>
public sealed record RenderConfiguration
{
    /// <summary>
    ///     Minimum width (640x360 = 360p)
    /// </summary>
    public const int MinWidth = 640;

    /// <summary>
    ///     Minimum height (360p)
    /// </summary>
    public const int MinHeight = 360;

    /// <summary>
    ///     Maximum width (3840x2160 = 2160p UHD)
    /// </summary>
    public const int MaxWidth = 3840;

    /// <summary>
    ///     Maximum height (2160p)
    /// </summary>
    public const int MaxHeight = 2160;

    /// <summary>
    ///     Width of the canvas in pixels
    /// </summary>
    public int Width { get; init; } = 1920;

    /// <summary>
    ///     Height of the canvas in pixels
    /// </summary>
    public int Height { get; init; } = 1080;

    /// <summary>
    ///     Target frames per second for rendering
    /// </summary>
    public int TargetFps { get; init; } = 60;

    /// <summary>
    ///     Target frame time in milliseconds
    /// </summary>
    public int FrameTimeMs => 1000 / TargetFps;

    /// <summary>
    ///     Validates that the render dimensions are within supported bounds.
    /// </summary>
    /// <returns>A valid RenderConfiguration with clamped values if necessary.</returns>
    public RenderConfiguration Validate()
    {
        // Each axis is clamped on its own, so aspect ratio is not kept: 5000x1000 becomes
        // 3840x1000.
        int clampedWidth = Math.Clamp(Width, MinWidth, MaxWidth);
        int clampedHeight = Math.Clamp(Height, MinHeight, MaxHeight);
        if (clampedWidth != Width || clampedHeight != Height)
        {
            // A new record is returned only when something changed, so callers can test reference
            // equality to see whether clamping happened.
            RenderConfiguration configuration = this with { Width = clampedWidth, Height = clampedHeight };
            return configuration;
        }

        return this;
    }
}
