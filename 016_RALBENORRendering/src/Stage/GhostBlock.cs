using System.Numerics;
using RALBENOR.Rendering.Stage.Visualiser;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// One pending piece to paint as a preview before it is placed: which kind of piece it is and the
/// pose it would be placed at.
/// </summary>
public readonly record struct GhostBlock(StageHitKind Kind, TrussBlock Truss = default,
    DeckBlock Deck = default, FloorBlock Floor = default)
{
    /// <summary>A truss being placed.</summary>
    public static GhostBlock Of(TrussBlock truss) => new(StageHitKind.Truss, truss);

    /// <summary>A deck being placed at <paramref name="deck"/>&#39;s own pose.</summary>
    public static GhostBlock Of(DeckBlock deck) => new(StageHitKind.Deck, Deck: deck);

    /// <summary>A floor slab being placed at <paramref name="floor"/>&#39;s own pose.</summary>
    public static GhostBlock Of(FloorBlock floor) => new(StageHitKind.Floor, Floor: floor);
}
