using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Bundle holding one PlaceVisualiserFixtures edit and no patch or fixture edits.
/// </summary>
public sealed record PlaceVisualiserFixturesBundle(
	ImmutableArray<FixturePlacement> Place, ImmutableArray<Guid> Unplace) : IMutationBundle
{
	public string Description => "Move fixtures in the visualiser";

	public IEnumerable<IShowMutation> ShowMutations
	{
		get
		{
			yield return new PlaceVisualiserFixtures(Place, Unplace);
		}
	}

	public IEnumerable<IDevicePatchMutation> PatchMutations => [];

	public IEnumerable<IFixtureMutation> FixtureMutations => [];

	public void Validate(
		ShowState newShowState,
		RALBENOR.Data.Models.State.DevicePatch.DevicePatchState newPatchState,
		RALBENOR.Data.Models.State.FixtureStoreState newFixtureState)
	{
		// Everything found placed is recorded with its value of this moment, but nothing is checked: the
		// moment the drag began can predate the scene load that placed them, and the move is to be undoable
		// the same.
	}

	/// <summary>
	/// Builds the undo from the layout before the edit: each fixture named here gets its earlier
	/// placement back, or is unplaced if it had none. Distinct keeps a fixture named twice from
	/// being recorded twice.
	/// </summary>
	public IMutationBundle Inverse(BundleStateContext stateBefore)
	{
		var layout = stateBefore.ShowTreesBefore.Working.VisualiserLayout;
		var place = ImmutableArray.CreateBuilder<FixturePlacement>();
		var unplace = ImmutableArray.CreateBuilder<Guid>();
		foreach (var fixture in Place.Select(p => p.FixtureId).Concat(Unplace).Distinct())
			if (layout.PlacementOf(fixture) is { } previous) place.Add(previous);
			else unplace.Add(fixture);
		return new PlaceVisualiserFixturesBundle(place.ToImmutable(), unplace.ToImmutable());
	}
}
