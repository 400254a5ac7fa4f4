namespace RALBENOR.Avalonia.Utils.LedMapping;

/// <summary>
/// Configuration for LED snapping behavior with hysteresis support
/// </summary>
public sealed record PointSnapConfiguration
{
    /// <summary>
    /// Canvas size in pixels; relative positions are scaled by these when snapping to a
    /// neighbouring LED.
    /// </summary>
    public double CanvasWidth { get; init; }
    public double CanvasHeight { get; init; }
    public double LedWidth { get; init; }
    /// <summary>
    /// Snap distance as a fraction of LedWidth; with LedWidth 20 an LED snaps within 15 pixels.
    /// </summary>
    public double SnapThresholdMultiplier { get; init; } = 0.75; // Default threshold of 75%
    public double SnapExitThresholdMultiplier { get; init; } = 1.5; // Default exit threshold of 150% of snap threshold
}
