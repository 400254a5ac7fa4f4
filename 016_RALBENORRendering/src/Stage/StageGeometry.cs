using System;
using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// The stage in whole-scene terms — one shared place for reading it, so every
/// panel and overlay that needs the same figure shares the same expression of
/// it instead of re-deriving it.
/// </summary>
public static class StageGeometry
{
    private const float Epsilon = 1e-6f;

    private const float Half = 0.5f;

    /// <summary>
    /// Where a ray from <paramref name="origin" /> going <paramref name="direction" />
    /// meets the floor plane at height zero — or <see langword="null" /> when the ray
    /// never meets it (parallel to it, or rising away from it).
    /// </summary>
    public static Vector3? FloorHit(Vector3 origin, Vector3 direction)
    {
        // Only a ray heading down meets the floor. The tolerance also rejects near-horizontal
        // rays, whose distance would blow up. Distance is in units of direction: origin Y 3 and
        // direction Y -0.5 give a distance of 6.
        if (direction.Y >= -Epsilon)
            return null;
        float distance = -origin.Y / direction.Y;
        return origin + direction * distance;
    }

    /// <summary>
    /// <paramref name="camera" />'s own view direction, read from its
    /// <see cref="ICamera.View" /> matrix.
    /// </summary>
    /// <remarks>
    /// Falls back to <c>-Vector3.UnitZ</c> when the direction is degenerate.
    /// </remarks>
    public static Vector3 ViewDirection(ICamera camera)
    {
        Matrix4x4 view = camera.View;
        // In System.Numerics' row-vector layout, the view matrix's third column is the camera's +Z
        // axis in world terms, so its negation is the way the camera looks.
        Vector3 column = new(view.M13, view.M23, view.M33);
        return column.LengthSquared() <= 0f
            ? -Vector3.UnitZ
            : -Vector3.Normalize(column);
    }

    /// <summary>
    /// A screen-space pointer position's own world ray, through the inverse of the
    /// camera's view-projection transform.
    /// </summary>
    public static (Vector3 Origin, Vector3 Direction) ScreenRay(
        ICamera camera, float aspect, Vector2 ndc)
    {
        Matrix4x4 view = camera.View;
        Matrix4x4 projection = camera.Projection(aspect);
        // A singular view-projection has no inverse, so the ray falls back to starting at the
        // camera and running along -Z.
        if (!Matrix4x4.Invert(view * projection, out Matrix4x4 inverse))
            return (camera.Position, -Vector3.UnitZ);

        // NDC depth 1 is taken as the near end and 0 as the far end. Swapping them would turn the
        // ray round.
        Vector3 near = Unproject(inverse, new Vector4(ndc, 1f, 1f));
        Vector3 far = Unproject(inverse, new Vector4(ndc, 0f, 1f));
        return (near, Vector3.Normalize(far - near));
    }

    /// <summary>
    /// Whether a screen-space pointer position, over a viewport <paramref name="aspect" />
    /// wide, lands on one of the fixture's own drawn parts — the head, its yoke, or its base.
    /// </summary>
    public static bool HitsHead(
        StageFixture fixture, ICamera camera, float aspect, Vector2 ndc)
    {
        var (origin, direction) = ScreenRay(camera, aspect, ndc);
        return HeadHitDistance(fixture, origin, direction).HasValue;
    }

    /// <summary>
    /// The nearest world-space head contact along a ray, or null. Selection tests
    /// merely hit this solid; position grabs ignore other fixtures inside it.
    /// </summary>
    public static float? HeadHitDistance(StageFixture fixture, Vector3 origin, Vector3 direction)
    {
        // Ghost fixtures are never pickable.
        if (fixture.Ghost)
            return null;
        FixtureModel model = fixture.Rig.Model;
        float? nearest = DistanceOfPart(
            fixture.Pose.Head, Inflate(model.HeadBounds), origin, direction);
        float? yoke = DistanceOfPart(
            fixture.Pose.Yoke, Inflate(model.YokeBounds), origin, direction);
        // The base is tested only when the model declares base bounds. The head and yoke are
        // always tested.
        float? baseDistance = !model.BaseBounds.IsEmpty
            ? DistanceOfPart(fixture.Rig.Frame, Inflate(model.BaseBounds), origin, direction)
            : null;
        // Null only when all three parts are missed.
        return Nearest(Nearest(nearest, yoke), baseDistance);
    }

    private static float? Nearest(float? a, float? b) =>
        a is null ? b : b is null ? a : MathF.Min(a.Value, b.Value);

    // Coarse models must not be unpickable editor geometry.
    private static FixtureBounds Inflate(FixtureBounds bounds)
    {
        // Empty bounds stay empty, so a missing part never gains a pick box.
        if (bounds.IsEmpty) return bounds;
        // Each half-extent is raised to at least MinPickHalfSize (0.015), so a zero-thickness part
        // picks as 3 cm thick. Larger axes are left as they are.
        Vector3 minimumHalf = Vector3.Max(
            bounds.HalfSize, new Vector3(MinPickHalfSize));
        return new FixtureBounds(
            bounds.Centre - minimumHalf, bounds.Centre + minimumHalf);
    }

    /// <summary>The nearest world-space contact with a truss's box, or null when the ray misses it.</summary>
    public static float? TrussHitDistance(
        TrussBlock truss, float crossHalfSize, Vector3 origin, Vector3 direction)
    {
        Vector3 forward = truss.Axis;
        // across is perpendicular to the truss and to vertical. A vertical truss gives a zero
        // cross product, so across falls back to +Z.
        Vector3 across = Vector3.Cross(forward, Vector3.UnitY);
        across = across.LengthSquared() > float.Epsilon ? Vector3.Normalize(across) : Vector3.UnitZ;
        Vector3 up = Vector3.Cross(across, forward);
        // The rows are the local axes: X along the truss, Y up, Z across, with the origin at the
        // truss's midpoint.
        Matrix4x4 pose = new(
            forward.X, forward.Y, forward.Z, 0f,
            up.X, up.Y, up.Z, 0f,
            across.X, across.Y, across.Z, 0f,
            (truss.Start.X + truss.End.X) / 2f,
            (truss.Start.Y + truss.End.Y) / 2f,
            (truss.Start.Z + truss.End.Z) / 2f, 1f);
        float length = truss.Length;
        // The half-length is never less than crossHalfSize, so a zero-length or non-finite truss
        // still picks as a cube of crossHalfSize.
        Vector3 halfSize = new(
            MathF.Max(float.IsFinite(length) ? length / 2f : 0f, crossHalfSize),
            crossHalfSize, crossHalfSize);
        return DistanceOfPart(pose, new FixtureBounds(-halfSize, halfSize), origin, direction);
    }

    /// <summary>
    /// The nearest world-space contact with a placed deck's drawn box, or null when the
    /// ray misses it — its top surface at its frame's origin, extending
    /// <see cref="DeckBlock.DrawnHeight" /> downward.
    /// </summary>
    public static float? DeckHitDistance(DeckBlock deck, Vector3 origin, Vector3 direction)
    {
        Vector2 drawn = deck.DrawnSize;
        float top = deck.DrawnHeight;
        // Local Y runs from -DrawnHeight up to 0, so the frame's origin is the deck's top face.
        return DistanceOfPart(
            deck.Frame,
            new FixtureBounds(
                new Vector3(-drawn.X / 2f, -top, -drawn.Y / 2f),
                new Vector3(drawn.X / 2f, 0f, drawn.Y / 2f)),
            origin, direction);
    }

    /// <summary>
    /// The nearest world-space contact with a placed floor section's drawn box, or
    /// null when the ray misses it — rising from its frame's origin by
    /// <paramref name="thickness" />, with a minimum slab thickness.
    /// </summary>
    public static float? FloorHitDistance(
        FloorBlock floor, float thickness, Vector3 origin, Vector3 direction)
    {
        Vector2 drawn = floor.DrawnSize;
        // The slab is never thinner than the floor value, even when thickness is zero or negative.
        float slab = MathF.Max(thickness, NumericConstants.avb(7));
        return DistanceOfPart(
            floor.Frame,
            new FixtureBounds(
                new Vector3(-drawn.X / 2f, 0f, -drawn.Y / 2f),
                new Vector3(drawn.X / 2f, slab, drawn.Y / 2f)),
            origin, direction);
    }

    /// <summary>
    /// <paramref name="world" />'s own NDC position under
    /// <paramref name="camera" />'s own matrices — the forward
    /// half of <see cref="ScreenRay" />.
    /// </summary>
    public static Vector2 Project(ICamera camera, float aspect, Vector3 world)
    {
        Matrix4x4 viewProjection = camera.View * camera.Projection(aspect);
        Vector4 clip = Vector4.Transform(new Vector4(world, 1f), viewProjection);
        // Unlike TryProject, W is not checked, so a point behind the camera still yields a number.
        return new Vector2(clip.X / clip.W, clip.Y / clip.W);
    }

    /// <summary>
    /// The NDC bounds (see <see cref="Project" />) the fixture's own head and yoke
    /// bounds project to under <paramref name="camera" />'s own matrices, whether or
    /// not every corner lay in front of the camera.
    /// </summary>
    public static (Vector2 Min, Vector2 Max) HeadScreenBounds(
        StageFixture fixture, ICamera camera, float aspect)
    {
        TryHeadScreenBounds(fixture, camera, aspect, out var b);
        return b;
    }

    /// <returns>
    /// <see langword="false"/> when any of the head or yoke corners is behind the
    /// camera; the bounds of all corners are written either way.
    /// </returns>
    public static bool TryHeadScreenBounds(
        StageFixture fixture, ICamera camera, float aspect,
        out (Vector2 Min, Vector2 Max) bounds)
    {
        Matrix4x4 viewProjection = camera.View * camera.Projection(aspect);
        // Starting at ±infinity lets the first corner set both bounds.
        Vector2 min = new(float.PositiveInfinity);
        Vector2 max = new(float.NegativeInfinity);
        FixtureModel model = fixture.Rig.Model;
        // The non-short-circuit & makes sure the yoke corners are added even when a head corner is
        // behind the camera.
        bool all = CornersInto(fixture.Pose.Head, model.HeadBounds, viewProjection, ref min, ref max)
                 & CornersInto(fixture.Pose.Yoke, model.YokeBounds, viewProjection, ref min, ref max);
        bounds = (min, max);
        return all;
    }

    /// <summary>
    /// <paramref name="world" />'s own NDC position under <paramref name="camera" />'s own
    /// matrices, or false when clip W is not positive — behind the camera, or
    /// on its eye plane.
    /// </summary>
    public static bool TryProject(
        ICamera camera, float aspect, Vector3 world, out Vector2 ndc)
    {
        Matrix4x4 viewProjection = camera.View * camera.Projection(aspect);
        Vector4 clip = Vector4.Transform(new Vector4(world, 1f), viewProjection);
        // Requiring W above 1e-6 rather than 0 keeps the divide away from near-zero W.
        ndc = clip.W > 1e-6f ? new Vector2(clip.X / clip.W, clip.Y / clip.W) : default;
        return clip.W > 1e-6f;
    }

    /// <summary>
    /// Whether <paramref name="camera" /> looks along the stage's depth axis so squarely
    /// that the floor's projection collapses to within <paramref name="tolerancePixels" />
    /// of a line.
    /// </summary>
    public static bool LooksFrontOn(
        ICamera camera, float aspect,
        double viewWidth, double viewHeight, double tolerancePixels = 1)
    {
        Vector3 axis = ViewDirection(camera);
        // The camera must look mostly along -Z: forward's -Z has to exceed both |X| and |Y|.
        if (-axis.Z <= MathF.Abs(axis.X) || -axis.Z <= MathF.Abs(axis.Y))
            return false; // not near enough along the depth axis
        Matrix4x4 viewProjection = camera.View * camera.Projection(aspect);
        Vector4 behind = Vector4.Transform(
            new Vector4(0f, 0f, MovingHeadRig.OrbitHeight, 1f), viewProjection);
        float behindX = behind.W > 1e-6f
            ? MathF.Abs(behind.X / behind.W)
            : MathF.Abs(behind.X) * 1e6f;
        if (behind.W < 1e-6f
            || (behind.W == 1e-6f && behind.Y > 1e-6f)
            || behindX * viewWidth / 2 > tolerancePixels)
            return false; // the rig point does not collapse to ~a line
        var (origin, direction) = ScreenRay(camera, aspect, Vector2.Zero);
        // When the centre ray misses the floor, the sample point is taken twice OrbitHeight along
        // the ray instead.
        Vector3 floor = FloorHit(origin, direction)
            ?? (origin + direction * (MovingHeadRig.OrbitHeight * 2));
        // Two points 1 m either side along X. If either is not in front of the camera, no slope
        // can be measured.
        if (!TryProject(camera, aspect, floor - new Vector3(1f, 0f, 0f), out var left)
            || !TryProject(camera, aspect, floor + new Vector3(1f, 0f, 0f), out var right))
            return false; // the floor sample left the near side
        double sample = (right.X - left.X) * viewWidth / 2;
        double deviation = (right.Y - left.Y) * viewHeight / 2;
        // The projected line must run rightward (sample > 0), and its vertical drift is scaled to
        // the view width before it is compared with the tolerance.
        return sample > 0 && Math.Abs(deviation / sample) * viewWidth <= tolerancePixels;
    }

    /// <summary>Clips a closed polygon against one plane.</summary>
    /// <param name="a">The polygon's vertices in order.</param>
    /// <param name="count">Their number.</param>
    /// <param name="b">The output area.</param>
    /// <param name="distance">The signed distance from a vertex to the clipping plane.</param>
    /// <returns>The number of clipped vertices written to <paramref name="b" />.</returns>
    private static int ClosedVertices(
        ReadOnlySpan<Vector4> a, int count, Span<Vector4> b,
        Func<Vector4, float> distance)
    {
        int n = 0;
        for (int i = 0; i < count; i++) {
            Vector4 current = a[i];
            // The modulo wraps the last vertex back to the first, so the polygon closes.
            Vector4 next = a[(i + 1) % count];
            float dC = distance(current), dN = distance(next);
            // A vertex on or in front of the plane is kept. An edge that crosses the plane adds
            // its crossing point at t = dC/(dC - dN). Each input vertex can emit two, so b needs
            // room for 2 * count.
            if (dC >= 0f) b[n++] = current;
            if ((dC >= 0f) != (dN >= 0f))
                b[n++] = Vector4.Lerp(current, next, dC / (dC - dN));
        }
        return n;
    }

    /// <summary>
    /// The NDC bounds of every vertex the fixture's draw batches hold under
    /// <paramref name="camera" />'s own matrices — true only when every one of those
    /// vertices is in front of the camera, mirroring <see cref="TryHeadScreenBounds" />
    /// over each part's real vertex buffer rather than a declared bounds box's corners.
    /// </summary>
    public static bool TryDrawnScreenBounds(
        StageFixture fixture, ICamera camera, float aspect,
        out (Vector2 Min, Vector2 Max) bounds)
    {
        Matrix4x4 viewProjection = camera.View * camera.Projection(aspect);
        Vector2 min = new(float.PositiveInfinity);
        Vector2 max = new(float.NegativeInfinity);
        bool all = true;
        foreach (FixturePart part in fixture.Rig.Model.DrawBatches)
        {
            // Parts without a joint have no frame and are left out.
            if (part.Joint == FixtureJoint.None) continue;
            // Row-vector composition: part frame, then view-projection.
            Matrix4x4 partViewProjection = fixture.FrameOf(part.Joint) * viewProjection;
            foreach (Vector3 position in part.Mesh.Positions)
            {
                Vector4 clip = Vector4.Transform(new Vector4(position, 1f), partViewProjection);
                all &= clip.W > 1e-6f;
                Vector2 ndc = new(clip.X / clip.W, clip.Y / clip.W);
                min = Vector2.Min(min, ndc);
                max = Vector2.Max(max, ndc);
            }
        }
        bounds = (min, max);
        // With no vertices, min stays +inf and max -inf, so min.X <= max.X fails and the call
        // returns false.
        return all && min.X <= max.X;
    }

    /// <summary>
    /// One pass over every draw-batch vertex, recording the <see cref="DrawnExtremeCount" />
    /// extreme vertices under <paramref name="toAxes" />: the minimum and maximum along
    /// X, Y and Z, and along four diagonal combinations of X or Y with Z.
    /// </summary>
    /// <returns>
    /// <see langword="false"/> when no finite extent was found.
    /// </returns>
    public static bool TryDrawnExtremes(
        in StageFixture fixture, Matrix4x4 toAxes,
        Span<Vector3> extremes)
    {
        Vector3 min = new(float.PositiveInfinity);
        Vector3 max = new(float.NegativeInfinity);
        Vector4 fogMin = new(float.PositiveInfinity);
        Vector4 fogMax = new(float.NegativeInfinity);
        // Unlike TryDrawnScreenBounds, parts with joint None are not skipped here.
        foreach (FixturePart part in fixture.Rig.Model.DrawBatches)
        {
            // Row-vector composition: part frame, then the target axes.
            Matrix4x4 frameToAxes = fixture.FrameOf(part.Joint) * toAxes;
            foreach (Vector3 position in part.Mesh.Positions)
            {
                Vector3 projected = Vector3.Transform(position, frameToAxes);
                // The span must hold DrawnExtremeCount (14) entries. A slot is written only when a
                // strictly new extreme appears, so a tie keeps the earliest vertex. With no
                // vertices, the span is left as the caller passed it.
                if (projected.X < min.X) { min.X = projected.X; extremes[0] = projected; }
                if (projected.X > max.X) { max.X = projected.X; extremes[1] = projected; }
                if (projected.Y < min.Y) { min.Y = projected.Y; extremes[2] = projected; }
                if (projected.Y > max.Y) { max.Y = projected.Y; extremes[3] = projected; }
                if (projected.Z < min.Z) { min.Z = projected.Z; extremes[4] = projected; }
                if (projected.Z > max.Z) { max.Z = projected.Z; extremes[5] = projected; }

                // The diagonals are X±Z/2 and Y±Z/2. For the vertex (1,0,2), fog is (2, 0, 1, -1).
                float diagonal = projected.Z * Half;
                Vector4 fog = new Vector4(
                    projected.X + diagonal, projected.X - diagonal,
                    projected.Y + diagonal, projected.Y - diagonal);
                if (fog.X < fogMin.X) { fogMin.X = fog.X; extremes[6] = projected; }
                if (fog.X > fogMax.X) { fogMax.X = fog.X; extremes[7] = projected; }
                if (fog.Y < fogMin.Y) { fogMin.Y = fog.Y; extremes[8] = projected; }
                if (fog.Y > fogMax.Y) { fogMax.Y = fog.Y; extremes[9] = projected; }
                if (fog.Z < fogMin.Z) { fogMin.Z = fog.Z; extremes[10] = projected; }
                if (fog.Z > fogMax.Z) { fogMax.Z = fog.Z; extremes[11] = projected; }
                if (fog.W < fogMin.W) { fogMin.W = fog.W; extremes[12] = projected; }
                if (fog.W > fogMax.W) { fogMax.W = fog.W; extremes[13] = projected; }
            }
        }
        // False when no vertex was seen (the bounds stay infinite) or when a coordinate was NaN or
        // infinite.
        return float.IsFinite(min.X) && float.IsFinite(min.Y)
            && float.IsFinite(min.Z) && float.IsFinite(max.X)
            && float.IsFinite(max.Y) && float.IsFinite(max.Z);
    }

    private static bool CornersInto(
        Matrix4x4 partPose, FixtureBounds bounds, Matrix4x4 viewProjection,
        ref Vector2 min, ref Vector2 max)
    {
        Vector3 centre = bounds.Centre, half = bounds.HalfSize;
        bool all = true;
        // Row-vector composition: part pose, then view-projection.
        Matrix4x4 partViewProjection = partPose * viewProjection;
        for (int corner = 0; corner < 8; corner++)
        {
            // Bit 2 picks the X sign, bit 4 the Y sign and bit 1 the Z sign, so corners 0 to 7
            // cover all eight combinations.
            Vector3 offset = new(
                (corner & 2) == 0 ? -half.X : half.X,
                (corner & 4) == 0 ? -half.Y : half.Y,
                (corner & 1) == 0 ? -half.Z : half.Z);
            Vector4 clip = Vector4.Transform(
                new Vector4(centre + offset, 1f), partViewProjection);
            all &= clip.W > 1e-6f;
            Vector2 ndc = new(clip.X / clip.W, clip.Y / clip.W);
            min = Vector2.Min(min, ndc);
            max = Vector2.Max(max, ndc);
        }
        return all;
    }

    private static Vector3 Unproject(Matrix4x4 inverseViewProjection, Vector4 ndc)
    {
        Vector4 clip = Vector4.Transform(ndc, inverseViewProjection);
        // The perspective divide by W brings the homogeneous point back to world space.
        return new Vector3(clip.X, clip.Y, clip.Z) / clip.W;
    }

    /// <summary>Nearest hit along the ray, in <paramref name="direction" />'s own world-space units.</summary>
    private static float? DistanceOfPart(
        Matrix4x4 partPose, FixtureBounds bounds, Vector3 origin, Vector3 direction)
    {
        Vector3 centre = bounds.Centre, half = bounds.HalfSize;
        Matrix4x4 toPart;
        // A pose that cannot be inverted makes the part unpickable.
        if (!Matrix4x4.Invert(partPose, out toPart)) return null;
        // The ray is moved into the part's box-centred frame. TransformNormal drops the
        // translation. The ray parameter is unchanged by the affine map, so the result stays in
        // world units of direction.
        Vector3 localOrigin = Vector3.Transform(origin, toPart) - centre;
        Vector3 localDirection = Vector3.TransformNormal(direction, toPart);
        // Starting enter at 0 means boxes wholly behind the origin are missed, and an origin
        // inside a box hits at 0.
        float enter = 0f, leave = float.PositiveInfinity;
        return Slab(localOrigin.X, localDirection.X, half.X, ref enter, ref leave)
            && Slab(localOrigin.Y, localDirection.Y, half.Y, ref enter, ref leave)
            && Slab(localOrigin.Z, localDirection.Z, half.Z, ref enter, ref leave)
            ? enter
            : null;
    }

    private static bool Slab(float origin, float direction, float half, ref float enter, ref float leave)
    {
        // A ray parallel to this slab hits only if its origin already lies between the slab's
        // faces.
        if (MathF.Abs(direction) < Epsilon) return MathF.Abs(origin) <= half;
        float a = (-half - origin) / direction, b = (half - origin) / direction;
        // Swapping a and b handles a negative direction, which reverses the entry and exit order.
        if (a > b) (a, b) = (b, a);
        enter = MathF.Max(enter, a);
        leave = MathF.Min(leave, b);
        return enter <= leave;
    }

    /// <summary>Editor target floor only; owning meshes otherwise stay byte-identical.</summary>
    public const float MinPickHalfSize = 0.015f;

    /// <summary>Number of extreme vertices <see cref="TryDrawnExtremes" /> records.</summary>
    public const int DrawnExtremeCount = 14;
}
