/*
 * Rebuilds the visualiser's stage from the pieces, rig truss position and fixture placements this
 * record holds. Apply writes all of them into the layout at once. StillChanges reports true as
 * soon as it finds any difference between the saved state and the current state. It checks the rig
 * truss position first, then each truss, deck and floor piece by id, then the listed fixtures'
 * placements.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>Lays the visualiser's stage back as it was: the truss, the decks, the floors, the rig truss position and the placement of each fixture named.</summary>
public sealed record RestoreVisualiserBlocks(
  ImmutableArray<TrussPiece> Truss, ImmutableArray<StageDeck> Decks, ImmutableArray<StageFloor> Floors,
  ImmutableArray<FixturePlacement> Placements, int? RigTrussAt = null) : ISetupNetEffect {
  public string Description => "Undo a change to the visualiser's stage";

  public bool StillChanges(ShowState saved, ShowState now) {
    VisualiserLayout was = saved.VisualiserLayout;
    VisualiserLayout current = now.VisualiserLayout;
    // This returns early only when the position now equals the stored one and the saved one
    // differs; for example, stored 3, saved 1, now 3 gives true.
    if (current.RigTrussAt == RigTrussAt && was.RigTrussAt != RigTrussAt) { return true; }

    // The ids come from both this record and the saved layout, so a piece present on only one side
    // is still checked.
    foreach (Guid truss in IdsOf(Truss, piece => piece.Id).Concat(IdsOf(was.Truss, piece => piece.Id))) {
      // Comparing indices catches a piece that was only reordered, even when its contents are
      // equal.
      if (was.IndexOfTruss(truss) != current.IndexOfTruss(truss) || was.TrussPieceOf(truss) != current.TrussPieceOf(truss)) { return true; }
    }
    foreach (Guid deck in IdsOf(Decks, piece => piece.Id).Concat(IdsOf(was.Decks, piece => piece.Id))) {
      if (was.IndexOfDeck(deck) != current.IndexOfDeck(deck) || was.DeckOf(deck) != current.DeckOf(deck)) { return true; }
    }
    foreach (Guid floor in IdsOf(Floors, piece => piece.Id).Concat(IdsOf(was.Floors, piece => piece.Id))) {
      if (was.IndexOfFloor(floor) != current.IndexOfFloor(floor) || was.FloorOf(floor) != current.FloorOf(floor)) { return true; }
    }
    // Only fixtures named in Placements are compared; changes to any other fixture do not count.
    return VisualiserBlockChanges.PlacementsChanged(saved, now, Placements);
  }

  public ShowState Apply(ShowState state) =>
    state.WithVisualiserLayout(state.VisualiserLayout.WithBlocks(Truss, Decks, Floors).WithRigTrussAt(RigTrussAt).WithPlacements(Placements));

  /// <summary>
  /// A default array gives an empty sequence instead of failing inside Select.
  /// </summary>
  internal static IEnumerable<Guid> IdsOf<T>(ImmutableArray<T> items, Func<T, Guid> id) => items.IsDefault ? [] : items.Select(id);
}
