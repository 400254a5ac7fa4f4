/*
 * Adds visualiser placements only for listed fixtures that the layout does not place yet.
 * StillChanges reports whether any listed fixture's placement differs between the saved and
 * current state. Apply drops the already-placed fixtures and writes the rest.
 */
using System.Collections.Immutable;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// The layout edit of new-fixture placement (see <see cref="ISetupNetEffect"/>): places the patched
/// fixtures nothing has placed yet.
public sealed record PlaceNewVisualiserFixtures(ImmutableArray<FixturePlacement> Place)
	: ISetupNetEffect
{
	public bool StillChanges(ShowState saved, ShowState now)
	{
		// Enumerating a default ImmutableArray throws, so an uninitialised list counts as no
		// change.
		if (Place.IsDefault) return false;
		foreach (var placement in Place)
			if (saved.VisualiserLayout.PlacementOf(placement.FixtureId)
						!= now.VisualiserLayout.PlacementOf(placement.FixtureId)) return true;
		return false;
	}

	public string Description => "Place patched fixtures in the visualiser";

	public ShowState Apply(ShowState state)
	{
		var missing = Place.IsDefault
				? ImmutableArray<FixturePlacement>.Empty
				: Place.RemoveAll(p => state.VisualiserLayout.PlacementOf(p.FixtureId) is not null);
		// When every listed fixture is already placed, the same state instance is returned.
		return missing.IsEmpty
			   ? state
			   : state.WithVisualiserLayout(
					   state.VisualiserLayout.WithPlacements(missing));
	}
}
