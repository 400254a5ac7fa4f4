using System.Collections.Immutable;
using System.Text.Json.Serialization;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>The models of the rig's two kinds: either one model for both rig kinds or an explicit model per kind.
/// <see cref="Hung"/> is the model of a rig that hangs from the roof and <see cref="Standing"/> the model of one
/// that rises from the floor.</summary>
public sealed record RigModels(FixtureModel Hung, FixtureModel Standing)
{
    /// <summary>One agreed model for both rig kinds.</summary>
    public static RigModels Of(FixtureModel model) => new(model, model);

    /// <summary>The model for a rig <paramref name="standing"/> or hung.</summary>
    public FixtureModel For(bool standing) => standing ? Standing : Hung;
}

/// <summary>The truss rig in the toolbox's selection (spec §Data model — §The process).</summary>
public sealed record RigTruss
{
    /// <summary>Builds a rig, reading its id sets off <paramref name="pieces"/> and
    /// <paramref name="placements"/>.</summary>
    private RigTruss(
        VisualiserLayout saved, VisualiserLayout shown, int slot,
        ImmutableArray<TrussPiece> pieces, ImmutableArray<FixturePlacement> placements)
    {
        Saved = saved;
        Shown = shown;
        Slot = slot;
        Pieces = pieces;
        Placements = placements;
        // The id sets are read once here, so IsRigPiece is a set lookup and never rescans Pieces.
        trussIds = Pieces.Select(p => p.Id).ToHashSet();
        placementIds = Placements.Select(p => p.FixtureId).ToHashSet();
    }

    /// <summary>The empty selection as <paramref name="saved"/> has it: saved and shown alike, the slot its key is
    /// saved under, and no pieces or placements.</summary>
    public static RigTruss None(VisualiserLayout saved) => new(
        saved ?? throw new ArgumentNullException(nameof(saved)),
        saved, saved.RigTrussSlot, ImmutableArray<TrussPiece>.Empty, ImmutableArray<FixturePlacement>.Empty);

    /// <summary>The rig as the layout had it when the edit opened.</summary>
    public VisualiserLayout Saved { get; }

    /// <summary>The rig with the reel's turns applied. Equal to <see cref="Saved"/> for the empty selection.</summary>
    public VisualiserLayout Shown { get; }

    /// <summary>The slot the rig is keyed by. <see cref="VisualiserLayout.RigTrussSlot"/> in the empty
    /// selection.</summary>
    public int Slot { get; }

    /// <summary>The truss pieces on the rig. Empty for the empty selection.</summary>
    public ImmutableArray<TrussPiece> Pieces { get; }

    /// <summary>The placements on the rig. Empty for the empty selection.</summary>
    public ImmutableArray<FixturePlacement> Placements { get; }

    /// <summary>Whether the rig has no pieces.</summary>
    public bool IsEmpty => Pieces.IsEmpty;

    /// <summary>Whether <paramref name="trussId"/> is on this rig now.</summary>
    public bool IsRigPiece(Guid trussId) => trussIds.Contains(trussId);

    private readonly HashSet<Guid> trussIds;
    private readonly HashSet<Guid> placementIds;

    /// <summary>Whether <paramref name="after"/> differs as far as the rig is concerned: some piece of the rig is
    /// elsewhere or is gone, a placement on one of its pieces differs from the shown one, or a placement of the rig
    /// has left the rig's mounts or hangs on a truss piece that is not the rig's.</summary>
    public bool Touches(VisualiserLayout after)
    {
        ArgumentNullException.ThrowIfNull(after);
        // An empty rig has no pieces or placements to compare, so no layout can touch it.
        if (IsEmpty)
        {
            return false;
        }

        // A piece that is missing from the new layout or differs from its copy counts as a change.
        foreach (var piece in Pieces)
        {
            if (after.TrussPieceOf(piece.Id) != piece)
            {
                return true;
            }
        }

        // Every placement in the new layout is checked, so one newly hung on a rig piece shows up
        // even though it was not on the rig before.
        foreach (var placement in after.Placements)
        {
            if (placement.Mount is FixtureMount.OnTruss onTruss && IsRigPiece(onTruss.TrussId)
                && Shown.PlacementOf(placement.FixtureId) != placement)
            {
                return true;
            }
        }

        // These checks go over the rig's own placements: a placement gone from the new layout is
        // not caught here, only one still present whose mount has changed.
        foreach (var placement in Placements)
        {
            var saved = after.PlacementOf(placement.FixtureId);
            // A mount that is neither OnRig nor OnTruss means the fixture has left the rig's
            // mounts.
            if (saved is not null && saved.Mount is not (FixtureMount.OnRig or FixtureMount.OnTruss))
            {
                return true;
            }

            saved = after.PlacementOf(placement.FixtureId);
            // Still hung on truss, but on a piece outside the rig.
            if (saved?.Mount is FixtureMount.OnTruss truss && !IsRigPiece(truss.TrussId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The reel token: the base the derived tokens are written over.</summary>
    private static readonly Guid reelToken = new("0eab0f4e-0e5f-0000-0000-000000000000");

    /// <summary>A token derived from <see cref="reelToken"/>, <paramref name="scale"/> and <paramref name="at"/>
    /// that is not in <paramref name="reserved"/>.</summary>
    private static Guid TokenFor(float scale, float at, HashSet<Guid> reserved)
    {
        Span<byte> bytes = stackalloc byte[16];
        reelToken.TryWriteBytes(bytes);
        // Bytes 8 to 11 mix both floats, with at's bits multiplied by 3 so swapping scale and at
        // gives different bytes.
        BitConverter.TryWriteBytes(bytes[8..], BitConverter.SingleToInt32Bits(scale) ^ (BitConverter.SingleToInt32Bits(at) * 3));
        // Only the last four bytes change from one try to the next, stepping by one from at's
        // bits, until a token outside reserved is found. With int wraparound this ends whenever
        // reserved is not full.
        for (var nudge = 0; ; nudge += 1)
        {
            BitConverter.TryWriteBytes(bytes[12..], BitConverter.SingleToInt32Bits(at) + nudge);
            var candidate = new Guid(bytes);
            if (!reserved.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>Whether every axis of <paramref name="position"/> is a finite number.</summary>
    private static bool IsFinitePosition(System.Numerics.Vector3 position) =>
        float.IsFinite(position.X) && float.IsFinite(position.Y) && float.IsFinite(position.Z);
}
