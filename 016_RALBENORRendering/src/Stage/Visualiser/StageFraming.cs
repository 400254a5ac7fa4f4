using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// What the visualiser's set covers, read off one snapshot of it: the truss blocks, the mounts' model parts
/// through their transforms, and the decks' and floors' boxes through their frames.
/// </summary>
public static class StageFraming
{
    /// <summary>The whole set's axis-aligned bounds in the world's frame.</summary>
    public static ImmutableArray<FixtureBounds> BlocksToFrame(StageSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var truss = All(set.Truss);
        var mounts = All(set.Mounts);
        var decks = All(set.Decks);
        var floors = All(set.Floors);
        var blocks = ImmutableArray.CreateBuilder<FixtureBounds>(truss.Length + mounts.Length + decks.Length + floors.Length);

        var trussModel = set.Models.Truss;
        var grow = trussModel.CrossHalfSize;
        // The truss cross half-size pads each segment's box on all sides. A negative or non-finite
        // size adds nothing. For example, a half-size of 0.15 widens a bar from (0,3,0) to (4,3,0)
        // into (-0.15,2.85,-0.15)..(4.15,3.15,0.15).
        var pad = new Vector3(float.IsFinite(grow) ? MathF.Max(grow, 0) : 0);
        foreach (var block in truss)
        {
            blocks.Add(new FixtureBounds(Vector3.Min(block.Start, block.End) - pad, Vector3.Max(block.Start, block.End) + pad));
        }

        foreach (var mount in mounts)
        {
            // Every mount of a kind shares the same model parts, so one transform takes them into
            // world space.
            blocks.Add(Blob(trussModel.Batches(mount.Kind), mount.Transform));
        }

        foreach (var deck in decks)
        {
            // Decks take a negated height, so the box runs from the frame's plane to minus
            // DrawnHeight along the frame's Y axis. Floors are flat.
            blocks.Add(PlankFacet(deck.Frame, deck.DrawnSize, -deck.DrawnHeight));
        }

        foreach (var floor in floors)
        {
            blocks.Add(PlankFacet(floor.Frame, floor.DrawnSize, 0));
        }

        return blocks.DrainToImmutable();
    }

    /// <summary>
    /// A default ImmutableArray would throw on Length or enumeration, so it is treated as empty.
    /// </summary>
    private static ImmutableArray<T> All<T>(ImmutableArray<T> blocks) => blocks.IsDefault ? ImmutableArray<T>.Empty : blocks;

    /// <summary>A model's parts' vertices taken through its world transform.</summary>
    private static FixtureBounds Blob(ImmutableArray<FixturePart> parts, Matrix4x4 transform)
    {
        // With no vertices, the bounds are left inverted, with min at MaxValue and max at
        // MinValue.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var part in parts)
        {
            foreach (var position in part.Mesh.Positions)
            {
                var world = Vector3.Transform(position, transform);
                min = Vector3.Min(min, world);
                max = Vector3.Max(max, world);
            }
        }

        return new FixtureBounds(min, max);
    }

    /// <summary>The extent of a deck or floor: the eight corners of the box of <paramref name="size"/> between the
    /// frame's plane and <paramref name="standingHeight"/>, taken through the frame.</summary>
    private static FixtureBounds PlankFacet(Matrix4x4 frame, Vector2 size, float standingHeight)
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (var corner = 0; corner < 8; corner++)
        {
            // Bit 0 of corner picks the X side, bit 1 picks the plane or the height, and bit 2
            // picks the Z side. So corner 5 is (+X/2, 0, +Y/2).
            var offset = new Vector3((corner & 1) == 0 ? -size.X / 2 : size.X / 2, (corner & 2) == 0 ? 0 : standingHeight, (corner & 4) == 0 ? -size.Y / 2 : size.Y / 2);
            var world = Vector3.Transform(offset, frame);
            min = Vector3.Min(min, world);
            max = Vector3.Max(max, world);
        }

        return new FixtureBounds(min, max);
    }
}
