/*
 * A camera that circles a target point, with yaw and pitch in degrees and a distance. Its eye
 * position, basis vectors, view matrix and projection are all worked out from those fields.
 * FrontOn and Fit build framings: they gather points around the fixtures and pass them to Frame.
 * Frame picks a distance, or failing that a wider field of view, so the points fit the part of the
 * view not covered by the shift fractions, and Offset then moves the target sideways. FitCentred
 * and FitClearOfTopLeft repeat Frame to centre chosen points or keep boxes out of a covered
 * corner. Zoom, Pan, Orbit and Refit handle user input and return changed copies made with `with`,
 * leaving the original record unchanged.
 */
using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Data.Enums;
using RALBENOR.Rendering.Stage;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// A camera orbiting a target point by yaw and pitch at a given distance. In flat mode the camera
/// uses an orthographic projection whose height follows the distance, and the eye sits at a fixed
/// distance from the target (see <see cref="Projection"/>).
/// </summary>
public sealed partial record OrbitCamera(
    Vector3 Target,
    float YawDegrees,
    float PitchDegrees,
    float Distance,
    float VerticalFovDegrees,
    bool OrbitLocked,
    bool Flat = false) : ICamera
{
    /// <summary>
    /// Multiplying degrees by this gives radians.
    /// </summary>
    private const float Deg = MathF.PI / 180f;
    private const float Near = 0.1f;
    /// <summary>
    /// In perspective mode the far plane is placed at Distance + Far, so the scene stays visible up
    /// to this far beyond the target at any zoom.
    /// </summary>
    private const float Far = 100f;
    /// <summary>
    /// Frame, Refit and Zoom all clamp the distance to this range.
    /// </summary>
    public const float MinDistance = 2f;
    public const float MaxDistance = 250f;

    public const float MaxPitchDegrees = 85f;

    /// <summary>The eye's distance from the target in flat mode.</summary>
    public const float FlatEyeDistance = 100f;

    /// <summary>The factor one wheel step scales the distance by.</summary>
    public const float ZoomStepFactor = 0.85f;

    /// <summary>The aspect ratio the default framing works in.</summary>
    public const float FramingAspect = 4f / 3f;

    public const float FramingMargin = 0.1f;

    public const float MaxCoveredLeft = 0.5f, MaxCoveredBottom = 1f / 3f;

    /// <summary>
    /// The widest the vertical field of view may open when the models cannot be framed within
    /// <see cref="MaxDistance"/>.
    /// </summary>
    public const float MaxVerticalFovDegrees = 120f;

    /// <summary>The pitch of the front-of-house camera's eye looking at its target.</summary>
    public static float FrontPitchDegrees => s_frontPitchDegrees;

    /// <summary>
    /// Worked out once, when the type is first used, from the default front-of-house camera.
    /// </summary>
    private static readonly float s_frontPitchDegrees = ComputeFrontPitch();

    /// <summary>
    /// The starting yaw and pitch for the orbit view, in that order. Invalid input to OrbitAngles
    /// falls back to this pair.
    /// </summary>
    private static readonly (float, float) s_orbitStartAngles = (Constants.avb(160), Constants.avb(161));

    /// <summary>
    /// Points from the eye to the target, the opposite of the direction from the target to the eye.
    /// </summary>
    public Vector3 Forward => -EyeDirection(YawDegrees, PitchDegrees);

    /// <summary>
    /// In flat mode the eye stays FlatEyeDistance away, so Distance there affects only the
    /// orthographic height through ViewHeight.
    /// </summary>
    public Vector3 Position => Target + EyeDirection(YawDegrees, PitchDegrees) * (Flat ? FlatEyeDistance : Distance);

    public Vector3 Right
    {
        get
        {
            // Right depends on yaw alone. It is horizontal and at right angles to the eye
            // direction; for example, yaw 0 gives +X while the eye looks along −Z.
            var (sin, cos) = MathF.SinCos(YawDegrees * Deg);
            return new Vector3(cos, 0f, -sin);
        }
    }

    /// <summary>
    /// Because Right ignores pitch, this cross product still gives a usable up vector when looking
    /// straight down. At yaw 0 and pitch 90, Right is (1,0,0) and Forward is (0,−1,0), which gives
    /// Up = (0,0,−1).
    /// </summary>
    public Vector3 Up => Vector3.Cross(Right, Forward);

    public Matrix4x4 View => Matrix4x4.CreateLookAt(Position, Target, Up);

    /// <summary>
    /// The height of the view at the target's depth. For example, Distance 10 with a 90° field of
    /// view gives 2·10·tan 45° = 20. It is also the flat-mode orthographic height and the scale
    /// Offset and FitCentred use to turn screen fractions into world units.
    /// </summary>
    public float ViewHeight => 2f * Distance * MathF.Tan(VerticalFovDegrees * Deg / 2f);

    public Matrix4x4 Projection(float aspect)
    {
        if (!Flat)
        {
            return DepthConvention.Perspective(VerticalFovDegrees * Deg, aspect, Near, Distance + Far);
        }

        // The orthographic box keeps the perspective view's height at the target, so switching
        // modes keeps the framing at the target plane.
        return DepthConvention.Orthographic(ViewHeight * aspect, ViewHeight, Near, Constants.avb(150));
    }

    /// <summary>
    /// Returns (yaw, pitch). Top looks straight down and Side looks in from +X. Front and any value
    /// not listed get yaw 0 and the front-of-house pitch.
    /// </summary>
    public static (float, float) AnglesOf(VisualiserViewpoint view) => view switch
    {
        VisualiserViewpoint.Top => (0f, 90f),
        VisualiserViewpoint.Side => (90f, 0f),
        VisualiserViewpoint.Orbit => OrbitStartAngles,
        _ => (0f, FrontPitchDegrees),
    };

    public static (float, float) OrbitStartAngles => s_orbitStartAngles;

    public static (float, float) OrbitAngles(float yaw, float pitch)
    {
        // If either angle is NaN or infinite, the start angles are returned instead.
        if (!float.IsFinite(yaw) || !float.IsFinite(pitch))
        {
            return OrbitStartAngles;
        }

        // IEEERemainder wraps yaw into [−180, 180]; for example, 370 becomes 10 and 190 becomes
        // −170.
        return (MathF.IEEERemainder(yaw, 360f), Math.Clamp(pitch, Constants.avb(151), Constants.avb(152)));
    }

    private static float ComputeFrontPitch()
    {
        var eye = FrontOfHouseCamera.Default.Position - FrontOfHouseCamera.Default.Target;
        // This is the eye's angle of elevation above the target, atan2(height, horizontal
        // distance). For example, an eye 3 up and 4 across gives about 36.87°.
        return MathF.Atan2(eye.Y, MathF.Sqrt(eye.X * eye.X + eye.Z * eye.Z)) / Deg;
    }

    /// <summary>The direction from the target to the eye for the given yaw and pitch.</summary>
    private static Vector3 EyeDirection(float yawDegrees, float pitchDegrees)
    {
        var yaw = yawDegrees * Deg;
        var pitch = pitchDegrees * Deg;
        // A unit vector: yaw 0 and pitch 0 give +Z, yaw 90 gives +X, and pitch 90 gives +Y.
        return new Vector3(MathF.Sin(yaw) * MathF.Cos(pitch), MathF.Sin(pitch), MathF.Cos(yaw) * MathF.Cos(pitch));
    }

    public static OrbitCamera FrontOn(ImmutableArray<Vector3> hangPoints)
    {
        // With no hang points, a single default point stands in so the framing still has something
        // to fit.
        if (hangPoints.IsDefaultOrEmpty)
        {
            hangPoints = ImmutableArray.Create(new Vector3(0f, Constants.avb(125), 0f));
        }

        // Eight corners are stored per hang point, including non-finite points. Frame skips the
        // non-finite corners, while the centre below uses only finite hang points.
        var corners = new Vector3[8 * hangPoints.Length];
        for (var index = 0; index < hangPoints.Length; index++)
        {
            var hang = hangPoints[index];
            FramedModels.FillCorners(
                hang + new Vector3(Constants.avb(153), Constants.avb(154), 0f),
                hang + new Vector3(Constants.avb(155), 0f, 0f),
                Matrix4x4.Identity,
                corners.AsSpan(8 * index, 8));
        }

        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        foreach (var hang in hangPoints)
        {
            if (IsFinite(hang))
            {
                min = Vector3.Min(min, hang);
                max = Vector3.Max(max, hang);
            }
        }

        // No finite hang point was found, so min is still +∞ and max is −∞. The call then repeats
        // with the default point.
        if (min.X > max.X)
        {
            return FrontOn(ImmutableArray<Vector3>.Empty);
        }

        // The centre of the hang points is raised by how far the front-of-house target sits above
        // the default hang height.
        var lift = FrontOfHouseCamera.Default.Target.Y - Constants.avb(125);
        var centre = new Vector3((min.X + max.X) / 2f, (min.Y + max.Y) / 2f + lift, (min.Z + max.Z) / 2f);
        return Frame(centre, corners, FramingAspect, AnglesOf(VisualiserViewpoint.Front), false, 0f, 0f);
    }

    /// <summary>
    /// Turns the fixtures, and blocks if given, into models for this view, then fits them. Each
    /// covered value is a fraction of the view's width or height.
    /// </summary>
    public static OrbitCamera Fit(
        VisualiserViewpoint view,
        bool flat,
        IReadOnlyList<StageFixture> fixtures,
        float aspect,
        IReadOnlyList<FixtureBounds>? blocks = null,
        float coveredLeft = 0f,
        float coveredTop = 1f,
        float coveredRight = 0f,
        float coveredBottom = 0f) =>
        Fit(FramedModels.Of(view, fixtures, blocks), flat, aspect, coveredLeft, coveredTop, coveredRight, coveredBottom);

    /// <summary>
    /// Finds by bisection the smallest left shift, up to <paramref name="coveredLeft"/>, at which no
    /// model box reaches into the covered top-left corner.
    /// </summary>
    private static OrbitCamera FitClearOfTopLeft(
        Vector3 target,
        ReadOnlySpan<Vector3> boxCorners,
        ReadOnlySpan<Vector3> centreOn,
        float aspect,
        (float, float) angles,
        bool flat,
        float coveredLeft,
        float coveredTop,
        float shiftY = 0f)
    {
        var low = 0f;
        var high = coveredLeft;
        // The full shift is the fallback result if no smaller shift clears the corner.
        var best = FitCentred(target, boxCorners, centreOn, aspect, angles, flat, high, shiftY);
        // Each step halves the range of possible shifts. Intruding shifts raise the lower bound,
        // clear ones become the best so far and lower the upper bound. This relies on more shift
        // meaning less intrusion.
        for (var step = 0; step < Constants.bk(25); step++)
        {
            var middle = (low + high) / 2f;
            var candidate = FitCentred(target, boxCorners, centreOn, aspect, angles, flat, middle, shiftY);
            if (IntrudesTopLeft(candidate, aspect, boxCorners, coveredLeft, coveredTop))
            {
                low = middle;
            }
            else
            {
                best = candidate;
                high = middle;
            }
        }

        return best;
    }

    /// <summary>
    /// Frames <paramref name="points"/> and moves the target until the projected bounds of
    /// <paramref name="centreOn"/> are centred on the requested shift.
    /// </summary>
    private static OrbitCamera FitCentred(
        Vector3 target,
        ReadOnlySpan<Vector3> points,
        ReadOnlySpan<Vector3> centreOn,
        float aspect,
        (float, float) angles,
        bool flat,
        float shiftX,
        float shiftY = 0f)
    {
        var camera = Frame(target, points, aspect, angles, flat, shiftX, shiftY);
        var wanted = new Vector2(shiftX, shiftY);
        // Changing the target changes the distance Frame needs, so the camera is re-framed after
        // each correction. Four passes at most are made.
        for (var pass = 0; pass < 4; pass++)
        {
            if (ProjectedBounds(camera, aspect, centreOn) is not { } bounds)
            {
                break;
            }

            var (min, max) = bounds;
            // Offset puts the target at screen position (shiftX, shiftY), so this is also where
            // the projected centre should land.
            var error = (min + max) / 2f - wanted;
            if (MathF.Abs(error.X) < Constants.avb(7) && MathF.Abs(error.Y) < Constants.avb(7))
            {
                break;
            }

            var halfHeight = camera.ViewHeight / 2f;
            // Converts the screen error into world units at the target plane. For example, error.X
            // 0.1 with ViewHeight 20 and aspect 2 moves the target 0.1·10·2 = 2 units along Right.
            target += camera.Right * (error.X * halfHeight * aspect) + camera.Up * (error.Y * halfHeight);
            camera = Frame(target, points, aspect, angles, flat, shiftX, shiftY);
        }

        return camera;
    }

    private static (Vector2 Min, Vector2 Max)? ProjectedBounds(OrbitCamera camera, float aspect, ReadOnlySpan<Vector3> points)
    {
        var min = new Vector2(float.PositiveInfinity);
        var max = new Vector2(float.NegativeInfinity);
        foreach (var point in points)
        {
            // If any point fails to project, the whole result is null and FitCentred stops
            // correcting.
            if (!StageGeometry.TryProject(camera, aspect, point, out var projected))
            {
                return null;
            }

            min = Vector2.Min(min, projected);
            max = Vector2.Max(max, projected);
        }

        // Catches an empty span, where min stays at +∞, and NaN coordinates, since any comparison
        // with NaN is false.
        if (!(min.X <= max.X))
        {
            return null;
        }

        return (min, max);
    }

    /// <summary>Whether any eight-corner box reaches into the covered top-left corner of the view.</summary>
    private static bool IntrudesTopLeft(OrbitCamera camera, float aspect, ReadOnlySpan<Vector3> boxCorners, float coveredLeft, float coveredTop)
    {
        // A covered fraction f of the −1…1 screen range puts the edge at −1 + 2f. For example,
        // coveredLeft 0.5 gives 0 and coveredTop 1/3 gives 1/3.
        var leftEdge = -1f + 2f * MathF.Min(coveredLeft, 1f);
        var topEdge = 1f - 2f * Math.Clamp(coveredTop, 0f, 1f);
        // Any corners left over after the last full group of eight are ignored.
        for (var start = 0; start + 8 <= boxCorners.Length; start += 8)
        {
            var min = new Vector2(float.PositiveInfinity);
            var max = new Vector2(float.NegativeInfinity);
            foreach (var corner in boxCorners.Slice(start, 8))
            {
                if (!StageGeometry.TryProject(camera, aspect, corner, out var projected))
                {
                    // A corner that cannot be projected counts as intruding, so the bisection
                    // treats that shift as unusable.
                    return true;
                }

                min = Vector2.Min(min, projected);
                max = Vector2.Max(max, projected);
            }

            // Each box's projected rectangle overlaps the corner region only if it reaches both
            // past the left edge and above the top edge.
            if (min.X < leftEdge && max.Y > topEdge)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether any eight-corner box reaches into the covered bottom-right corner of the view.</summary>
    private static bool IntrudesBottomRight(OrbitCamera camera, float aspect, ReadOnlySpan<Vector3> boxCorners, float coveredRight, float coveredBottom)
    {
        // Mirrors the top-left check: fractions measure in from the right and from the bottom.
        var rightEdge = 1f - 2f * Math.Clamp(coveredRight, 0f, 1f);
        var bottomEdge = -1f + 2f * Math.Clamp(coveredBottom, 0f, 1f);
        for (var start = 0; start + 8 <= boxCorners.Length; start += 8)
        {
            var min = new Vector2(float.PositiveInfinity);
            var max = new Vector2(float.NegativeInfinity);
            foreach (var corner in boxCorners.Slice(start, 8))
            {
                if (!StageGeometry.TryProject(camera, aspect, corner, out var projected))
                {
                    return true;
                }

                min = Vector2.Min(min, projected);
                max = Vector2.Max(max, projected);
            }

            // Intrusion means the rectangle reaches both right of the right edge and below the
            // bottom edge.
            if (max.X > rightEdge && min.Y < bottomEdge)
            {
                return true;
            }
        }

        return false;
    }

    private static OrbitCamera FrontOnAt((float, float) angles, bool flat)
    {
        var (yaw, pitch) = angles;
        // Keeps the default front framing's target and distance but swaps in the given angles and
        // mode.
        return FrontOn(ImmutableArray<Vector3>.Empty) with
        {
            YawDegrees = yaw,
            PitchDegrees = pitch,
            Flat = flat,
        };
    }

    /// <summary>The box a moving-head rig can sweep through, as its minimum and maximum corners.</summary>
    public static (Vector3, Vector3) ReachOf(MovingHeadRig rig)
    {
        var model = rig.Model;
        var hang = rig.HangPoint;
        // The head turns about a pivot that hangs YokeDrop below the hang point.
        var pivot = hang - new Vector3(0f, rig.YokeDrop, 0f);
        var yokeRadius = 0f;
        var headRadius = 0f;
        for (var corner = 0; corner < 8; corner++)
        {
            var yokeCorner = Corner(model.YokeBounds, corner);
            // The yoke turns about the vertical axis, so only its horizontal reach counts. The
            // head can point any way, so its full distance from the pivot counts.
            yokeRadius = MathF.Max(yokeRadius, MathF.Sqrt(yokeCorner.X * yokeCorner.X + yokeCorner.Z * yokeCorner.Z));
            headRadius = MathF.Max(headRadius, Corner(model.HeadBounds, corner).Length());
        }

        var radius = MathF.Max(yokeRadius, headRadius);
        // The vertical range covers both the yoke box at the hang point and a sphere of the head's
        // radius around the pivot.
        var bottom = MathF.Min(hang.Y + model.YokeBounds.Min.Y, pivot.Y - headRadius);
        var top = MathF.Max(hang.Y + model.YokeBounds.Max.Y, pivot.Y + headRadius);
        if (rig.Standing)
        {
            // Standing rigs flip the range about the hang height. For example, hang 5 with bottom
            // 3 and top 6 becomes bottom 4 and top 7.
            var mirroredBottom = 2f * hang.Y - top;
            top = 2f * hang.Y - bottom;
            bottom = mirroredBottom;
        }

        return (new Vector3(hang.X - radius, bottom, hang.Z - radius), new Vector3(hang.X + radius, top, hang.Z + radius));
    }

    private static bool IsFinite(Vector3 point) =>
        float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z);

    /// <summary>
    /// Each bit of the index picks min or max for one axis. For example, index 5 (binary 101) gives
    /// Max.X, Min.Y, Max.Z, and indices 0 to 7 give all eight corners.
    /// </summary>
    private static Vector3 Corner(FixtureBounds bounds, int index) => new(
        (index & 1) == 0 ? bounds.Min.X : bounds.Max.X,
        (index & 2) == 0 ? bounds.Min.Y : bounds.Max.Y,
        (index & 4) == 0 ? bounds.Min.Z : bounds.Max.Z);

    /// <summary>
    /// Places the camera at the front-of-house distance, moves it back until every point fits the
    /// view left clear of the requested shifts, and widens the field of view where even
    /// <see cref="MaxDistance"/> is not enough.
    /// </summary>
    private static OrbitCamera Frame(
        Vector3 target,
        ReadOnlySpan<Vector3> points,
        float aspect,
        (float, float) angles,
        bool flat,
        float shiftX,
        float shiftY = 0f)
    {
        var reference = FrontOfHouseCamera.Default;
        var referenceDistance = (reference.Position - reference.Target).Length();
        var (yaw, pitch) = angles;
        var camera = new OrbitCamera(target, yaw, pitch, referenceDistance, reference.VerticalFovDegrees, false, flat);
        var forward = camera.Forward;
        var right = camera.Right;
        var up = camera.Up;
        var tanHalfFov = MathF.Tan(reference.VerticalFovDegrees * Deg / 2f);
        // The shifts are the fractions covered at the left and bottom. Points must land inside
        // screen range [−1+2·shift, 1] once Offset has put the target at the centre of that range.
        // For example, shift 0.25 gives range [−0.5, 1], xScale 0.75 and xDepthScale 0.5.
        var xScale = 1f - shiftX;
        var xDepthScale = 1f - 2f * shiftX;
        var yScale = 1f - shiftY;
        var yDepthScale = 1f - 2f * shiftY;
        var tanHalfWidth = tanHalfFov * aspect;
        var needed = 0f;
        foreach (var point in points)
        {
            if (!IsFinite(point))
            {
                continue;
            }

            var offset = point - target;
            // Depth is positive beyond the target. Flat mode ignores it because orthographic size
            // does not change with depth.
            var depth = flat ? 0f : Vector3.Dot(offset, forward);
            var x = Vector3.Dot(offset, right) / tanHalfWidth;
            // Each line solves for the smallest distance D at which one edge holds. The right edge
            // needs x − depth ≤ D·(1−shift). The left edge needs −x − (1−2·shift)·depth ≤
            // D·(1−shift).
            needed = MathF.Max(needed, (x - depth) / xScale);
            needed = MathF.Max(needed, (-x - xDepthScale * depth) / xScale);
            var y = Vector3.Dot(offset, up) / tanHalfFov;
            needed = MathF.Max(needed, (y - depth) / yScale);
            needed = MathF.Max(needed, (-y - yDepthScale * depth) / yScale);
        }

        // Non-finite results, for example from a shift of 1 making a scale zero, fall back to the
        // front-of-house distance.
        if (!float.IsFinite(needed))
        {
            needed = referenceDistance;
        }

        // The camera never goes closer than the front-of-house distance.
        var distance = Math.Clamp(MathF.Max(referenceDistance, needed), MinDistance, MaxDistance);
        if (needed <= MaxDistance)
        {
            return Offset(camera with { Distance = distance }, shiftX, shiftY, aspect);
        }

        // Even MaxDistance is too close, so the distance is held at its clamped value and the
        // half-angle is widened until each point fits instead.
        var tanHalfWidened = tanHalfFov;
        foreach (var point in points)
        {
            if (!IsFinite(point))
            {
                continue;
            }

            var offset = point - target;
            var depth = flat ? 0f : Vector3.Dot(offset, forward);
            // Points at or behind the eye at this distance cannot be fitted by widening, so they
            // are skipped.
            if (distance + depth <= 0f)
            {
                continue;
            }

            var x = Vector3.Dot(offset, right);
            var leftDepth = distance * xScale + depth;
            var rightDepth = distance * xScale + xDepthScale * depth;
            if (leftDepth > 0f)
            {
                // Solves the same edge condition for the half-angle tangent at a fixed distance.
                tanHalfWidened = MathF.Max(tanHalfWidened, x / (leftDepth * aspect));
            }

            if (rightDepth > 0f)
            {
                tanHalfWidened = MathF.Max(tanHalfWidened, -x / (rightDepth * aspect));
            }

            var y = Vector3.Dot(offset, up);
            var topDepth = distance * yScale + depth;
            var bottomDepth = distance * yScale + yDepthScale * depth;
            if (topDepth > 0f)
            {
                tanHalfWidened = MathF.Max(tanHalfWidened, y / topDepth);
            }

            if (bottomDepth > 0f)
            {
                tanHalfWidened = MathF.Max(tanHalfWidened, -y / bottomDepth);
            }
        }

        // Capped at MaxVerticalFovDegrees, so some points may still fall outside.
        var fov = MathF.Min(2f * MathF.Atan(tanHalfWidened) / Deg, MaxVerticalFovDegrees);
        return Offset(camera with { Distance = distance, VerticalFovDegrees = fov }, shiftX, shiftY, aspect);
    }

    private static OrbitCamera Offset(OrbitCamera camera, float shiftX, float shiftY, float aspect)
    {
        // With no positive shift the target stays put. A NaN shift also ends here.
        if (!(shiftX > 0f) && !(shiftY > 0f))
        {
            return camera;
        }

        // Moving the target left and down by these fractions of the half-view puts the old target
        // at screen position (shiftX, shiftY). This uses the final distance and field of view.
        return camera with
        {
            Target = camera.Target
                - camera.Right * (shiftX * camera.ViewHeight / 2f * aspect)
                - camera.Up * (shiftY * camera.ViewHeight / 2f),
        };
    }

    /// <summary>
    /// Carries a user-moved camera from one fit to another: the target keeps its offset from the
    /// fit's target and the distance scales with the fits' distances.
    /// </summary>
    public static OrbitCamera Refit(OrbitCamera current, OrbitCamera fromFit, OrbitCamera toFit)
    {
        // The distance keeps its ratio to the fits. For example, fits of 10 and 20 take a current
        // distance of 8 to 16. Yaw, pitch, mode and lock come from current.
        var scale = fromFit.Distance > 0f ? toFit.Distance / fromFit.Distance : 1f;
        return current with
        {
            Target = toFit.Target + (current.Target - fromFit.Target),
            Distance = Math.Clamp(current.Distance * scale, MinDistance, MaxDistance),
            VerticalFovDegrees = toFit.VerticalFovDegrees,
        };
    }

    /// <summary>Zooms by <paramref name="wheelDelta"/> steps, keeping the point under the cursor in place.</summary>
    public OrbitCamera Zoom(float wheelDelta, Vector2 cursorNdc, float aspect)
    {
        // Positive deltas shrink the distance. For example, a delta of 2 multiplies it by 0.85² =
        // 0.7225.
        var distance = Math.Clamp(Distance * MathF.Pow(ZoomStepFactor, wheelDelta), MinDistance, MaxDistance);
        if (Flat)
        {
            // In flat mode the view height scales with distance. Scaling the target toward the
            // cursor's point by the same ratio keeps that point at the same screen spot.
            if (Distance > 0f && TargetPlanePoint(cursorNdc, aspect) is { } anchor)
            {
                return this with
                {
                    Target = anchor + (Target - anchor) * (distance / Distance),
                    Distance = distance,
                };
            }

            return this with { Distance = distance };
        }

        var (origin, direction) = StageGeometry.ScreenRay(this, aspect, cursorNdc);
        var forward = Forward;
        var along = Vector3.Dot(direction, forward);
        // Rays almost parallel to the target plane would give huge results, so only the distance
        // changes.
        if (along < Constants.avb(127))
        {
            return this with { Distance = distance };
        }

        // Finds where the cursor ray meets the target plane, then puts the new eye on that ray at
        // the new distance from the plane. The point stays under the cursor.
        var eye = origin + direction * (Vector3.Dot(Target - origin, forward) / along) - direction * (distance / along);
        return this with
        {
            Target = eye + forward * distance,
            Distance = distance,
        };
    }

    public OrbitCamera Pan(Vector2 fromNdc, Vector2 toNdc, float aspect)
    {
        // Nothing changes if the cursor did not move or either ray misses the target plane.
        if (fromNdc == toNdc
            || TargetPlanePoint(fromNdc, aspect) is not { } start
            || TargetPlanePoint(toNdc, aspect) is not { } end)
        {
            return this;
        }

        // Moving the target moves the eye with it. The world point grabbed at fromNdc then appears
        // under toNdc.
        return this with { Target = Target + (start - end) };
    }

    /// <summary>Where the ray through a screen point meets the plane through the target facing the camera.</summary>
    private Vector3? TargetPlanePoint(Vector2 ndc, float aspect)
    {
        var (origin, direction) = StageGeometry.ScreenRay(this, aspect, ndc);
        var forward = Forward;
        var along = Vector3.Dot(direction, forward);
        if (along < Constants.avb(127))
        {
            return null;
        }

        // A ray–plane intersection: the plane passes through Target with Forward as its normal.
        return origin + direction * (Vector3.Dot(Target - origin, forward) / along);
    }

    public OrbitCamera Orbit(float dYaw, float dPitch)
    {
        // Locked cameras ignore orbit input entirely.
        if (OrbitLocked)
        {
            return this;
        }

        // Yaw is not wrapped here, while pitch is clamped to the same range OrbitAngles uses.
        return this with
        {
            YawDegrees = YawDegrees + dYaw,
            PitchDegrees = Math.Clamp(PitchDegrees + dPitch, Constants.avb(151), Constants.avb(152)),
        };
    }
}
