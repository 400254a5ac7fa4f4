/*
 * Wraps one fixture-store mutation that adds fixtures to one group or removes them from it,
 * passing the optional Order on unchanged. There are no show or patch mutations, and Validate
 * accepts any state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Mutations;

namespace RALBENOR.Mutations.Fixture;

public sealed record GroupFixturesBundle(
    Guid GroupId,
    IReadOnlyList<Guid> FixtureIds,
    bool Remove,
    IReadOnlyList<Guid>? Order = null) : IMutationBundle
{
    public string Description => Remove
        ? "Remove fixtures from group"
        : "Add fixtures to group";

    public IEnumerable<IShowMutation> ShowMutations => [];
    public IEnumerable<IDevicePatchMutation> PatchMutations => [];

    public IEnumerable<IFixtureMutation> FixtureMutations =>
    [
        new UpdateGroupFixturesMutation(GroupId, FixtureIds, Remove, Order)
    ];

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
    }

    /// <summary>
    /// Undo restores a snapshot of this group from before the change; if the group did not exist
    /// then, the list passed is empty.
    /// </summary>
    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        return new RestoreGroupsBundle(
            stateBefore.FixtureStoreStateBefore.OrderedGroups.Where(g => g.Id == GroupId).ToList());
    }
}
