using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Visualiser;

/// <summary>
/// Identifies a selected piece in the Stage tab.
/// <c>Kind</c> is the <see cref="BlockKind"/> of the piece and
/// <c>Id</c> is the stable identifier of that specific piece.
/// </summary>
public sealed record BlockSelection(BlockKind Kind, Guid Id);
