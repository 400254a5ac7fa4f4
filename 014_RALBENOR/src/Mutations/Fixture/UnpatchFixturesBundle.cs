/*
 * Gathers the fixtures to unpatch, the channel ids and DMX addresses they occupy, and the groups
 * they would leave empty, then turns this snapshot into mutations. For builds the snapshot from
 * the current store state. ShowMutations yields one cascading delete, and FixtureMutations removes
 * the fixtures and then each emptied group. Inverse rebuilds a restore bundle from the state
 * captured before dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Mutations.Fixture;

public sealed record UnpatchFixturesBundle(
    IReadOnlyList<FixtureRecord> Fixtures,
    IReadOnlyCollection<Guid> ChannelIds,
    IReadOnlyCollection<int> DmxAddresses,
    IReadOnlyCollection<Guid>? EmptiedGroupIds = null)
    : IMutationBundle
{
    public static UnpatchFixturesBundle For(FixtureStoreState state, IEnumerable<Guid> fixtureIds)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(fixtureIds);

        List<FixtureRecord> records = [];
        HashSet<Guid> channelIds = [];
        HashSet<int> addresses = [];

        // Distinct keeps duplicate ids from adding a record twice, and ids absent from the store
        // are skipped without error.
        foreach (Guid id in fixtureIds.Distinct())
            if (state.Fixtures.TryGetValue(id, out FixtureRecord? record))
            {
                records.Add(record);
                foreach (ChannelRecord channel in record.Channels)
                {
                    channelIds.Add(channel.Id);
                    // Each channel's absolute address is the fixture start plus the channel
                    // offset, so a start of 10 and an offset of 3 give 13.
                    addresses.Add(record.AbsoluteStartAddress + channel.Offset);
                }
            }

        HashSet<Guid> removeIds = records.Select(f => f.Id).ToHashSet();
        // A group counts as emptied when it does not auto-delete, holds at least one fixture being
        // removed, and every member is either being removed or already missing from the store.
        List<Guid> emptied = state.Groups.Values
            .Where(g => !g.AutoDeleteWhenEmpty
                        && g.FixtureIds.Any(removeIds.Contains)
                        && g.FixtureIds.All(id => removeIds.Contains(id) || !state.Fixtures.ContainsKey(id)))
            .Select(g => g.Id).ToList();

        return new UnpatchFixturesBundle(records, channelIds, addresses, emptied);
    }

    /// <summary>
    /// Recomputed on every access, in the same order as Fixtures.
    /// </summary>
    public IReadOnlyList<Guid> FixtureIds =>
        Fixtures.Select(f => f.Id).ToList();

    public string Description => $"Unpatch {Fixtures.Count} fixture(s)";

    public BundleDispatchOrder DispatchOrder => BundleDispatchOrder.FixtureFirst;

    public IEnumerable<IShowMutation> ShowMutations
    {
        get
        {
            yield return new DeleteFixturesCascade(FixtureIds, ChannelIds, DmxAddresses)
            {
                DeletedFixtures = Fixtures
            };
        }
    }

    public IEnumerable<IDevicePatchMutation> PatchMutations
        => [];

    public IEnumerable<IFixtureMutation> FixtureMutations
    {
        get
        {
            // A null EmptiedGroupIds is treated as no groups.
            IReadOnlyCollection<Guid> emptied = EmptiedGroupIds ?? [];
            yield return new RemoveFixturesMutation(FixtureIds);
            foreach (Guid groupId in emptied)
                yield return new RemoveGroupMutation(groupId);
        }
    }

    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        FixtureStoreState fixtureBefore = stateBefore.FixtureStoreStateBefore;
        HashSet<Guid> removedIds = FixtureIds.ToHashSet();

        // Records come from the before-state, and ids missing there are dropped.
        List<FixtureRecord> fixtures = FixtureIds
            .Where(fixtureBefore.Fixtures.ContainsKey)
            .Select(id => fixtureBefore.Fixtures[id])
            .ToList();

        // Every group that held a removed fixture is captured, not only the emptied ones.
        List<FixtureGroupRecord> groups = fixtureBefore.Groups.Values
            .Where(g => g.FixtureIds.Any(removedIds.Contains))
            .ToList();

        return new RestoreUnpatchedFixturesBundle(
            stateBefore.ShowTreesBefore, fixtures, groups, ChannelIds, DmxAddresses);
    }

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
    }
}
