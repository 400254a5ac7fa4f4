/*
 * Removes a snapshot of fixtures from the fixture store and drops any snapshot group whose members
 * are all gone. With a configuration store, it also deletes the fixtures' channel and address data
 * from the show state and clears the programmer at those addresses. ExecuteAsync records the show
 * state from before the removal, along with the removed fixture, channel and address ids.
 * UndoAsync passes these to WithRestoredFixtureData, then re-adds the snapshot fixtures and
 * groups. Configuration is restored only if execute ran with a configuration store that had a
 * current state.
 */
using RALBENOR.Commands.Core;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using System.Collections.Immutable;

namespace RALBENOR.Commands.Fixtures;

/// <summary>
/// Removes one or more fixtures from the fixture store as a single undoable unit. Captures
/// the show state before the removal so the inverse operation can restore the removed
/// channels and fixture data precisely.
/// </summary>
public sealed class RemoveFixturesUndoCommand : IUndoableCommand
{
    private readonly IFixtureStore store;
    private readonly IConfigurationStore? configStore;
    private readonly IProgrammerState? programmerState;
    private readonly IReadOnlyList<FixtureRecord> fixtureSnapshot;
    private readonly IReadOnlyList<FixtureGroupRecord> groupSnapshot;
    /// <summary>
    /// Overwritten on every execute from the configuration store's Current, and stays null when
    /// there is no configuration store.
    /// </summary>
    private ShowState? stateBeforeRemoval;
    private IReadOnlyList<Guid>? removedFixtureIds;
    private HashSet<Guid>? removedChannelIds;
    private HashSet<int>? removedAddresses;

    public RemoveFixturesUndoCommand(
        IFixtureStore store,
        IReadOnlyList<FixtureRecord> fixtureSnapshot,
        IReadOnlyList<FixtureGroupRecord> groupSnapshot,
        IConfigurationStore? configStore = null,
        IProgrammerState? programmerState = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.fixtureSnapshot = fixtureSnapshot;
        this.groupSnapshot = groupSnapshot;
        this.configStore = configStore;
        this.programmerState = programmerState;
    }

    public string Description => $"Remove {this.fixtureSnapshot.Count} fixture(s)";

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        this.stateBeforeRemoval = configStore?.Current;

        var fixtureIds = this.fixtureSnapshot.Select(f => f.Id).ToList();
        store.RemoveBatch(fixtureIds);

        var fixtureIdSet = new HashSet<Guid>(fixtureIds);
        foreach (var set in this.groupSnapshot)
        {
            // A group counts as emptied when each member is either in this batch or no longer
            // found in the store; a group with no members also passes, because All is true for an
            // empty sequence.
            var allMembersRemoved = set.FixtureIds.All(id => fixtureIdSet.Contains(id) || store.GetFixture(id) == null);
            if (allMembersRemoved)
            {
                // removeFixtures: false drops only the group record, since its member fixtures
                // were already removed by RemoveBatch above.
                store.RemoveGroup(set.Id, removeFixtures: false);
            }
        }

        if (configStore != null)
        {
            var removedChannelIds = new HashSet<Guid>();
            // Sets drop duplicates, so two channels resolving to the same address give a single
            // entry.
            var removedAddresses = new HashSet<int>();
            foreach (var fixture in this.fixtureSnapshot)
            {
                foreach (var ch in fixture.Channels)
                {
                    removedChannelIds.Add(ch.Id);
                    removedAddresses.Add(fixture.AbsoluteStartAddress + ch.Offset);
                }
            }

            this.removedFixtureIds = fixtureIds;
            this.removedChannelIds = removedChannelIds;
            this.removedAddresses = removedAddresses;

            configStore.Update(s => s.WithDeletedFixtures(fixtureIds, removedChannelIds, removedAddresses));
            // Addresses are shifted down by one for the programmer, e.g. absolute address 13 is
            // cleared as 12.
            programmerState?.ClearAddresses(removedAddresses.Select(address => address - 1));
        }

        return Task.CompletedTask;
    }

    public Task UndoAsync(CancellationToken ct = default)
    {
        if (configStore != null && this.stateBeforeRemoval != null && this.removedFixtureIds != null)
        {
            var previousState = this.stateBeforeRemoval;
            var fixtureIds = this.removedFixtureIds;
            // The casts give both HashSet fields and the empty-array fallbacks one interface type;
            // execute sets these fields together with removedFixtureIds.
            IReadOnlyCollection<Guid> channelIds = (IReadOnlyCollection<Guid>?)this.removedChannelIds ?? Array.Empty<Guid>();
            IReadOnlyCollection<int> addresses = (IReadOnlyCollection<int>?)this.removedAddresses ?? Array.Empty<int>();
            configStore.Update(s => s.WithRestoredFixtureData(previousState, fixtureIds, channelIds, addresses));
        }

        // The whole group snapshot is passed back, not only the groups that execute removed.
        store.AddBatch(this.fixtureSnapshot, this.groupSnapshot, FixtureAddReason.Restore);
        return Task.CompletedTask;
    }
}
