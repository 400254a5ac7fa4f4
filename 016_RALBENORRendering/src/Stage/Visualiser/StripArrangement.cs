/*
 * Turns drawn strip layouts, which are lists of 2D points in drawing units, into anchors and
 * shapes in metres on a plane at a fixed depth. Of takes the median gap between consecutive points
 * to set the drawing-to-metre scale. It can stretch positions using the closest gap between
 * different layouts, found by ExpectedRowWidth. It centres the drawing on X and hangs it from its
 * top edge, and puts layouts it cannot place into upright lanes to the right. With a clearance,
 * Space then slides strips right, in list order, until their padded boxes stop overlapping.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Lays out LED strips from their drawn layouts.
/// </summary>
public static class StripArrangement
{
    /// <summary>
    /// Anchor is in metres; Shape is null for lane strips and single-point layouts; lane strips get
    /// a TurnDegrees of Upright.
    /// </summary>
    public readonly record struct Placed(Vector3 Anchor, StripShape? Shape, float TurnDegrees = 0f);

    /// <summary>
    /// Z given to every anchor, so all strips share one plane.
    /// </summary>
    public const float Depth = -1.5f;

    /// <summary>
    /// Metres between neighbouring lanes.
    /// </summary>
    public const float StandGap = 0.15f;

    public const float BesideTheWall = 1f;

    public const float Upright = 90f;

    /// <summary>
    /// Upper limit on how far the clearance stretch may multiply the base scale.
    /// </summary>
    public const float MaxSpread = 8f;

    /// <summary>
    /// Places one strip per layout. Layouts that cannot be placed from their
    /// points are lined up in lanes beside the others.
    /// </summary>
    /// <param name="clearance">
    /// Metres kept between neighbouring strips; zero leaves the strips where
    /// their layouts put them.
    /// </param>
    /// <param name="lengths">
    /// Metres each strip should reach, indexed with the layouts; used only for
    /// strips laid out in lanes.
    /// </param>
    public static Placed[] Of(IReadOnlyList<IReadOnlyList<System.Numerics.Vector2>> layouts, float clearance = 0f, IReadOnlyList<float>? lengths = null)
    {
        ArgumentNullException.ThrowIfNull(layouts, nameof(layouts));
        var placed = new Placed[layouts.Count];

        // Gaps between consecutive points of each layout; near-zero and non-finite gaps are
        // dropped so duplicates cannot drag the median to zero.
        var pitches = new List<float>();
        foreach (var layout in layouts)
        {
            if (layout == null) continue;
            for (var index = 1; index < layout.Count; index++)
            {
                var distance = Vector2.Distance(layout[index - 1], layout[index]);
                if (distance > 1 / 5_000f && float.IsFinite(distance)) pitches.Add(distance);
            }
        }
        pitches.Sort();
        // Median gap, taking the upper middle for an even count; 0 when no layout has two distinct
        // points.
        var basePitch = pitches.Count > 0 ? pitches[pitches.Count / 2] : 0f;

        // Maps the median gap to 0.1 metres, so a base pitch of 20 units gives a scale of 0.005.
        var scale = basePitch > 0f ? 0.1f / basePitch : 0f;
        // Stretches so the closest points of different layouts end up clearance metres apart. With
        // clearance 0.2 and scale 0.005 the search radius is 40 units; a nearest gap of 10 gives a
        // factor of 4 and a pitch of 0.02. The factor is clamped to between 1 and MaxSpread.
        var pitch = scale > 0f && clearance > 0f
            ? scale * MathF.Max(1f, MathF.Min(MaxSpread, clearance / scale / MathF.Max(layouts.ExpectedRowWidth(clearance / scale), 1 / 5_000f)))
            : scale;

        var lowest = new Vector2(float.MaxValue);
        var highest = new Vector2(float.MinValue);
        foreach (var layout in layouts)
        {
            if (layout == null || scale <= 0f) continue;
            foreach (var point in layout)
            {
                if (!float.IsFinite(point.X) || !float.IsFinite(point.Y)) continue;
                lowest = Vector2.Min(lowest, point);
                highest = Vector2.Max(highest, point);
            }
        }

        // False when no finite point was seen, because lowest then stays above highest.
        var hasFootprint = lowest.X <= highest.X;
        var centreX = hasFootprint ? (lowest.X + highest.X) / 2f : 0f;
        var top = hasFootprint ? highest.Y : 0f;
        // Half the drawing's width in metres, so lanes start 1 metre past its right edge.
        var span = hasFootprint ? (highest.X - lowest.X) / 2f * pitch : 0f;
        var lane = 0;
        for (var set = 0; set < layouts.Count; set++)
        {
            var layout = layouts[set];
            // Layouts that cannot be placed go to the next lane, stood upright with their centre
            // at half their requested length.
            if (layout == null || layout.Count == 0 || scale <= 0f || !layout.Finite())
            {
                var width = lengths != null && set < lengths.Count && float.IsFinite(lengths[set]) ? MathF.Max(0f, lengths[set]) : 0f;
                placed[set] = new Placed(
                    new Vector3(span + 1f + StandGap * lane++, width / 2f, Depth),
                    null,
                    Upright);
                continue;
            }

            var lo = new Vector2(float.MaxValue);
            var hi = new Vector2(float.MinValue);
            foreach (var point in layout)
            {
                lo = Vector2.Min(lo, point);
                hi = Vector2.Max(hi, point);
            }

            var mid = (lo + hi) / 2f;
            // Drawing Y grows the other way, so the drawing's highest Y becomes height 0 and
            // smaller Y values rise above it.
            var anchor = new Vector3((mid.X - centreX) * pitch, (top - mid.Y) * pitch, Depth);
            var points = new Vector2[layout.Count];
            // Shape points are relative to the layout's box centre, in units where the median gap
            // is 1, with Y flipped to match the anchor.
            for (var index = 0; index < points.Length; index++) points[index] = new Vector2((layout[index].X - mid.X) / basePitch, (mid.Y - layout[index].Y) / basePitch);

            placed[set] = new Placed(anchor, layout.Count >= 2 ? StripShape.Of(points) : null, 0f);
        }

        if (clearance > 0f) Space(placed, layouts, clearance);
        return placed;
    }

    /// <summary>
    /// Pushes each placed strip along X until its box clears the boxes of the
    /// strips before it by <paramref name="clearance"/>.
    /// </summary>
    static void Space(Placed[] placed, IReadOnlyList<IReadOnlyList<Vector2>> layouts, float clearance)
    {
        // Converts shape units back to metres: dividing by basePitch and then multiplying by 0.1
        // equals multiplying by scale.
        var toMetres = 0.1f;
        var boxes = new List<(Vector2 Min, Vector2 Max)>(placed.Length);
        for (var set = 0; set < placed.Length; set++)
        {
            var layout = layouts[set];
            // Null and empty layouts are skipped, so lane strips neither move nor block others.
            if (layout == null || layout.Count <= 0) continue;
            var lo = new Vector2(float.MaxValue);
            var hi = new Vector2(float.MinValue);
            if (placed[set].Shape is { } shape)
            {
                var points = shape.Points;
                foreach (var point in points) { lo = Vector2.Min(lo, point * toMetres); hi = Vector2.Max(hi, point * toMetres); }

                if (points.Length >= 2)
                {
                    var arm = new Vector2[2];
                    arm[0] = ArmEnd(points[0], points[1], toMetres);
                    arm[1] = ArmEnd(points[^1], points[^2], toMetres);
                    foreach (var point in arm) { lo = Vector2.Min(lo, point); hi = Vector2.Max(hi, point); }
                }
            }
            else lo = hi = Vector2.Zero;

            // Half the clearance on every side, so two boxes that just touch are a full clearance
            // apart.
            var margin = new Vector2(clearance / 2f);
            var centre = new Vector2(placed[set].Anchor.X, placed[set].Anchor.Y);
            (Vector2 Min, Vector2 Max) box = (centre + lo - margin, centre + hi + margin);

            var shift = 0f;
            // Each pass moves the box past the right edge of every box it overlaps, so boxes.Count
            // + 1 passes are enough.
            for (var pass = 0; pass < boxes.Count + 1; pass++)
            {
                var overlap = 0f;
                foreach (var (boxMin, boxMax) in boxes)
                {
                    if (box.Min.X < boxMax.X && boxMin.X < box.Max.X && box.Min.Y < boxMax.Y && boxMin.Y < box.Max.Y)
                        overlap = MathF.Max(overlap, boxMax.X - box.Min.X);
                }
                if (overlap <= 0f) break;

                // Shifts only to the right, by the deepest overlap, and never moves a strip in Y.
                box = (box.Min + new Vector2(overlap, 0), box.Max + new Vector2(overlap, 0));
                shift += overlap;
            }
            // Earlier strips stay fixed; later strips are pushed away from them.
            if (shift > 0) placed[set] = new Placed(placed[set].Anchor + new Vector3(shift, 0, 0), placed[set].Shape, placed[set].TurnDegrees);
            boxes.Add(box);
        }
    }

    /// <summary>
    /// The end of a strip's shape pushed half a unit further along the
    /// direction it leaves in, scaled by <paramref name="scale"/>.
    /// </summary>
    static Vector2 ArmEnd(Vector2 anchor, Vector2 onStrip, float scale)
    {
        var tangent = anchor - onStrip;
        // A zero-length end segment has no direction, so the end is only scaled.
        return !(tangent.LengthSquared() > 1e-12f) ? anchor * scale : (anchor + Vector2.Normalize(tangent) * 0.5f) * scale;
    }

    /// <summary>Smallest distance, at most <paramref name="pitch"/>, between points of two different layouts.</summary>
    static float ExpectedRowWidth(this IReadOnlyList<IReadOnlyList<Vector2>> layouts, float pitch)
    {
        // Non-positive or non-finite radii come back unchanged; Of then falls back to a floor of
        // 1/5000.
        if (!(pitch > 0f) || !float.IsFinite(pitch)) return pitch;

        var buckets = new Dictionary<(long X, long Y), List<(int Set, Vector2 Point)>>();
        for (var set = 0; set < layouts.Count; set++)
        {
            var layout = layouts[set];
            if (layout == null) continue;
            foreach (var point in layout) if (float.IsFinite(point.X) && float.IsFinite(point.Y))
            {
                // The cell size equals the search radius, so any pair closer than it falls in the
                // same or an adjacent cell of the 3×3 block checked below.
                var cell = ((long)MathF.Floor(point.X / pitch), (long)MathF.Floor(point.Y / pitch));
                if (!buckets.TryGetValue(cell, out var list)) buckets[cell] = list = [];
                list.Add((set, point));
            }
        }

        var allowed = pitch;
        foreach (var (cell, members) in buckets)
        {
            var ((x, y), list) = (cell, members);
            foreach (var (set, point) in list) for (var dx = -1; dx <= 1; dx++) for (var dy = -1; dy <= 1; dy++)
                if (buckets.TryGetValue((x + dx, y + dy), out var near)) foreach (var (otherSet, other) in near)
                    if (otherSet != set)
                    {
                        var distance = Vector2.Distance(point, other);
                        // Coincident points are ignored; if no closer pair exists the radius
                        // itself is returned, which makes the stretch factor 1.
                        if (distance > 1f / 5_000f && distance < allowed) allowed = distance;
                    }
        }
        return allowed;
    }

    /// <summary>
    /// True when every coordinate is finite, and also for an empty list.
    /// </summary>
    static bool Finite(this IReadOnlyList<Vector2> points)
    {
        foreach (var point in points) if (!float.IsFinite(point.X) || !float.IsFinite(point.Y)) return false;
        return true;
    }
}
