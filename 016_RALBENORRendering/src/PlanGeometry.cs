using System.Numerics;

/// <summary>
/// Plan-space math shared by floor slabs and decks. Rotations are taken in degrees about the
/// vertical; non-finite inputs are read as zero.
/// </summary>
internal static class PlanGeometry
{
    private const float DegToRad = 0.017453292f;

    private const float Epsilon = 0.0001f;

    /// <summary>
    /// A turn of <paramref name="degrees"/> about the vertical, followed by the move to
    /// <paramref name="centre"/> at <paramref name="height"/>.
    /// </summary>
    public static Matrix4x4 BuildFrame(Vector2 centre, float degrees, float height)
    {
        float angle = Finite(degrees);
        Matrix4x4 translation = Matrix4x4.CreateTranslation(Finite(centre.X), height, Finite(centre.Y));
        // A zero angle skips the rotation and gives the translation alone; height is passed
        // through unchecked.
        return angle != 0f ? Matrix4x4.CreateRotationY(angle * DegToRad) * translation : translation;
    }

    /// <summary>
    /// Whether <paramref name="point"/> lies on a rectangle of <paramref name="size"/> centred at
    /// <paramref name="centre"/> and turned by <paramref name="degrees"/>: the point's offset is turned
    /// back into the rectangle's own frame and tested against its half-size.
    /// </summary>
    public static bool ContainsRect(Vector2 centre, Vector2 size, float degrees, Vector2 point)
    {
        (float sin, float cos) = MathF.SinCos(Finite(degrees) * DegToRad);
        Vector2 offset = point - new Vector2(Finite(centre.X), Finite(centre.Y));
        // Turning by the block's own angle undoes CreateRotationY, whose +angle sends +X toward -Z
        // in plan; this maps the offset back into the rectangle's axes.
        float localX = offset.X * cos - offset.Y * sin;
        float localZ = offset.X * sin + offset.Y * cos;
        // Epsilon widens the test by 0.1 mm so points on the edge still count despite rounding in
        // the turn.
        return MathF.Abs(localX) <= size.X / 2f + Epsilon &&
               MathF.Abs(localZ) <= size.Y / 2f + Epsilon;
    }

    /// <summary>
    /// The axis-aligned plan bounds of a rectangle of <paramref name="size"/> centred at
    /// <paramref name="centre"/> and turned by <paramref name="degrees"/>.
    /// </summary>
    public static (Vector2 Min, Vector2 Max) GetBounds(Vector2 centre, Vector2 size, float degrees)
    {
        (float sin, float cos) = MathF.SinCos(Finite(degrees) * DegToRad);
        // Each half-extent is the projected reach of both half-sides. Example: a 4 by 2 rectangle
        // at 90° gives extents 1 and 2, swapping width and depth.
        var extent = new Vector2(
            MathF.Abs(cos) * size.X / 2f + MathF.Abs(sin) * size.Y / 2f,
            MathF.Abs(sin) * size.X / 2f + MathF.Abs(cos) * size.Y / 2f);
        var middle = new Vector2(Finite(centre.X), Finite(centre.Y));
        return (middle - extent, middle + extent);
    }

    private static float Finite(float value) => float.IsFinite(value) ? value : 0f;
}
