using System;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
///     The bridge between the stored kit and the snap kit: rigging truss pieces become <see cref="TrussBlock" />s,
///     floors become <see cref="FloorBlock" />s, and a saved fixture's mount becomes a <see cref="BlockMount" />
///     by <i>resolving its id</i> in the scene.
/// </summary>
/// <remarks>
///     <para>
///         The conversions keep their identity: a block set remembers each piece's id, so a fixture on it is keyed
///         by something that survives the piece being edited.
///     </para><para>
///         A mount the scene no longer contains resolves to the floor position rather than failing the load.
///     </para>
/// </remarks>
public static class LayoutBlocks
{
    /// <summary>The pickable blocks of a saved piece – each remembers its own id, so mounts and picks survive edits.</summary>
    public static BlockSet ToBlockSet(VisualiserLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // A layout with no truss, decks or floors shares the one empty set.
        if (layout.Truss.IsEmpty && layout.Decks.IsEmpty && layout.Floors.IsEmpty)
        {
            return BlockSet.Empty;
        }

        // Ids and blocks are filled in step, so TrussIds[i] names Truss[i]. Mounts depend on that
        // pairing to turn an index back into an id.
        var trussIds = System.Collections.Immutable.ImmutableArray.CreateBuilder<Guid>(layout.Truss.Length);
        var truss = System.Collections.Immutable.ImmutableArray.CreateBuilder<TrussBlock>(layout.Truss.Length);
        foreach (var piece in layout.Truss)
        {
            trussIds.Add(piece.Id);
            truss.Add(ToBlock(piece));
        }

        var deckIds = System.Collections.Immutable.ImmutableArray.CreateBuilder<Guid>(layout.Decks.Length);
        var decks = System.Collections.Immutable.ImmutableArray.CreateBuilder<DeckBlock>(layout.Decks.Length);
        foreach (var deck in layout.Decks)
        {
            deckIds.Add(deck.Id);
            decks.Add(ToBlock(deck));
        }

        var floorIds = System.Collections.Immutable.ImmutableArray.CreateBuilder<Guid>(layout.Floors.Length);
        var floors = System.Collections.Immutable.ImmutableArray.CreateBuilder<FloorBlock>(layout.Floors.Length);
        foreach (var floor in layout.Floors)
        {
            floorIds.Add(floor.Id);
            floors.Add(ToBlock(floor));
        }

        return new(
            trussIds.MoveToImmutable(),
            truss.MoveToImmutable(),
            deckIds.MoveToImmutable(),
            decks.MoveToImmutable(),
            floorIds.MoveToImmutable(),
            floors.MoveToImmutable());
    }

    public static TrussBlock ToBlock(TrussPiece piece) =>
        new(piece.Start, piece.End);

    public static DeckBlock ToBlock(StageDeck deck) =>
        new(deck.Centre, deck.Size, deck.RotationDegrees, deck.Height, deck.Skirted);

    public static FloorBlock ToBlock(StageFloor floor) =>
        new(floor.Centre, floor.Size, floor.RotationDegrees);

    /// <summary>
    ///     A fixture's pose as the kit needs it: a mount that resolves to <i>nothing</i> in the scene stands on the
    ///     floor (see the class doc).
    /// </summary>
    public static FixtureSpot ToSpot(FixturePlacement placement, BlockSet blocks)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(blocks);

        // Length is copied after the switch, so every mount kind keeps it, including unresolved
        // ones.
        var spot = ToSpotCore(placement, blocks) with { LengthMetres = placement.LengthMetres };
        return spot;
    }

    private static FixtureSpot ToSpotCore(FixturePlacement placement, BlockSet blocks)
    {
        // Positions that do not come from a block are dropped to floor level; only free mounts
        // keep the saved height.
        var position = placement.Position with { Y = 0f };
        var degrees = placement.RotationDegrees;
        var tilt = placement.TiltDegrees;
        switch (placement.Mount)
        {
            case FixtureMount.OnTruss on:
            {
                var index = blocks.TrussIndexOf(on.TrussId);
                // An id the scene no longer holds gives index -1 at floor level. The saved offset
                // is kept, but standing is cleared.
                if (index < 0)
                {
                    return new(position, degrees, new(BlockMountKind.Truss, -1, on.Offset, false), tilt);
                }

                // A resolved truss mount takes its point from the piece at the saved offset, not
                // the saved position, so it follows the truss when the truss is edited. Only this
                // branch passes the clamp.
                var piece = blocks.Truss[index];
                return new(
                    piece.PointAt(on.Offset), degrees, new(BlockMountKind.Truss, index, on.Offset, on.Standing), tilt,
                    placement.Clamp);
            }

            case FixtureMount.OnRig rig:
                // A rig mount ignores the saved height and uses a fixed height chosen by whether
                // the fixture stands or hangs.
                return new(
                    placement.Position with { Y = rig.Standing ? Constants.avb(147) : Constants.avb(125) },
                    degrees,
                    new(rig.Standing ? BlockMountKind.RigStand : BlockMountKind.RigHang, -1, 0f, false),
                    tilt);

            case FixtureMount.FreeMount free:
                // A free mount keeps its full saved position, including its height.
                return new(
                    placement.Position,
                    degrees,
                    new(free.Standing ? BlockMountKind.RigStand : BlockMountKind.RigHang,
                        -1, 0f, false), tilt);

            case FixtureMount.OnDeck on:
            {
                var index = blocks.DeckIndexOf(on.DeckId);
                if (index < 0)
                {
                    return new(position, degrees, new(BlockMountKind.Deck, -1, 0f, false), tilt);
                }

                // A fixture restored onto a deck sits on the deck's drawn top.
                var deck = blocks.Decks[index];
                return new(
                    position with { Y = deck.DrawnHeight }, degrees,
                    new(BlockMountKind.Deck, index, 0f, false), tilt);
            }

            // Any other mount, the floor mount among them, stands at floor level.
            default:
                return new(position, degrees, BlockMount.Floor, tilt);
        }
    }

    /// <summary>
    ///     A <see cref="FixturePlacement" /> recorded when a snap landed – re-resolved from the snap's
    ///     <see cref="BlockMount" /> and pose, so what is moored on a block stays there unless the user moves it
    ///     off the block.
    /// </summary>
    public static FixturePlacement ToPlacement(Guid fixtureId, SnapResult snap, BlockSet blocks, float tiltDegrees = 0f)
    {
        ArgumentNullException.ThrowIfNull(blocks);

        var mount = snap.Mount;
        // The unsigned compare also rejects the -1 used for unresolved mounts, so an unresolved
        // index falls through to the floor.
        if (mount.Kind == BlockMountKind.Truss && (uint)mount.Index < (uint)blocks.Truss.Length)
        {
            var piece = blocks.Truss[mount.Index];
            // The position is recomputed from the piece and offset, so the saved point matches
            // what ToSpot restores.
            return new(
                fixtureId, piece.PointAt(mount.Offset), snap.RotationDegrees,
                new FixtureMount.OnTruss(blocks.TrussIds[mount.Index], mount.Offset, mount.Standing), tiltDegrees);
        }

        if (mount.Kind == BlockMountKind.Deck && (uint)mount.Index < (uint)blocks.Decks.Length)
        {
            // Recorded at the deck's *drawn* top, which `ToSpotCore` above restores.
            var deck = blocks.Decks[mount.Index];
            return new(
                fixtureId, snap.Position with { Y = deck.DrawnHeight }, snap.RotationDegrees,
                new FixtureMount.OnDeck(blocks.DeckIds[mount.Index]), tiltDegrees);
        }

        // Rig kinds are saved as free mounts, which keep their height. Reloading them goes through
        // the free-mount branch, not the rig branch.
        if (mount.Kind == BlockMountKind.RigStand || mount.Kind == BlockMountKind.RigHang)
        {
            return new(
                fixtureId, snap.Position, snap.RotationDegrees,
                mount.Kind == BlockMountKind.RigStand ? FixtureMount.FreeStanding : FixtureMount.Free,
                tiltDegrees);
        }

        // Every other result, including out-of-range block indices, is saved as a floor mount at
        // height zero.
        return new(
            fixtureId, snap.Position with { Y = 0f }, snap.RotationDegrees, FixtureMount.Floor, tiltDegrees);
    }
}
