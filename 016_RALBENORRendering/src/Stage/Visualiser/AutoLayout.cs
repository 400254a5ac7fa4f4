using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Derives the auto-layout stage from the group's rigging: hang points at the
/// same depth are covered by one truss bar, and each hang point stands on its
/// own mount.
/// </summary>
public static class AutoLayout
{
    public const float GapFraction = 0.25f;

    public static ImmutableArray<TrussBlock> TrussFor(ImmutableArray<Vector3> hangPoints)
    {
        if (hangPoints.IsDefaultOrEmpty)
        {
            return [];
        }

        // One bar per hang line (same depth), spanning its hang points
        var runs = new List<(float Z, float Y, float MinX, float MaxX)>();

        foreach (Vector3 point in hangPoints)
        {
            // Hang points match a run only on exactly equal Z, so depths differing by a rounding
            // error open separate bars.
            int existing = runs.FindIndex(r => r.Z == point.Z);

            if (existing < 0)
            {
                // The first hang point at a depth fixes the bar's height; later points at that
                // depth keep it whatever their Y.
                runs.Add((point.Z, point.Y, point.X, point.X));
            }
            else
            {
                var run = runs[existing];
                runs[existing] = (run.Z, run.Y, MathF.Min(run.MinX, point.X), MathF.Max(run.MaxX, point.X));
            }
        }

        var builder = ImmutableArray.CreateBuilder<TrussBlock>(runs.Count);

        foreach (var run in runs)
        {
            float centreX = (run.MinX + run.MaxX) / 2;
            // Half-length: half the hang span plus 0.5 m, at least 5 m. Points at X = -4 and 6
            // give centre 1, half 5.5, a bar from -4.5 to 6.5.
            float length = MathF.Max((run.MaxX - run.MinX) / 2 + 0.5f, 5f);

            builder.Add(new TrussBlock(
                new Vector3(centreX - length, run.Y, run.Z),
                new Vector3(centreX + length, run.Y, run.Z)));
        }

        // The builder was sized to runs.Count and gets exactly that many items, as MoveToImmutable
        // requires.
        return builder.MoveToImmutable();
    }

    /// <summary>
    /// The complete derived stage: truss bars over the hang points, a mount
    /// under each hang point, and the floor half-span the floor section reaches.
    /// </summary>
    public static StageSet SetFor(ImmutableArray<Vector3> hangPoints)
    {
        float half = FloorReach(hangPoints);
        // Capacity must match the count added, so a default array counts as zero mounts here.
        var mounts = ImmutableArray.CreateBuilder<StageMount>(hangPoints.IsDefault ? 0 : hangPoints.Length);

        if (!hangPoints.IsDefault)
        {
            foreach (Vector3 point in hangPoints)
            {
                mounts.Add(new StageMount(point));
            }
        }

        return new StageSet(TrussFor(hangPoints), mounts.MoveToImmutable(), half);
    }

    /// <summary>
    /// The floor half-span the floor section reaches: past every mount, and at
    /// least the projection screen's footprint. It hugs the rig rather than a
    /// fixed radius, so rigging already out at 30 m pulls the floor (and the
    /// preview camera) out with it.
    /// </summary>
    public static float FloorReach(ImmutableArray<Vector3> autoHangPoints)
    {
        const float floorMargin = 5f;       // empty floor every side of the furthest mount

        float reach = 0f;

        if (!autoHangPoints.IsDefaultOrEmpty)
        {
            foreach (Vector3 point in autoHangPoints)
            {
                // Reach is the larger of |X| and |Z|, a square half-span rather than a radius; Y
                // is ignored.
                reach = MathF.Max(reach, MathF.Max(MathF.Abs(point.X), MathF.Abs(point.Z)));
            }
        }

        // A point at (12, 0, -20) gives 20 + 5 = 25, unless the screen half is larger.
        return MathF.Max(DefaultStage.ScreenHalf, reach + floorMargin);
    }
}
