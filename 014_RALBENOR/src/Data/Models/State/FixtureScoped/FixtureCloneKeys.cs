using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Data.Models.State.FixtureScoped;

/// <summary>
/// Resolved fixture clone keys used while folding a clone into a program.
/// </summary>
public sealed class FixtureCloneKeys
{
    /// <summary>
    /// Source channel key or source state id mapped to the clone channel ids recorded for it.
    /// </summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> SourceKeyToCloneChannelIds { get; }

    /// <summary>
    /// Resolved source program data indexed by clone channel id.
    /// </summary>
    public IReadOnlyDictionary<Guid, FaderProgramData> ResolvedSourceData { get; }

    /// <summary>
    /// Source fixture instance ids mapped to the clone fixture instance ids.
    /// </summary>
    public IReadOnlyDictionary<Guid, Guid> SourceToCloneFixtureId { get; }

    /// <summary>
    /// Clone channel placements recorded for the program, including channels with no stored state.
    /// </summary>
    public IReadOnlyList<CloneChannelPlacement> Placements { get; }

    private FixtureCloneKeys(
        IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> sourceKeyToCloneChannelIds,
        IReadOnlyDictionary<Guid, FaderProgramData> resolvedSourceData,
        IReadOnlyDictionary<Guid, Guid> sourceToCloneFixtureId,
        IReadOnlyList<CloneChannelPlacement> placements)
    {
        SourceKeyToCloneChannelIds = sourceKeyToCloneChannelIds;
        ResolvedSourceData = resolvedSourceData;
        SourceToCloneFixtureId = sourceToCloneFixtureId;
        Placements = placements;
    }

    /// <summary>
    /// Resolves the source keys recorded in a fixture clone record.
    /// </summary>
    /// <remarks>
    /// The clone source keys name the channels the clone was copied from. This maps those keys
    /// to the cloned channel ids, resolves the source fader program data, and records each
    /// channel placement. Channels that were never stored by the source program are still
    /// recorded as placements.
    /// </remarks>
    /// <param name="program">Program supplying the source fader states.</param>
    /// <param name="clones">Clone records recorded for the program.</param>
    /// <returns>Resolved clone keys consumed by the clone fold handlers.</returns>
    public static FixtureCloneKeys Resolve(
        ProgramState program,
        IReadOnlyList<FixtureCloneMap> clones)
    {
        var sourceKeyToCloneChannelIds = new Dictionary<Guid, IReadOnlyList<Guid>>();
        var resolvedSourceData = new Dictionary<Guid, FaderProgramData>();
        var sourceToCloneFixtureId = new Dictionary<Guid, Guid>();
        var placements = new List<CloneChannelPlacement>();
        // Built lazily on the first channel so clone records with no channels never index the
        // program's states.
        Dictionary<int, FaderState>? statesByAddress = null;

        foreach (FixtureCloneMap cloneMap in clones)
        {
            // An empty source fixture id is skipped so canvas clones never remap mappings that
            // name no fixture.
            if (cloneMap.SourceFixtureId != Guid.Empty)
            {
                sourceToCloneFixtureId[cloneMap.SourceFixtureId] = cloneMap.CloneFixtureId;
            }

            foreach (ChannelCloneMap channelClone in cloneMap.Channels)
            {
                // Source states are matched by DMX address, not channel id, so a fader placed on
                // the source address is also found; on duplicate addresses the first state wins.
                statesByAddress ??= ByAddress(program);
                bool hasSourceState = statesByAddress.TryGetValue(
                    channelClone.SourceDmxAddress,
                    out FaderState sourceState);

                // Stored overrides take precedence over the live fader state; with neither, the
                // clone gets no resolved data and fader clone skips it.
                if (program.Overrides.TryGetValue(channelClone.SourceChannelId, out FaderProgramData sourceData))
                {
                    resolvedSourceData[channelClone.CloneChannelId] = sourceData;
                }
                else if (hasSourceState)
                {
                    resolvedSourceData[channelClone.CloneChannelId] = FaderProgramData.FromFaderState(sourceState);
                }

                // Both the source channel id and the matched state id key the same clone ids, so
                // handlers can look up by either.
                Add(sourceKeyToCloneChannelIds, channelClone.SourceChannelId, channelClone.CloneChannelId);

                if (hasSourceState)
                {
                    Add(sourceKeyToCloneChannelIds, sourceState.Id, channelClone.CloneChannelId);
                }

                // Recorded even without resolved data, so handlers still see the clone's address
                // and fixture.
                placements.Add(new CloneChannelPlacement
                {
                    SourceChannelId = channelClone.SourceChannelId,
                    CloneChannelId = channelClone.CloneChannelId,
                    CloneDmxAddress = channelClone.CloneDmxAddress,
                    CloneFixtureId = cloneMap.CloneFixtureId
                });
            }
        }

        return new FixtureCloneKeys(
            sourceKeyToCloneChannelIds,
            resolvedSourceData,
            sourceToCloneFixtureId,
            placements);
    }

    private static Dictionary<int, FaderState> ByAddress(ProgramState program)
    {
        var byAddress = new Dictionary<int, FaderState>(program.States.Count);

        foreach (FaderState state in program.States)
        {
            // TryAdd keeps the first state per address; later duplicates are ignored.
            byAddress.TryAdd(state.DmxAddress, state);
        }

        return byAddress;
    }

    private static void Add(
        Dictionary<Guid, IReadOnlyList<Guid>> mappings,
        Guid key,
        Guid value)
    {
        if (!mappings.TryGetValue(key, out IReadOnlyList<Guid>? values))
        {
            mappings[key] = new List<Guid> { value };
            return;
        }

        // Every list stored here is created as a List by this method, so the cast holds for any
        // key already present.
        List<Guid> mutable = (List<Guid>)values;

        // Duplicate clone ids are dropped so repeated clone records do not list a channel twice.
        if (!mutable.Contains(value))
        {
            mutable.Add(value);
        }
    }
}
