using System;
using System.Collections.Immutable;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>Checks the visualiser mutations share to tell whether they would still change the show.</summary>
internal static class VisualiserBlockChanges {
  /// <summary>Whether any fixture among <paramref name="placements"/> is placed differently in <paramref name="now"/> than in <paramref name="saved"/>.</summary>
  public static bool PlacementsChanged(ShowState saved, ShowState now, ImmutableArray<FixturePlacement> placements) {
    // A default array names no fixtures, so nothing can have changed.
    if (placements.IsDefault) { return false; }
    foreach (FixturePlacement placement in placements) {
      if (saved.VisualiserLayout.PlacementOf(placement.FixtureId) != now.VisualiserLayout.PlacementOf(placement.FixtureId)) { return true; }
    }
    return false;
  }

  /// <summary>
  /// Reports a change if the id matches a truss piece, deck or floor that was added, removed or
  /// altered between the two states; only the piece itself is compared, not its position in the
  /// list.
  /// </summary>
  public static bool PieceMoved(ShowState saved, ShowState now, Guid piece) {
    VisualiserLayout before = saved.VisualiserLayout, after = now.VisualiserLayout;
    return before.TrussPieceOf(piece) != after.TrussPieceOf(piece) ||
           before.DeckOf(piece) != after.DeckOf(piece) ||
           before.FloorOf(piece) != after.FloorOf(piece);
  }
}
