using System.Collections.Generic;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Mutations.DevicePatch;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Mutations;

/// <summary>
/// Whole-state restore — the designer's undo/redo snapshot bundle (<c>record</c>
/// is the equality, so the host's saved-match probe is the dirty indicator). <c>Nothing</c>
/// semantics are per-side: pass only the sides changed. <see cref="DispatchOrder" /> is
/// <see cref="BundleDispatchOrder.FixtureFirst" /> — the bakers read the staged fixture store
/// via <c>deviceFixtureState</c>, so a same-batch cell edit's local patch must be staged
/// before <see cref="RestoreFixtureStoreStateMutation" /> is applied; a later baker
/// overwrites that edit's entry with the snapshot-matching bake.
/// </summary>
public sealed record RestoreStatesBundle(
    ShowStateTrees? ShowStateSnapshot,
    DevicePatchState? DevicePatchStateSnapshot,
    FixtureStoreState? FixtureStoreStateSnapshot
) : IMutationBundle
{
    /// <summary>The no-op bundle: does nothing. Also the base canvas-undo's read-only floor.</summary>
    public static RestoreStatesBundle Nothing { get; } = new(null, null, null);

    /// <inheritdoc />
    public bool IsNothing => ShowStateSnapshot is null && DevicePatchStateSnapshot is null && FixtureStoreStateSnapshot is null;

    /// <inheritdoc />
    public string Description => "Restore state snapshot";

    /// <inheritdoc />
    public BundleDispatchOrder DispatchOrder => BundleDispatchOrder.FixtureFirst;

    /// <inheritdoc />
    public IEnumerable<IShowMutation> ShowMutations
    {
        // Each side yields at most one restore; a null snapshot yields nothing, so a side left out
        // of the bundle keeps whatever state it already has.
        get
        {
            // A null show snapshot means "leave the show alone", not "restore an empty show";
            // passing a side as null is how a caller restores only the sides it changed.
            if (ShowStateSnapshot is not null)
                yield return new RestoreShowStateMutation(ShowStateSnapshot);
        }
    }

    /// <inheritdoc />
    public IEnumerable<IDevicePatchMutation> PatchMutations
    {
        get
        {
            // Null skips the patch side entirely; the snapshot is wrapped as it stands, with no
            // copy taken here.
            if (DevicePatchStateSnapshot is not null)
                yield return new RestoreDevicePatchStateMutation(DevicePatchStateSnapshot);
        }
    }

    /// <inheritdoc />
    public IEnumerable<IFixtureMutation> FixtureMutations
    {
        get
        {
            // Null skips the fixture side. When present, dispatch applies this ahead of the other
            // sides because of the fixture-first order.
            if (FixtureStoreStateSnapshot is not null)
                yield return new RestoreFixtureStoreStateMutation(FixtureStoreStateSnapshot);
        }
    }

    /// <inheritdoc />
    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
        // A snapshot's own per-side invariants aren't re-validated here — the restore
        // mutation is authored to restore that whole-state value, and the post-apply
        // state is what the caller receives. No cross-side rule is checked.
    }
}
