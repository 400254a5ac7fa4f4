using System.Collections.Immutable;

using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Removes one stage block (a truss piece, stage deck or floor) from the visualiser layout by its id. The given
/// fixture placements (<see cref="Dropped" />) are applied in the same step, so the block and its fixtures change
/// together.
/// </summary>
public sealed record RemoveVisualiserBlock(
    Guid BlockId,
    ImmutableArray<FixturePlacement> Dropped) : ISetupNetEffect
{
	/// <summary>
	/// Removal goes through all three kinds by the one id, so this record needs no knowledge of
	/// which kind the block was; the two kinds that don't hold that id are left as they are.
	/// </summary>
	public string Description => "Delete a truss piece, stage deck or floor";

	/// <summary>
	/// True when the block differs between <paramref name="saved" /> and <paramref name="now" />, or when any of
	/// the dropped fixtures' placements differ.
	/// </summary>
	public bool StillChanges(ShowState saved, ShowState now) => VisualiserBlockChanges.PieceMoved(saved, now, BlockId) ||
		VisualiserBlockChanges.PlacementsChanged(saved, now, Dropped);

	/// <summary>
	/// Placements are written after the block is gone, so the dropped fixtures end up with exactly
	/// the given placements whatever the block removal did.
	/// </summary>
	public ShowState Apply(ShowState state) => state.WithVisualiserLayout(state.VisualiserLayout
		.WithoutTrussPiece(BlockId)
		.WithoutDeck(BlockId)
		.WithoutFloor(BlockId)
		.WithPlacements(Dropped));
}
