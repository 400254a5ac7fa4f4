/*
 * Wraps the creation of one fixture group as a bundle whose only mutation is an AddGroupMutation
 * in its default append-if-absent mode, with no show or patch mutations and an empty Validate.
 */
using System.Collections.Generic;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Mutations;

namespace RALBENOR.Mutations.Fixture;

public sealed record MakeGroupBundle(
    FixtureGroupRecord Group) : IMutationBundle
{
    public string Description => $"Make group {Group.Name}";

    public IEnumerable<IShowMutation> ShowMutations => [];
    public IEnumerable<IDevicePatchMutation> PatchMutations => [];

    public IEnumerable<IFixtureMutation> FixtureMutations =>
    [
        new AddGroupMutation(Group)
    ];

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
    }
}
