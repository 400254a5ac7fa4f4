/*
 * Groups the deletion of several groups into one undoable step: each id becomes a
 * RemoveGroupMutation, with no show or patch changes. Undo rebuilds the removed records from the
 * state before the change.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
namespace RALBENOR.Mutations.Fixture;

public sealed record RemoveGroupsBundle(IReadOnlyList<Guid> GroupIds) : IMutationBundle
{
    public string Description => GroupIds.Count == 1 ? "Delete group" : $"Delete {GroupIds.Count} groups";
    public IEnumerable<IShowMutation> ShowMutations => Array.Empty<IShowMutation>();
    public IEnumerable<IDevicePatchMutation> PatchMutations => Array.Empty<IDevicePatchMutation>();
    public IEnumerable<IFixtureMutation> FixtureMutations => GroupIds.Select(id => (IFixtureMutation)new RemoveGroupMutation(id));

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState) { }

    /// <summary>
    /// Records are taken from OrderedGroups, so the restore keeps their earlier order, and ids that
    /// did not exist before are dropped.
    /// </summary>
    public IMutationBundle Inverse(BundleStateContext stateBefore) =>
        new RestoreGroupsBundle(stateBefore.FixtureStoreStateBefore.OrderedGroups.Where(g => GroupIds.Contains(g.Id)).ToList());
}
