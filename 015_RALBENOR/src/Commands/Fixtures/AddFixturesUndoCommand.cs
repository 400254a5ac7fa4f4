/*
 * Registers a batch of fixture records, and optionally their groups, in the fixture store. When a
 * configuration store is supplied, it first adds one fader per channel and sets virtual dimmer
 * values. The fader ids created on execute are kept in a field, so undo can remove exactly those
 * faders after removing the fixtures by id. Without a configuration store, execute and undo touch
 * only the fixture store.
 */
using RALBENOR.Commands.Core;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;

namespace RALBENOR.Commands.Fixtures;

/// <summary>
/// Adds fixtures and their groups to <see cref="IFixtureStore"/> as a single undoable
/// unit, creating faders for their channels.
/// </summary>
/// <remarks>
/// Mirrors <see cref="RemoveFixturesUndoCommand"/>: ExecuteAsync drives
/// <see cref="IFixtureStore.AddBatch"/>; UndoAsync drives
/// <see cref="IFixtureStore.RemoveBatch"/>.
/// </remarks>
public sealed class AddFixturesUndoCommand : IUndoableCommand
{
    private readonly IFixtureStore store;
    private readonly IConfigurationStore? configStore;
    private readonly IReadOnlyList<FixtureRecord> fixtures;
    private readonly IReadOnlyList<FixtureGroupRecord>? groups;
    /// <summary>
    /// Null until ExecuteAsync adds at least one fader; while it is null or empty, UndoAsync skips
    /// fader removal.
    /// </summary>
    private List<Guid>? addedFaderIds;

    public AddFixturesUndoCommand(
        IFixtureStore store,
        IReadOnlyList<FixtureRecord> fixtures,
        IReadOnlyList<FixtureGroupRecord>? groups = null,
        IConfigurationStore? configStore = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.fixtures = fixtures;
        this.groups = groups;
        this.configStore = configStore;
    }

    public string Description => $"Add {this.fixtures.Count} fixture(s)";

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        if (configStore != null)
        {
            var allFaders = new List<FaderState>();
            foreach (var fixture in this.fixtures)
            {
                foreach (var ch in fixture.Channels)
                {
                    // Each fader reuses its channel's id, so fader ids equal channel ids; the
                    // address is the fixture start plus the channel offset, e.g. start 10 with
                    // offset 3 gives 13.
                    allFaders.Add(new FaderState
                    {
                        Id = ch.Id,
                        DmxAddress = fixture.AbsoluteStartAddress + ch.Offset
                    });
                }
            }

            // A batch with no channels makes no update and leaves addedFaderIds null.
            if (allFaders.Count > 0)
            {
                this.addedFaderIds = allFaders.Select(f => f.Id).ToList();
                configStore.Update(s => s.WithAddedFaders(allFaders));
            }

            foreach (var f in this.fixtures)
            {
                if (f.HasVirtualDimmer)
                {
                    // Each fixture with a virtual dimmer gets its own Update call setting the
                    // value to 0xFF (255).
                    configStore.Update(s => s.WithVirtualDimmerValue(f.Id, 0xFF));
                }
            }
        }

        // The records reach the fixture store only after the configuration updates, tagged as a
        // user patch.
        store.AddBatch(this.fixtures, this.groups, FixtureAddReason.UserPatch);
        return Task.CompletedTask;
    }

    public Task UndoAsync(CancellationToken ct = default)
    {
        // Undo removes by ids taken from the constructor list, so fixture removal does not depend
        // on anything execute stored.
        var fixtureIds = this.fixtures.Select(f => f.Id).ToList();
        store.RemoveBatch(fixtureIds);

        if (configStore != null)
        {
            var faderIds = this.addedFaderIds;
            if (faderIds != null && faderIds.Count > 0)
            {
                configStore.Update(s => s.WithRemovedFaders(faderIds));
            }
        }

        return Task.CompletedTask;
    }
}
