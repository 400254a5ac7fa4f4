using System;
using System.Collections.Immutable;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// The layout edit of a visualiser drag or library delete (see <see cref="ISetupNetEffect"/>):
/// writes the given placements and removes the given fixtures' placements in one step.
public sealed record PlaceVisualiserFixtures(
	ImmutableArray<FixturePlacement> Place, ImmutableArray<Guid> Unplace) : ISetupNetEffect
{
	/// <summary>
	/// The edit still counts while any fixture it names is placed differently in the saved state
	/// than now.
	/// </summary>
	public bool StillChanges(ShowState saved, ShowState now)
	{
		foreach (var placement in Place)
			if (Differs(placement.FixtureId, saved, now)) return true;
		foreach (var fixture in Unplace)
			if (Differs(fixture, saved, now)) return true;
		return false;

		// The state check: a placement written if and only if what would be written isn't
		// already there (a set covers an add and a move; a remove when there is none is no edit).
		static bool Differs(Guid fixture, ShowState saved, ShowState now)
				=> saved.VisualiserLayout.PlacementOf(fixture)
						!= now.VisualiserLayout.PlacementOf(fixture);
	}

	public string Description => "Move fixtures in the visualiser";

	/// <summary>
	/// Placements are written before removals, so a fixture in both Place and Unplace ends up
	/// unplaced.
	/// </summary>
	public ShowState Apply(ShowState state)
			=> state.WithVisualiserLayout(state.VisualiserLayout
					.WithPlacements(Place)
					.WithoutPlacements(Unplace));
}
