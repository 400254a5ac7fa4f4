/*
 * Puts group records back, first removing any ids listed in Remove; this serves as the undo of a
 * group delete and as its own redo. Because removals are emitted before additions, an id in both
 * lists is removed and then re-added from its record. The inverse captures the earlier records of
 * every touched id and removes added ids that did not exist before.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
namespace RALBENOR.Mutations.Fixture;

public sealed record RestoreGroupsBundle(
    IReadOnlyList<FixtureGroupRecord> Groups,
    IReadOnlyList<Guid>? Remove = null) : IMutationBundle
{
    /// <summary>
    /// An empty Groups list only removes groups, hence the "Delete group" label.
    /// </summary>
    public string Description => Groups.Count == 0 ? "Delete group"
        : Groups.Count == 1 ? "Restore group"
        : $"Restore {Groups.Count} groups";
    public IEnumerable<IShowMutation> ShowMutations => Array.Empty<IShowMutation>();
    public IEnumerable<IDevicePatchMutation> PatchMutations => Array.Empty<IDevicePatchMutation>();
    public IEnumerable<IFixtureMutation> FixtureMutations
    {
        get
        {
            foreach (var id in Remove ?? [])
                yield return new RemoveGroupMutation(id);
            foreach (var record in Groups)
                yield return new AddGroupMutation(record, true);
        }
    }

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState) { }

    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        var before = stateBefore.FixtureStoreStateBefore;
        var touched = Groups.Select(g => g.Id).Concat(Remove ?? Array.Empty<Guid>()).ToHashSet();
        return new RestoreGroupsBundle(
            before.OrderedGroups.Where(g => touched.Contains(g.Id)).ToList(),
            Groups.Select(g => g.Id).Where(id => !before.Groups.ContainsKey(id)).ToList()
        );
    }
}
