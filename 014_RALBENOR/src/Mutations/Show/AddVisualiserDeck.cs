/*
 * Record mutation that adds a stage deck to the show's visualiser layout. Whether it still changes
 * the show is decided by VisualiserBlockChanges.PieceMoved on the deck's Id.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Adds a deck to the visualiser.
/// </summary>
public sealed record AddVisualiserDeck (StageDeck Deck)
    : ISetupNetEffect
{
    public string Description => "Add a stage deck";

    public bool StillChanges (ShowState saved, ShowState now)
        => VisualiserBlockChanges.PieceMoved(saved, now, this.Deck.Id);

    /// <summary>
    /// Passes the deck to WithDeck on the current layout, then sets that layout back onto the
    /// state.
    /// </summary>
    public ShowState Apply (ShowState state)
        => state.WithVisualiserLayout(state.VisualiserLayout.WithDeck(this.Deck));
}
