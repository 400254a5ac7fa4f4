using System.Numerics;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// A drop, resolved: where the block went and what it keeps.
/// </summary>
/// <param name="Mount">What the block goes onto.</param>
/// <param name="Position">Where the block ends up.</param>
/// <param name="RotationDegrees">Facing about the vertical, aligned to the bar.</param>
public readonly record struct SnapResult(
    BlockMount Mount,
    Vector3 Position,
    float RotationDegrees);

/// <summary>
/// Where a dropped block lands on the truss. A centre within reach of a bar
/// is pulled onto it; failing that, a bar that passes within reach as the
/// viewer sees it takes the block, the one nearest the viewer first.
/// </summary>
public static class BlockSnapping
{
    /// <summary>
    /// How close a block's centre must come to a bar to snap onto it.
    /// </summary>
    public const float TrussRadius = 0.3f;

    /// <summary>
    /// The step that mount offsets along a bar are rounded to.
    /// </summary>
    public const float TrussStep = 0.025f;

    /// <summary>
    /// Tolerance under which two distances or depths count as equal.
    /// </summary>
    private const float LengthSlack = 1e-4f;

    /// <summary>
    /// A block's centre dropped on <paramref name="clamp"/>, with
    /// <paramref name="rotationDegrees"/> its facing about the vertical: the
    /// nearest bar within <see cref="TrussRadius"/> wins; with none in range,
    /// the bar that passes within range across the view and lies nearest the
    /// viewer. <see langword="null"/> when the point is not finite or no bar
    /// is in reach.
    /// </summary>
    /// <param name="clamp">The dropped centre.</param>
    /// <param name="rotationDegrees">The block's facing, aligned to the bar it lands on.</param>
    /// <param name="blocks">The blocks on the stage.</param>
    /// <param name="trussHang">The block's hang offset, rotated with its facing.</param>
    /// <param name="towardViewer">
    /// Which way the viewer stands from the point; with none, only bars within
    /// reach in space are considered.
    /// </param>
    public static SnapResult? TrussSnap(
        Vector3 clamp,
        float rotationDegrees,
        BlockSet blocks,
        Vector3 trussHang,
        Vector3 towardViewer = default)
    {
        ArgumentNullException.ThrowIfNull(blocks);

        // A NaN or infinite centre would poison every distance comparison, so it snaps nowhere.
        if (!IsFinite(clamp))
        {
            return null;
        }

        // A near-zero direction cannot be normalised; zero turns off the view-based fallback.
        Vector3 towardCamera = towardViewer.LengthSquared() > 1e-6f
            ? Vector3.Normalize(towardViewer)
            : Vector3.Zero;

        int best = -1;
        float bestOffset = 0f;
        bool onLine = false;
        float bestDistance = float.PositiveInfinity;
        float bestDepth = float.NegativeInfinity;

        for (int i = 0; i < blocks.Truss.Length; i++)
        {
            var bar = blocks.Truss[i];
            var (trussDistance, offset) = TrussDistance(clamp, bar);

            if (trussDistance <= TrussRadius)
            {
                // Once a bar is in reach in space, only a bar clearly closer by more than the
                // slack replaces it, so near-ties keep the earlier bar.
                if (!onLine || trussDistance < bestDistance - LengthSlack)
                {
                    bestDistance = trussDistance;
                    onLine = true;
                    bestOffset = offset;
                    best = i;
                }
            }
            else if (!onLine
                     && towardCamera != Vector3.Zero)
            {
                // Off the bar in space but over it as seen: the bar nearest the
                // viewer wins, ties going to the one closer across the view.
                var (distance, along, depth) =
                    ViewDistance(clamp, bar, towardCamera);

                // Written as !(distance > radius) so that a NaN distance also passes this test.
                if (!(distance > TrussRadius)
                    && (depth > bestDepth + LengthSlack
                        || (MathF.Abs(depth - bestDepth) <= LengthSlack
                            && distance < bestDistance - LengthSlack)))
                {
                    bestDepth = depth;
                    bestDistance = distance;
                    bestOffset = along;
                    best = i;
                }
            }
        }

        // No bar in reach in space or in view.
        if (best < 0)
        {
            return null;
        }

        var under = blocks.Truss[best];

        // A bar whose length is not finite is treated as having none.
        float length = under.Length;
        // The snapped offset is clamped to the bar again after rounding, as rounding could step
        // past either end.
        float basis = float.IsFinite(length) ? length : 0f;
        // Offsets round to 2.5 cm: 1.2374 becomes 1.225, 1.2375 becomes 1.25.
        float snappedOffset = Math.Clamp(RoundStep(bestOffset), 0f, basis);
        float rotation = TrussClamp.Aligned(under.HeadingDegrees, rotationDegrees);
        // The hang offset turns with the aligned facing, so the block hangs the same way relative
        // to the bar on every heading.
        Vector3 hang = RotateAbout(trussHang, rotation);

        Vector3 position = under.PointAt(snappedOffset) + hang;

        return new SnapResult(
            new BlockMount(BlockMountKind.Truss, best, snappedOffset),
            position,
            rotation);
    }

    /// <summary>
    /// Rounds to the nearest truss step, halves away from zero.
    /// </summary>
    private static float RoundStep(float metres) =>
        MathF.Round(metres / TrussStep, MidpointRounding.AwayFromZero) * TrussStep;

    /// <summary>
    /// Rotates about the vertical axis; TransformNormal ignores translation.
    /// </summary>
    private static Vector3 RotateAbout(Vector3 vector, float degrees) =>
        Vector3.TransformNormal(
            vector,
            Matrix4x4.CreateRotationY(degrees * MathF.PI / 180f));

    /// <summary>
    /// The point's nearest approach to the bar, and the offset along it.
    /// </summary>
    private static (float distance, float offset) TrussDistance(Vector3 point, TrussBlock bar)
    {
        float length = bar.Length;
        float basis = float.IsFinite(length) ? length : 0f;
        // Projecting onto the unit axis gives metres along the bar; clamping keeps the nearest
        // point between the bar's ends.
        float offset = Math.Clamp(
            Vector3.Dot(point - bar.Start, bar.Axis), 0f, basis);

        return (Vector3.Distance(point, bar.Start + bar.Axis * offset), offset);
    }

    /// <summary>
    /// The bar's nearest approach to the point as the viewer sees it, with the
    /// view direction taken out: the distance across the view, the offset along
    /// the bar, and how far toward the viewer that nearest point lies.
    /// </summary>
    private static (float distance, float offset, float depth) ViewDistance(
        Vector3 point,
        TrussBlock bar,
        Vector3 towardCamera)
    {
        float length = bar.Length;
        float basis = float.IsFinite(length) ? length : 0f;
        // Removing the view direction from both the bar axis and the point projects them onto the
        // plane the viewer sees.
        Vector3 axisAcross = ExcludeDirection(bar.Axis, towardCamera);
        Vector3 pointAcross = ExcludeDirection(point - bar.Start, towardCamera);

        // A bar pointing at the viewer has no extent across the view; fall back
        // to the nearest approach in space.
        float offset = axisAcross.LengthSquared() > 1e-6f
            ? Math.Clamp(Vector3.Dot(pointAcross, axisAcross) / axisAcross.LengthSquared(), 0f, basis)
            : Math.Clamp(Vector3.Dot(point - bar.Start, bar.Axis), 0f, basis);
        // The nearest point lies on the real bar, so depth and snapped position are taken in
        // space, not on the view plane.
        Vector3 nearest = bar.Start + bar.Axis * offset;

        // Depth is measured from the origin along the view direction; larger means nearer the
        // viewer.
        return (
            ExcludeDirection(point - nearest, towardCamera).Length(),
            offset,
            Vector3.Dot(nearest, towardCamera));
    }

    private static bool IsFinite(Vector3 point) =>
        float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z);

    /// <summary>
    /// The vector with its component along the unit <paramref name="direction"/> removed.
    /// </summary>
    internal static Vector3 ExcludeDirection(Vector3 vector, Vector3 direction) =>
        vector - direction * Vector3.Dot(vector, direction);
}
