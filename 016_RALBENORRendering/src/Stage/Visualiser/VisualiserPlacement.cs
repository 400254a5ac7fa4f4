using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Where a resolved fixture is and which way it faces — the one reading of a
/// <see cref="FixturePlacement"/> shared by its callers.
/// </summary>
public static class LayoutPlacement {
    /// <summary>
    /// Resolves every id of <paramref name="fixtureIdsInPatchOrder"/> against
    /// <paramref name="layout"/> with no blocks, in patch order.
    /// </summary>
    /// <remarks>
    /// A null slot is simply unplaced.
    /// </remarks>
    public static ImmutableArray<FixtureSpot?> Resolve(
        ImmutableArray<Guid> fixtureIdsInPatchOrder,
        VisualiserLayout layout) => Resolve(fixtureIdsInPatchOrder, layout, BlockSet.Empty);

    /// <summary>
    /// Resolves every id of <paramref name="fixtureIdsInPatchOrder"/> against
    /// <paramref name="layout"/> and <paramref name="blocks"/>, in patch order.
    /// An id without a placement yields a null slot.
    /// </summary>
    public static ImmutableArray<FixtureSpot?> Resolve(
        ImmutableArray<Guid> fixtureIdsInPatchOrder,
        VisualiserLayout layout,
        BlockSet blocks)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(blocks);
        // Index the placements by fixture id; the first placement of a duplicate id wins.
        Dictionary<Guid, FixturePlacement>? indexById = null;
        // An empty layout leaves the index null, so every slot below resolves to null without
        // building a dictionary.
        if (!layout.Placements.IsEmpty)
        {
            indexById = new Dictionary<Guid, FixturePlacement>(layout.Placements.Length);
            foreach (FixturePlacement placement in layout.Placements)
            {
                // TryAdd keeps the first placement and ignores later ones with the same id.
                indexById.TryAdd(placement.FixtureId, placement);
            }
        }
        // The capacity equals the id count and one entry is added per id, which MoveToImmutable
        // requires or it throws.
        ImmutableArray<FixtureSpot?>.Builder resolvedIds =
            ImmutableArray.CreateBuilder<FixtureSpot?>(fixtureIdsInPatchOrder.Length);
        foreach (Guid fixtureId in fixtureIdsInPatchOrder)
        {
            resolvedIds.Add(indexById is not null
                && indexById.TryGetValue(fixtureId, out FixturePlacement? found)
                    ? LayoutBlocks.ToSpot(found, blocks)
                    : null);
        }
        return resolvedIds.MoveToImmutable();
    }

    /// <summary>
    /// The spot a single placement resolves to, without any blocks.
    /// </summary>
    public static FixtureSpot SpotOf(FixturePlacement placement) =>
        LayoutBlocks.ToSpot(placement, BlockSet.Empty);

    /// <summary>
    /// A spot standing on the floor at <paramref name="point"/> with the given rotation.
    /// </summary>
    public static FixtureSpot OnFloor(Vector3 point, float rotationDegrees) =>
        // The feet on the floor, always.
        new(point with { Y = 0f }, rotationDegrees, BlockMount.Floor, 0f);

    /// <summary>
    /// Where a rig hangs in a scene built for a geometry standing <paramref name="hanging"/>
    /// below its pivot.
    /// </summary>
    /// <param name="rig">The rig's resolved spot.</param>
    /// <param name="autoHangPoint">Where an unplaced fixture hangs.</param>
    /// <param name="isPlaced">Whether the model holds a placement for it.</param>
    /// <returns>A world pose.</returns>
    public static ScenePlace PlaceOf(
        RigPlacement rig,
        Vector3 autoHangPoint,
        FixtureHanging hanging,
        bool isPlaced)
    {
        if (!rig.StandsOnSurface)
        {
            // An unplaced fixture ignores the rig and takes the auto hang point. A placed one
            // prefers its mount point over the rig's own hang point.
            Vector3 hangPoint = isPlaced ? rig.Mount?.Point ?? rig.HangPoint : autoHangPoint;
            // Only an unplaced fixture rests its bottom on the floor.
            return new ScenePlace(hangPoint, BottomOnFloor: !isPlaced, isPlaced);
        }
        // A standing rig's geometry hangs below its pivot, so lifting the point by the hanging's
        // top keeps the pivot on the hang point.
        Vector3 hang = new(rig.HangPoint.X, rig.HangPoint.Y - hanging.Top, rig.HangPoint.Z);
        return new ScenePlace(hang, BottomOnFloor: false, isPlaced);
    }

    /// <summary>
    /// The rig for <paramref name="placement"/>, using the model that fits whether it stands
    /// on a surface.
    /// </summary>
    public static MovingHeadRig RigFor(RigPlacement placement, RigModels models) =>
        RigFor(placement, models.For(placement.StandsOnSurface));

    /// <summary>
    /// <paramref name="model"/> at its fitted length, placed at the rig's hang point.
    /// </summary>
    public static MovingHeadRig RigFor(RigPlacement placement, FixtureModel model)
    {
        // Without a fitted length the model is used as it stands.
        float? length = placement.LengthMetres;
        return new MovingHeadRig(
            Point: placement.HangPoint,
            Model: length is float len ? model.AtLength(len) : model,
            YawDegrees: placement.YawDegrees,
            Standing: placement.Standing,
            BracketTiltDegrees: placement.BracketTiltDegrees,
            Orientation: placement.Orientation);
    }
}

/// <summary>
/// A mover's placed facing, snapped to the nearest side of its truss.
/// </summary>
public static class MoverFacings
{
    /// <summary>A facing as a yaw in degrees: a quarter turn per side, offset by the truss heading's side offset.</summary>
    public static float RotationOf(MoverFacing facing, float trussHeadingDegrees)
    {
        // Each facing value is one quarter turn; e.g. facing 2 on a truss heading 100° yields 180
        // + 10.
        float normalised = (float)facing * 90f;
        return PlanAngle.Wrap(normalised + SideOf(trussHeadingDegrees));
    }

    /// <summary>The facing a yaw is nearest to on this truss.</summary>
    public static MoverFacing Of(float rotationDegrees, float trussHeadingDegrees)
    {
        // The offset is measured from the truss's own side, so facings line up with the truss
        // rather than the world axes.
        float offset = PlanAngle.Wrap(rotationDegrees) - SideOf(trussHeadingDegrees);
        // Halfway cases round away from zero, so an offset of exactly 45° counts as one quarter
        // turn and -45° as minus one.
        int nearest = (int)MathF.Round(offset / 90f, MidpointRounding.AwayFromZero);
        // The double modulo keeps the index in 0..3 for negative counts too; e.g. -1 quarter turns
        // maps to facing 3.
        return (MoverFacing)(((nearest % 4) + 4) % 4);
    }

    /// <summary>The yaw snapped to its nearest facing on this truss.</summary>
    public static float Nearest(float rotationDegrees, float trussHeadingDegrees) =>
        RotationOf(Of(rotationDegrees, trussHeadingDegrees), trussHeadingDegrees);

    /// <summary>The truss heading's offset from its nearest side.</summary>
    private static float SideOf(float trussHeadingDegrees)
    {
        float reduced = PlanAngle.Wrap(trussHeadingDegrees) % 90f;
        // Folds the heading into (-45, 45] so the side offset is the smallest turn to a side; e.g.
        // 100° reduces to 10, and 80° gives -10.
        return reduced >= 45f ? reduced - 90f : reduced;
    }
}
