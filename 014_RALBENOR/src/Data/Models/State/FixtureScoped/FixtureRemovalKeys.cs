using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Models.State.FixtureScoped.Handlers;

namespace RALBENOR.Data.Models.State.FixtureScoped;

/// <summary>
/// Keys resolved from a deleted fixture that identify the owned channels, addresses, and target ids.
/// </summary>
public sealed class FixtureRemovalKeys
{
    /// <summary>
    /// Fixture instance ids that owned the removed channels.
    /// </summary>
    public HashSet<Guid> FixtureIds { get; }

    /// <summary>
    /// Channel ids owned by the removed fixtures.
    /// </summary>
    public HashSet<Guid> ChannelIds { get; }

    /// <summary>
    /// One-based DMX addresses occupied by the removed channels.
    /// </summary>
    /// <remarks>
    /// Addresses belong to the universe, not to a fixture, so a fader placed on a removed
    /// fixture's address carries a different owner id. Identifying those states needs the
    /// address range alongside the ownership keys.
    /// </remarks>
    public HashSet<int> DmxAddresses { get; }

    /// <summary>
    /// Fader target ids selecting any removed channel.
    /// </summary>
    public HashSet<Guid> TargetIds { get; }

    /// <summary>
    /// Most recently resolved state ids held by the program for live apply.
    /// </summary>
    /// <remarks>Empty for folds applied to any other program.</remarks>
    public HashSet<Guid> RemovedStateIds { get; }

    private FixtureRemovalKeys(
        HashSet<Guid> fixtureIds,
        HashSet<Guid> channelIds,
        HashSet<int> dmxAddresses,
        HashSet<Guid> targetIds,
        HashSet<Guid> removedStateIds)
    {
        FixtureIds = fixtureIds;
        ChannelIds = channelIds;
        DmxAddresses = dmxAddresses;
        TargetIds = targetIds;
        RemovedStateIds = removedStateIds;
    }

    /// <summary>
    /// Indicates whether the keys describe no removals at all.
    /// </summary>
    public bool IsEmpty => FixtureIds.Count == 0
        && ChannelIds.Count == 0
        && DmxAddresses.Count == 0
        && TargetIds.Count == 0
        && RemovedStateIds.Count == 0;

    /// <summary>
    /// Resolves removal keys against a program, locking in the current state set for ownership.
    /// </summary>
    /// <remarks>
    /// Fixture deletion folds carry only ids, but undo needs the original rows. The resolved
    /// state ids record exactly which of the program's current states the removal covers.
    /// </remarks>
    /// <param name="program">Program whose current states identify the owned rows.</param>
    /// <param name="fixtureIds">Removed fixture instance ids.</param>
    /// <param name="channelIds">Removed channel ids.</param>
    /// <param name="dmxAddresses">Occupied one-based DMX addresses, ranged across fixtures.</param>
    /// <param name="targetIds">Removed fader target ids.</param>
    /// <returns>Resolved removal keys for the program.</returns>
    public static FixtureRemovalKeys Resolve(
        ProgramState program,
        HashSet<Guid> fixtureIds,
        HashSet<Guid> channelIds,
        HashSet<int> dmxAddresses,
        HashSet<Guid> targetIds)
    {
        // Captured now because a later fold removes the rows, and undo needs exactly which ids
        // were taken.
        var removedStateIds = new HashSet<Guid>();

        foreach (FaderState state in program.States)
        {
            if (!Removes(state, fixtureIds, channelIds, dmxAddresses))
            {
                continue;
            }

            removedStateIds.Add(state.Id);
        }

        return new FixtureRemovalKeys(
            fixtureIds,
            channelIds,
            dmxAddresses,
            targetIds,
            removedStateIds);
    }

    /// <summary>
    /// Indicates whether the keys name anything the program still holds.
    /// </summary>
    /// <remarks>
    /// The keys are matched against the program's live rows and against every registered
    /// section handler.
    /// </remarks>
    /// <param name="program">Program whose rows are checked.</param>
    /// <param name="keys">Resolved removal keys.</param>
    /// <returns>True when any removed fixture, channel, target, or state is still present.</returns>
    public static bool Holds(ProgramState program, FixtureRemovalKeys keys)
    {
        // With every set empty nothing can match, so the state scan and handler scan are skipped.
        if (keys.IsEmpty)
        {
            return false;
        }

        // Address and ownership matching runs against the live rows, so a state added after
        // Resolve still counts.
        foreach (FaderState state in program.States)
        {
            if (Removes(state, keys.FixtureIds, keys.ChannelIds, keys.DmxAddresses))
            {
                return true;
            }
        }

        foreach (IFixtureScopedProgramData handler in FixtureScopedProgramData.Registry)
        {
            if (handler.Holds(program, keys))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves keys without locking in a program's state set, for folds that work on any program.
    /// </summary>
    /// <param name="fixtureIds">Removed fixture instance ids.</param>
    /// <param name="channelIds">Removed channel ids.</param>
    /// <param name="dmxAddresses">Occupied one-based DMX addresses, ranged across fixtures.</param>
    /// <param name="targetIds">Removed fader target ids.</param>
    /// <returns>Unresolved removal keys.</returns>
    public static FixtureRemovalKeys ForAnyProgram(
        HashSet<Guid> fixtureIds,
        HashSet<Guid> channelIds,
        HashSet<int> dmxAddresses,
        HashSet<Guid> targetIds)
    {
        // No state ids are locked in, so the fader state handler removes and restores nothing for
        // these keys.
        return new FixtureRemovalKeys(
            fixtureIds,
            channelIds,
            dmxAddresses,
            targetIds,
            []);
    }

    /// <summary>
    /// Indicates whether a fader state belongs to the keyed rows.
    /// </summary>
    private static bool Removes(
        FaderState state,
        HashSet<Guid> fixtureIds,
        HashSet<Guid> channelIds,
        HashSet<int> dmxAddresses)
    {
        // Any one key suffices: a state on a removed address goes even when its owner fixture
        // differs.
        return channelIds.Contains(state.Id)
            || fixtureIds.Contains(state.OwnerFixtureId)
            || dmxAddresses.Contains(state.DmxAddress);
    }
}
