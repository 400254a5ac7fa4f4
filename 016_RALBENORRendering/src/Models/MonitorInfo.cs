namespace RALBENOR.Rendering.Models;

/// <summary>
///     Information about a connected display monitor.
/// </summary>
/// <param name="Index">Zero-based monitor index as reported by the native layer.</param>
/// <param name="Name">Display name (e.g. "Built-in Retina Display").</param>
/// <param name="Width">Horizontal resolution in pixels.</param>
/// <param name="Height">Vertical resolution in pixels.</param>
/// <param name="X">Horizontal position in the combined desktop coordinate space.</param>
/// <param name="Y">Vertical position in the combined desktop coordinate space.</param>
/// <param name="IsPrimary">True if this is the main/built-in display.</param>
/// <param name="Kind">
///     Geometry classification relative to the primary display. Defaults to
///     <see cref="DisplayKind.Unknown" />.
/// </param>
public record MonitorInfo(
    int Index,
    string Name,
    int Width,
    int Height,
    int X,
    int Y,
    bool IsPrimary,
    DisplayKind Kind = DisplayKind.Unknown);
