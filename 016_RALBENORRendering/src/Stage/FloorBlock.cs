using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// A floor slab lying in the plan: where it stands, how wide and deep, and how it is turned about
/// the vertical. Unlike a <see cref="DeckBlock"/> it keeps no height of its own.
/// </summary>
public readonly record struct FloorBlock(
    Vector2 Centre,
    Vector2 Size,
    float RotationDegrees)
{
    /// <summary>
    /// <see cref="Size"/> with the same <see cref="DeckBlock.MinDimension"/> clamp a deck uses.
    /// </summary>
    public Vector2 DrawnSize => new(DeckBlock.ClampDimension(Size.X), DeckBlock.ClampDimension(Size.Y));

    /// <summary>
    /// The world transform this draws at: turned <see cref="RotationDegrees"/> about the vertical,
    /// then moved to <see cref="Centre"/> at ground level.
    /// </summary>
    public Matrix4x4 Frame => PlanGeometry.BuildFrame(Centre, RotationDegrees, 0f);

    /// <summary>
    /// Whether the plan point <paramref name="xz"/> falls on this slab's footprint, taking its
    /// <see cref="RotationDegrees"/> into account.
    /// </summary>
    public bool ContainsPlan(Vector2 xz) =>
        PlanGeometry.ContainsRect(Centre, DrawnSize, RotationDegrees, xz);
}
