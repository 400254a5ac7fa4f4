using System;
using System.Numerics;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>Where a dragged strip lands, what it is mounted on and how it is turned</summary>
public readonly record struct StripLanding(BlockMount Mount, Vector3 Anchor, float YawDegrees, float PitchDegrees, float TurnDegrees)
{
    /// <summary>The step along a truss section that a strip snaps to</summary>
    public const float TrussStep = 0.025f;

    /// <summary>How much further than half the truss's cross span the pointer's ray may pass from a section's line and still take that truss</summary>
    public const float TrussMargin = 0.1f;

    /// <summary>Where a strip lands: on the truss nearest the pointer, else on the deck face under the pointer, else on the floor under a pointer looking from above, else where it already stands, mounted on nothing</summary>
    /// <param name="anchor">Where the moved strip stands</param>
    /// <param name="rayOrigin">The eye the pointer's ray starts at</param>
    /// <param name="rayDirection">The way the pointer's ray goes</param>
    /// <param name="screenRight">Which way is right on the screen</param>
    /// <param name="yawDegrees">How round the moved strip is already set</param>
    /// <param name="pitchDegrees">How up or down the moved strip is already set</param>
    /// <param name="turnDegrees">How far the moved strip's lights are turned about the channel</param>
    /// <param name="blocks">The blocks the pointer may land on</param>
    /// <param name="trussCrossHalf">Half the span of the truss across its run, so a strip sits on the truss's face rather than on its centreline</param>
    /// <param name="deckSideGap">How far a strip is held off a deck face that stands upright, beyond its standing height</param>
    /// <param name="fromAbove">Whether a strip that misses truss and decks lands on the floor under the pointer</param>
    public static StripLanding For(Vector3 anchor, Vector3 rayOrigin, Vector3 rayDirection, Vector3 screenRight, float yawDegrees, float pitchDegrees, float turnDegrees, BlockSet blocks, float trussCrossHalf, float deckSideGap = 0, bool fromAbove = true)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        // A ray with no length points straight ahead along -Z, so a zero direction never reaches
        // Normalize and yields NaN.
        var direction = rayDirection.LengthSquared() > StripPlacement.PlaneEpsilon ? Vector3.Normalize(rayDirection) : -Vector3.UnitZ;

        // The order sets priority: a truss within reach wins over a deck in front of it, and a
        // deck over the floor.
        if (Truss(rayOrigin, direction, screenRight, blocks, trussCrossHalf) is { } alongTruss)
            return alongTruss;

        if (Deck(rayOrigin, direction, screenRight, turnDegrees, blocks, deckSideGap) is { } alongDeck)
            return alongDeck;

        if (fromAbove && StageGeometry.FloorHit(rayOrigin, direction) is { } floor)
        {
            var (yaw, pitch) = StripPlacement.FacingOf(Vector3.UnitY, Azimuth(screenRight));
            return new StripLanding(BlockMount.Floor, floor + Vector3.UnitY * LightExtent.Standing, yaw, pitch, turnDegrees);
        }

        return Free(anchor, yawDegrees, pitchDegrees, turnDegrees);
    }

    /// <summary>A strip held where the operator set it, mounted on nothing</summary>
    public static StripLanding Free(Vector3 anchor, float yawDegrees, float pitchDegrees, float turnDegrees) =>
        new(new BlockMount(BlockMountKind.Free, -1, 0f, false), anchor, yawDegrees, pitchDegrees, turnDegrees);

    /// <summary>The truss whose section the pointer passes nearest, and the snapped point along it where the strip is mounted</summary>
    private static StripLanding? Truss(Vector3 rayOrigin, Vector3 direction, Vector3 screenRight, BlockSet blocks, float crossHalf)
    {
        var index = -1;
        var nearest = float.PositiveInfinity;
        var along = 0f;
        for (var i = 0; i < blocks.Truss.Length; i++)
        {
            var (distance, alongLine) = AxisDistance(rayOrigin, direction, blocks.Truss[i]);
            // A section must beat the best so far by more than a thousandth, so of two sections at
            // almost the same distance the earlier index keeps the strip.
            if (distance <= crossHalf + TrussMargin && distance < nearest - 0.001f)
                (index, nearest, along) = (i, distance, alongLine);
        }

        if (index < 0)
            return null;

        var truss = blocks.Truss[index];
        // across is the horizontal at right angles to the section's run
        var cross = Vector3.Cross(truss.Axis, Vector3.UnitY);
        // A vertical section crossed with UnitY gives nothing, so UnitZ stands in as the
        // horizontal across it.
        var across = Vector3.Normalize(cross.LengthSquared() > StripPlacement.PlaneEpsilon ? cross : Vector3.UnitZ);
        // of the four faces round the run, the strip takes the one turned most towards the eye
        // up is world up, save on a section that counts as vertical, where world up runs along it
        // and the face at right angles to both the run and across is taken instead
        var up = MathF.Abs(truss.Axis.Y) > StripPlacement.VerticalFace ? Vector3.Normalize(Vector3.Cross(across, truss.Axis)) : Vector3.UnitY;
        var reference = OrthogonalTowards(-direction, across, -across, up, -up);
        // the run taken the way that points to the right of the screen
        var mountAxis = Vector3.Dot(truss.Axis, screenRight) >= 0 ? truss.Axis : -truss.Axis;
        // On a top or bottom face the yaw follows the run, so the strip lies along the truss; on a
        // side face the face's own direction sets the facing.
        var (yaw, pitch) = MathF.Abs(reference.Y) > StripPlacement.VerticalFace
            ? StripPlacement.FacingOf(reference, PlanAngle.Wrap(MathF.Atan2(-mountAxis.Z, mountAxis.X) / StripPlacement.Degrees))
            : StripPlacement.FacingOf(reference, 0f);
        // If the strip's own X axis, once turned, runs against the chosen run direction, a
        // half-turn about the channel lines the lights up with the run.
        var turn = Vector3.Dot(Vector3.TransformNormal(Vector3.UnitX, Matrix4x4.CreateFromQuaternion(StripPlacement.Orientation(yaw, pitch, 0f))), mountAxis) >= 0 ? 0f : StripPlacement.HalfTurn;
        // A length that is not finite clamps every position to the section's start.
        var length = float.IsFinite(truss.Length) ? truss.Length : 0f;
        // Snaps to 25 mm steps: along 0.337 gives 13.48 steps, rounded to 13, so 0.325, then held
        // within 0..length.
        var position = Math.Clamp(MathF.Round(along / TrussStep, MidpointRounding.AwayFromZero) * TrussStep, 0f, length);

        // The anchor is lifted off the centreline by the cross half, onto the face chosen towards
        // the eye.
        return new StripLanding(new BlockMount(BlockMountKind.Truss, index, position, false), truss.PointAt(position) + reference * crossHalf, yaw, pitch, turn);
    }

    /// <summary>The deck whose drawn box the pointer's ray meets first, and the point off the face it meets that the strip lands on</summary>
    private static StripLanding? Deck(Vector3 rayOrigin, Vector3 direction, Vector3 screenRight, float turnDegrees, BlockSet blocks, float deckSideGap)
    {
        var index = -1;
        var nearest = float.PositiveInfinity;
        var normal = Vector3.Zero;
        for (var i = 0; i < blocks.Decks.Length; i++)
        {
            var deck = blocks.Decks[i];
            var halfSize = deck.DrawnSize;
            var halfHeight = deck.DrawnHeight;
            // DrawnSize holds full widths, halved here; the box runs from the deck's top at local
            // Y 0 down by DrawnHeight.
            if (LocalFaceHit(deck.Frame, new Vector3(-halfSize.X / 2, -halfHeight, -halfSize.Y / 2), new Vector3(halfSize.X / 2, 0, halfSize.Y / 2), rayOrigin, direction) is not { } face)
                continue;
            // Only a strictly nearer hit replaces the best, so at equal distance the first deck in
            // the list wins.
            if (face.Distance >= nearest)
                continue;
            (index, nearest, normal) = (i, face.Distance, face.Normal);
        }

        if (index < 0)
            return null;

        // an upright face holds the strip the side gap further off than a top or bottom face does
        var clear = MathF.Abs(normal.Y) > StripPlacement.VerticalFace ? LightExtent.Standing : deckSideGap + LightExtent.Standing;
        var point = rayOrigin + direction * nearest + normal * clear;
        var (yaw, pitch) = StripPlacement.FacingOf(normal, Azimuth(screenRight));

        return new StripLanding(new BlockMount(BlockMountKind.Deck, index, 0f, false), point, yaw, pitch, turnDegrees);
    }

    /// <summary>The azimuth, in degrees, whose plan heading points where a screen-right runs across the floor</summary>
    private static float Azimuth(Vector3 screenRight)
    {
        var flat = screenRight;
        flat.Y = 0;

        // A screen-right that points almost straight up or down has no plan heading, so yaw falls
        // back to 0.
        return flat.LengthSquared() > StripPlacement.AxisEpsilon
            ? PlanAngle.Wrap(MathF.Atan2(-flat.Z, flat.X) / StripPlacement.Degrees)
            : 0f;
    }

    /// <summary>The candidate direction that points most along the reference, the first one winning a tie</summary>
    private static Vector3 OrthogonalTowards(Vector3 reference, params ReadOnlySpan<Vector3> candidates)
    {
        var best = candidates[0];
        var bestScore = float.NegativeInfinity;

        foreach (var candidate in candidates)
        {
            var score = Vector3.Dot(candidate, reference);
            // A candidate must beat the best score by more than a thousandth, which is why the
            // first of a near tie is kept.
            if (score <= bestScore + 0.001f)
                continue;

            var picked = candidate;
            bestScore = score;
            best = picked;
        }

        return best;
    }

    /// <summary>The nearest point on a truss section's line, and the pointer's distance to it</summary>
    private static (float Distance, float Along) AxisDistance(Vector3 origin, Vector3 direction, TrussBlock truss)
    {
        var length = float.IsFinite(truss.Length) ? truss.Length : 0f;
        var axis = truss.Axis;
        var toPoint = truss.Start - origin;

        // the closest approach of the section's line and the pointer's ray, kept within the section's length; when the two run nearly parallel the section's start is taken
        var along = Vector3.Dot(axis, direction);
        var interceptor = Vector3.Dot(axis, toPoint);
        var toward = Vector3.Dot(direction, toPoint);
        // This is the squared sine of the angle between the ray and the run; near zero the two
        // lines are parallel.
        var cross = 1f - along * along;
        var parameter = cross > StripPlacement.AxisEpsilon
            ? (along * toward - interceptor) / cross
            : 0f;
        // The closest point is held within the section, so a ray passing beyond an end is measured
        // to that end.
        parameter = Math.Clamp(parameter, 0f, length);

        var axisPoint = truss.Start + axis * parameter;
        // The ray point is the foot of the perpendicular from the section point, and the ray is
        // taken to run both ways from the eye.
        var rayPoint = origin + direction * Vector3.Dot(axisPoint - origin, direction);

        return (Vector3.Distance(axisPoint, rayPoint), parameter);
    }

    /// <summary>Where the pointer's ray first meets a box laid out in the deck's own frame, and the outward normal of the face it meets</summary>
    private static (float Distance, Vector3 Normal)? LocalFaceHit(Matrix4x4 frame, Vector3 lower, Vector3 upper, Vector3 origin, Vector3 direction)
    {
        // A frame that cannot be inverted gives no hit, so that deck is skipped.
        if (!Matrix4x4.Invert(frame, out var inverse))
            return null;

        var start = Vector3.Transform(origin, inverse);
        var heading = Vector3.TransformNormal(direction, inverse);

        // a slab test run in the deck's own frame; a ray starting inside the box meets no face
        var distance = 0f;
        var limit = float.PositiveInfinity;
        var normal = Vector3.Zero;
        for (var axis = 0; axis < 3; axis++)
        {
            var orient = axis == 0 ? start.X : axis == 1 ? start.Y : start.Z;
            var slope = axis == 0 ? heading.X : axis == 1 ? heading.Y : heading.Z;
            var low = axis == 0 ? lower.X : axis == 1 ? lower.Y : lower.Z;
            var high = axis == 0 ? upper.X : axis == 1 ? upper.Y : upper.Z;
            // A ray parallel to a slab misses unless its start already lies between the slab's two
            // planes.
            if (MathF.Abs(slope) < StripPlacement.AxisEpsilon)
            {
                if (orient < low || orient > high)
                    return null;

                continue;
            }

            var near = (low - orient) / slope;
            var far = (high - orient) / slope;
            // Each slab's normal starts on its low side and flips with the interval, so the
            // entering face points back at the ray.
            var facing = new Vector3(axis == 0 ? -1f : 0f, axis == 1 ? -1f : 0f, axis == 2 ? -1f : 0f);

            if (near > far)
                (near, far, facing) = (far, near, -facing);

            // Entry distances begin at 0, so a box behind the eye, or one the ray starts inside,
            // never sets a normal.
            if (near > distance)
                (distance, normal) = (near, facing);

            limit = MathF.Min(limit, far);
            if (distance > limit)
                return null;
        }

        // No entering face means the ray started inside or the box was never entered ahead of the
        // eye.
        if (normal == Vector3.Zero)
            return null;

        // the normal is turned back out of the deck's frame into the stage's world
        return (distance, Vector3.Normalize(Vector3.TransformNormal(normal, frame)));
    }
}
