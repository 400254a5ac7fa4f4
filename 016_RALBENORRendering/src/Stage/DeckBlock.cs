using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// One raised piece of deck as the author describes it: where it stands, how wide and deep, how it
/// is turned in plan, how high it is and whether it is skirted.
/// </summary>
public readonly record struct DeckBlock(
    Vector2 Centre,
    Vector2 Size,
    float RotationDegrees,
    float Height,
    bool Skirted = true)
{
    /// <summary>
    /// Smallest width, depth or height a deck or floor is drawn at, in metres.
    /// </summary>
    public const float MinDimension = 0.05f;

    /// <summary>
    /// <see cref="Size"/> with each dimension raised to at least <see cref="MinDimension"/>; a zero,
    /// negative or non-finite dimension is drawn at <see cref="MinDimension"/>.
    /// </summary>
    public Vector2 DrawnSize => new(ClampDimension(Size.X), ClampDimension(Size.Y));

    /// <summary>
    /// <see cref="Height"/> clamped the same way as <see cref="DrawnSize"/>. The author's own number is
    /// still stored as it was typed.
    /// </summary>
    public float DrawnHeight => ClampDimension(Height);

    /// <summary>
    /// Written so NaN fails the first test and infinity the second, both falling to MinDimension.
    /// </summary>
    internal static float ClampDimension(float dimension) =>
        dimension >= MinDimension && float.IsFinite(dimension) ? dimension : MinDimension;

    /// <summary>
    /// The world transform this draws at: turned <see cref="RotationDegrees"/> about the vertical,
    /// then moved to <see cref="Centre"/> at <see cref="DrawnHeight"/>.
    /// </summary>
    public Matrix4x4 Frame => PlanGeometry.BuildFrame(Centre, RotationDegrees, DrawnHeight);

    /// <summary>
    /// Whether the plan point <paramref name="xz"/> falls on this block's footprint, taking its
    /// <see cref="RotationDegrees"/> into account.
    /// </summary>
    public bool ContainsPlan(Vector2 xz) =>
        PlanGeometry.ContainsRect(Centre, DrawnSize, RotationDegrees, xz);
}
