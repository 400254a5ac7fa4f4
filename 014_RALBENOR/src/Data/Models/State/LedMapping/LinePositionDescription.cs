/*
 * Holds a line's placement as a relative center point plus an integer rotation angle, settable
 * only at initialization.
 */
namespace RALBENOR.Data.Models.State.LedMapping;

/// <summary>
/// Record equality makes two descriptions equal when center and angle match.
/// </summary>
public record LinePositionDescription : IPositionDescription
{
    /// <inheritdoc />
    public double RelativeCenterX { get; init; }

    /// <inheritdoc />
    public double RelativeCenterY { get; init; }

    /// <inheritdoc />
    public int RotateAngle { get; init; }
}
