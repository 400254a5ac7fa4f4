using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Visualiser;

/// <summary>
/// View of whichever <c>Stage</c>-tab model backs a selected rail
/// piece. Each of the three model references is meant to be populated
/// only for the case matching <see cref="Kind"/> and null otherwise.
/// </summary>
public sealed record RailPiece(
    BlockKind Kind,
    TrussPiece? Truss = null,
    StageDeck? Deck = null,
    StageFloor? Floor = null);
