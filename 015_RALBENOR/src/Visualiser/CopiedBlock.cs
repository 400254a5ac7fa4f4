using System;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Visualiser;

// A block taken off the stage to be placed again: a truss piece, a deck or a floor.
public abstract record CopiedBlock(BlockKind Kind, Guid Id)
{
    /// <summary>
    /// The id is taken from the wrapped piece or block, so a copy with a new id reports that id.
    /// </summary>
    public sealed record Truss(TrussPiece Piece) : CopiedBlock(BlockKind.Truss, Piece.Id);

    public sealed record Deck(StageDeck Block) : CopiedBlock(BlockKind.Deck, Block.Id);

    public sealed record Floor(StageFloor Block) : CopiedBlock(BlockKind.Floor, Block.Id);
}
