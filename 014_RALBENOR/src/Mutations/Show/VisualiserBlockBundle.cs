/*
 * Groups show mutations that edit visualiser pieces into a single bundle, with no patch or fixture
 * mutations and no validation. Inverse reads the working visualiser layout from before the bundle.
 * It collects each fixture the changes placed, carried, dropped or unplaced, keeping first-seen
 * order. It then restores the whole earlier stage together with those fixtures' earlier
 * placements. Fixtures that had no placement beforehand are unplaced by a second mutation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>Several of the show's mutations that add, move or remove visualiser pieces, as one undo step. Its inverse lays the stage back as it stood before, together with the placement of every fixture the changes touched.</summary>
public sealed record VisualiserBlockBundle(ImmutableArray<IShowMutation> Changes) : IMutationBundle {
  /// <summary>
  /// A null change throws before the one-element array is created.
  /// </summary>
  public VisualiserBlockBundle(IShowMutation change) : this(ImmutableArray.Create(change ?? throw new ArgumentNullException(nameof(change)))) {
  }

  public string? Name { get; init; }
  /// <summary>
  /// An explicit Name wins, then the only change's own description, then the generic text.
  /// </summary>
  public string Description => Name ?? (Changes.Length == 1 ? Changes[0].Description : "Change several pieces of the visualiser's stage");

  public IEnumerable<IShowMutation>   ShowMutations  => Changes;
  public IEnumerable<IDevicePatchMutation> PatchMutations => [];
  public IEnumerable<IFixtureMutation>    FixtureMutations => [];

  public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState) { }

  public IMutationBundle Inverse(BundleStateContext stateBefore) {
    VisualiserLayout before = stateBefore.ShowTreesBefore.Working.VisualiserLayout;

    List<Guid> order = [];
    HashSet<Guid> seen = [];
    // The set drops repeats while the list keeps first-seen order; for example, changes touching
    // A, B and then B, C give A, B, C.
    void Place(Guid fixture) { if (seen.Add(fixture)) { order.Add(fixture); } }

    foreach (IShowMutation change in Changes) {
      // Each known mutation type supplies the placements it carries; any other type adds no
      // fixtures.
      ImmutableArray<FixturePlacement> touched = change switch {
        RemoveVisualiserBlock removed   => removed.Dropped,
        ChangeVisualiserTruss carry      => carry.Carried,
        ChangeVisualiserDeck carry       => carry.Carried,
        RestoreVisualiserBlocks restored => restored.Placements,
        PlaceVisualiserFixtures placed   => placed.Place,
        _                                => ImmutableArray<FixturePlacement>.Empty
      };
      foreach (FixturePlacement placement in touched.IsDefault ? ImmutableArray<FixturePlacement>.Empty : touched) {
        Place(placement.FixtureId);
      }
      // Fixtures this mutation unplaced also need their earlier placement put back.
      if (change is PlaceVisualiserFixtures cleared && !cleared.Unplace.IsDefault) {
        foreach (Guid fixture in cleared.Unplace) { Place(fixture); }
      }
    }

    ImmutableArray<FixturePlacement>.Builder placements = ImmutableArray.CreateBuilder<FixturePlacement>(order.Count);
    ImmutableArray<Guid>.Builder unplace = ImmutableArray.CreateBuilder<Guid>();
    foreach (Guid fixture in order) {
      // A fixture placed before gets that placement back, while one with no earlier placement goes
      // to the unplace list.
      FixturePlacement? placement = before.PlacementOf(fixture);
      if (placement is not null) { placements.Add(placement); } else { unplace.Add(fixture); }
    }

    // Truss, decks, floors and rig truss position are restored in full from the earlier layout,
    // not just the touched pieces.
    IShowMutation put = new RestoreVisualiserBlocks(before.Truss, before.Decks, before.Floors, placements.ToImmutable(), before.RigTrussAt);
    // The unplace mutation is added only when some fixture lacked a placement before, and it comes
    // after the restore.
    return unplace.Count == 0
      ? new VisualiserBlockBundle(put)
      : new VisualiserBlockBundle(ImmutableCollectionsMarshal.AsImmutableArray<IShowMutation>([put, new PlaceVisualiserFixtures(ImmutableArray<FixturePlacement>.Empty, unplace.ToImmutable())]));
  }
}
