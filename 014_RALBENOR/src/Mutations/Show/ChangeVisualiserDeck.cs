using System.Collections.Immutable;

using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Changes one stage deck, carrying the fixtures riding it with it — the deck analogue
/// of <see cref="ChangeVisualiserTruss"/>, with the same atomic carry.
/// </summary>
public sealed record ChangeVisualiserDeck(
    StageDeck Deck,
    ImmutableArray<FixturePlacement> Carried) : ISetupNetEffect
{
	public string Description => "Move, turn or resize a stage deck";

	/// <summary>
	/// True when the deck differs between <paramref name="saved" /> and <paramref name="now" />, or when any of
	/// the carried fixtures' placements differ — the deck analogue of <see cref="ChangeVisualiserTruss.StillChanges"/>.
	/// </summary>
	public bool StillChanges(ShowState saved, ShowState now) =>
		VisualiserBlockChanges.PieceMoved(saved, now, Deck.Id) || VisualiserBlockChanges.PlacementsChanged(saved, now, Carried);

	/// <summary>Leaves the state unchanged when the deck is no longer in the layout.</summary>
	public ShowState Apply(ShowState state)
	{
		// A negative index means the deck was removed after this edit was made; applying anyway
		// would bring it back.
		if (state.VisualiserLayout.IndexOfDeck(Deck.Id) < 0)
		{
			return state;
		}

		// Deck and carried placements land in one new layout, keeping the carry atomic.
		return state.WithVisualiserLayout(state.VisualiserLayout
			.WithDeck(Deck)
			.WithPlacements(Carried));
	}
}
