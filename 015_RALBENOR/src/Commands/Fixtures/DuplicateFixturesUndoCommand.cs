using RALBENOR.Commands.Core;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using System.Collections.Immutable;

namespace RALBENOR.Commands.Fixtures;

/// <summary>
/// Undo/redo command for duplicating fixtures.
///
/// Execute: inserts pre-built clone records into the fixture store, adds corresponding
///   faders for every cloned channel, and assigns virtual dimmer values
///   for any clone fixture that has one.
/// Undo: removes the clone fixtures and their channels from the fixture store, clears
///   faders and virtual dimmer values for every cloned channel.
/// </summary>
public sealed class DuplicateFixturesUndoCommand : IUndoableCommand
{
    private readonly IConfigurationStore configStore;
    private readonly IFixtureStore fixtureStore;
    private readonly IReadOnlyList<FixtureRecord> clonedRecords;
    private readonly IReadOnlyList<FixtureCloneMap> cloneMaps;

    public DuplicateFixturesUndoCommand(
        IConfigurationStore configStore,
        IFixtureStore fixtureStore,
        IReadOnlyList<FixtureRecord> clonedRecords,
        IReadOnlyList<FixtureCloneMap> cloneMaps)
    {
        this.configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        this.fixtureStore = fixtureStore ?? throw new ArgumentNullException(nameof(fixtureStore));
        this.clonedRecords = clonedRecords ?? throw new ArgumentNullException(nameof(clonedRecords));
        this.cloneMaps = cloneMaps ?? throw new ArgumentNullException(nameof(cloneMaps));
    }

    public string Description => $"Duplicate {clonedRecords.Count} fixture(s)";

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        // An empty clone list makes both execute and undo no-ops, leaving both stores untouched.
        if (clonedRecords.Count == 0)
        {
            return Task.CompletedTask;
        }

        // Show state is updated before the fixture store, so faders and copied data already exist
        // when the clones appear.
        configStore.Update(s => this.ApplyClones(s));
        fixtureStore.AddBatch(clonedRecords, null, FixtureAddReason.Duplicate);
        return Task.CompletedTask;
    }

    public Task UndoAsync(CancellationToken ct = default)
    {
        if (clonedRecords.Count == 0)
        {
            return Task.CompletedTask;
        }

        // Undo clears state from the clone maps rather than the records, so the maps must describe
        // the same clones with matching channel IDs and DMX addresses.
        fixtureStore.RemoveBatch(clonedRecords.Select(f => f.Id).ToList());

        var allCloneFixtureIds = new List<Guid>(cloneMaps.Count);
        var allCloneChannelIds = new List<Guid>();
        var allCloneAddresses = new List<int>();
        foreach (var map in cloneMaps)
        {
            allCloneFixtureIds.Add(map.CloneFixtureId);
            foreach (var chMap in map.Channels)
            {
                allCloneChannelIds.Add(chMap.CloneChannelId);
                allCloneAddresses.Add(chMap.CloneDmxAddress);
            }
        }

        // One update deletes clone fixture data, channel faders and addresses together, also
        // dropping the virtual dimmer values execute assigned.
        configStore.Update(s => s.WithDeletedFixtures(
            allCloneFixtureIds,
            allCloneChannelIds,
            allCloneAddresses));
        return Task.CompletedTask;
    }

    /// <summary>
    /// For each clone fixture that has a virtual dimmer, set the dimmer value to 255 if it
    /// is not already set.
    /// </summary>
    private ShowState ApplyVirtualDimmers(ShowState state)
    {
        ShowState result = state;
        foreach (var record in clonedRecords)
        {
            if (record.HasVirtualDimmer)
            {
                // A value already copied for the clone is kept; 255 is only a default when the
                // program has none, or when there is no active program.
                if (!(result.ActiveProgram?.VirtualDimmerValues.ContainsKey(record.Id) ?? false))
                {
                    result = result.WithVirtualDimmerValue(record.Id, 0xFF);
                }
            }
        }
        return result;
    }

    private List<FaderState> BuildClonedFaders(ShowState state)
    {
        // Runs after the clone data is copied, so a clone channel can pick up an override carried
        // over from its source; without one, its fader starts at 0.
        ImmutableDictionary<Guid, FaderProgramData>? overrides = state.ActiveProgram?.Overrides;
        var faders = new List<FaderState>();
        foreach (var fixture in clonedRecords)
        {
            foreach (var ch in fixture.Channels)
            {
                double value = 0;
                if (overrides != null && overrides.TryGetValue(ch.Id, out var clonedOverride))
                {
                    value = clonedOverride.Value;
                }

                faders.Add(new FaderState
                {
                    Id = ch.Id,
                    DmxAddress = fixture.AbsoluteStartAddress + ch.Offset,
                    Value = value
                });
            }
        }
        return faders;
    }

    private ShowState ApplyClones(ShowState state)
    {
        // Order matters: cloned data must be in place before dimmers check for existing values and
        // before faders read overrides.
        // Palette links are replayed against the clones and the fixtures already in the store, as
        // the CloneFixtureShowData mutation does.
        ShowState result = state.WithClonedFixtureData(
            this.cloneMaps, this.clonedRecords.Concat(this.fixtureStore.GetAllFixtures()).ToList());
        result = this.ApplyVirtualDimmers(result);
        return result.WithAddedFaders(this.BuildClonedFaders(result));
    }
}
