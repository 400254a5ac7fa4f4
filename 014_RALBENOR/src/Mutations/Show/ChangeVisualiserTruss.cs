using System.Collections.Immutable;

using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Changes one truss piece, carrying the fixtures riding it with it. The carry rides in the same mutation so a save
/// or network send can't see the piece move while its fixtures stay put.
/// </summary>
public sealed record ChangeVisualiserTruss(
    TrussPiece Truss,
    ImmutableArray<FixturePlacement> Carried) : ISetupNetEffect
{
	public string Description => "Move, turn or resize a truss piece";

	/// <summary>
	/// True when the piece differs between <paramref name="saved" /> and <paramref name="now" />, or when any of
	/// the carried fixtures' placements differ.
	/// </summary>
	public bool StillChanges(ShowState saved, ShowState now) =>
		VisualiserBlockChanges.PieceMoved(saved, now, Truss.Id) || VisualiserBlockChanges.PlacementsChanged(saved, now, Carried);

	/// <summary>Leaves the state unchanged when the piece is no longer in the layout.</summary>
	public ShowState Apply(ShowState state)
	{
		// A negative index means the piece has been removed since this edit was recorded;
		// re-adding it here would bring back a deleted piece.
		if (state.VisualiserLayout.IndexOfTruss(Truss.Id) < 0)
		{
			return state;
		}

		// The piece is written before its carried placements, and both go into one layout, so the
		// state never holds one without the other.
		return state.WithVisualiserLayout(state.VisualiserLayout
			.WithTrussPiece(Truss)
			.WithPlacements(Carried));
	}
}
