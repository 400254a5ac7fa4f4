using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// What a viewport point is over: one ray, nearest hit among the fixtures' heads, the truss and the decks, a head
/// winning over a surface in front of it within <see cref="ContactMetres"/>; the floors only where nothing else
/// is hit.
/// </summary>
public static class StagePicking
{
    /// <summary>What the eye reads as the same spot: a head against the surface holding it, at metres apart.</summary>
    public const float ContactMetres = 0.05f;

    /// <summary>The first thing a ray meets, heads before structures within <see cref="ContactMetres"/>.</summary>
    public static StageHit? Pick(StageScene scene, ICamera camera, float aspect, Vector2 ndc)
    {
        var (origin, direction) = StageGeometry.ScreenRay(camera, aspect, ndc);

        var set = scene.Set;
        StageHit? best = default;
        StageHit? head = default;
        for (var index = 0; index < scene.Fixtures.Length; index++)
        {
            Consider(ref best, StageHitKind.Fixture, index, StageGeometry.HeadHitDistance(scene.Fixtures[index], origin, direction));
        }

        // The nearest head is kept before structures are considered, so it can still win against a
        // surface just in front of it.
        head = best;

        if (!set.Truss.IsDefault)
        {
            var halfSize = set.Models.Truss.CrossHalfSize;
            for (var index = 0; index < set.Truss.Length; index++)
            {
                Consider(ref best, StageHitKind.Truss, index, StageGeometry.TrussHitDistance(set.Truss[index], halfSize, origin, direction));
            }
        }

        if (!set.Decks.IsDefault)
        {
            for (var index = 0; index < set.Decks.Length; index++)
            {
                Consider(ref best, StageHitKind.Deck, index, StageGeometry.DeckHitDistance(set.Decks[index], origin, direction));
            }
        }

        // a head within ContactMetres behind the surface hit first is the head the eye sees
        if (head is { } h && best is { } s && s.Kind is not StageHitKind.Fixture && h.Distance - s.Distance <= ContactMetres)
        {
            best = h;
        }

        // Floors are tested only when nothing else was hit, so they never cover a head, truss or
        // deck behind them.
        if (best is null)
        {
            if (!set.Floors.IsDefault)
            {
                var thickness = set.Models.Floor.Thickness;
                for (var index = 0; index < set.Floors.Length; index++)
                {
                    Consider(ref best, StageHitKind.Floor, index, StageGeometry.FloorHitDistance(set.Floors[index], thickness, origin, direction));
                }
            }
        }

        return best;
    }

    private static void Consider(ref StageHit? best, StageHitKind kind, int index, float? distance)
    {
        // The test is strictly less than, so on a tie the first candidate kept wins, and heads are
        // tried first.
        if (distance is { } metres && float.IsFinite(metres) && (best is null || metres < best.Value.Distance))
        {
            best = new StageHit(kind, index, metres);
        }
    }

    /// <summary>The indices of the fixtures, ghosts aside, whose drawn screen bounds' centre falls inside the
    /// rectangle between <paramref name="ndcMin"/> and <paramref name="ndcMax"/>.</summary>
    public static ImmutableArray<int> InRect(StageScene scene, ICamera camera, float aspect, Vector2 ndcMin, Vector2 ndcMax)
    {
        // The corners may come in either order, as after a drag up or to the left. They are sorted
        // here so the bounds test works.
        var lower = Vector2.Min(ndcMin, ndcMax);
        var upper = Vector2.Max(ndcMin, ndcMax);

        var inside = ImmutableArray.CreateBuilder<int>();
        for (var index = 0; index < scene.Fixtures.Length; index++)
        {
            var placed = scene.Fixtures[index];
            if (placed.Ghost)
            {
                continue;
            }

            // A fixture with no screen bounds is left out of the selection instead of failing.
            if (!StageGeometry.TryDrawnScreenBounds(placed, camera, aspect, out var bounds))
            {
                continue;
            }

            var (min, max) = bounds;
            // The centre is used instead of overlap, so a fixture is picked only once the
            // rectangle holds its middle.
            var centre = (min + max) / 2;
            if (centre.X >= lower.X && centre.X <= upper.X && centre.Y >= lower.Y && centre.Y <= upper.Y)
            {
                inside.Add(index);
            }
        }

        return inside.ToImmutable();
    }
}
