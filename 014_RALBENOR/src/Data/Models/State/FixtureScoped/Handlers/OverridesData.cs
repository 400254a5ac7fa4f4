/*
 * Removes, copies and restores entries in ProgramState.Overrides, keyed by channel or state Guid.
 * Remove drops the keys found in the removal sets. Clone writes pre-resolved source data under its
 * given keys. Restore copies entries back from a snapshot for the removal keys. Each path compares
 * the resulting dictionary by reference so the original program is returned when nothing changed.
 */
using System;
using System.Collections.Immutable;

namespace RALBENOR.Data.Models.State.FixtureScoped.Handlers;

public sealed class OverridesData : IFixtureScopedProgramData
{
    /// <summary>
    /// Checks channel ids first, then removed state ids, and returns true on the first key present.
    /// </summary>
    public bool Holds(ProgramState program, FixtureRemovalKeys keys)
    {
        ImmutableDictionary<Guid, FaderProgramData> overrides = program.Overrides;
        if (overrides.IsEmpty)
            return false;

        foreach (Guid channelId in keys.ChannelIds)
        {
            if (overrides.ContainsKey(channelId))
                return true;
        }

        foreach (Guid stateId in keys.RemovedStateIds)
        {
            if (overrides.ContainsKey(stateId))
                return true;
        }

        return false;
    }

    public ProgramState Remove(ProgramState program, FixtureRemovalKeys keys)
    {
        if (!Holds(program, keys))
            return program;

        ImmutableDictionary<Guid, FaderProgramData> overrides = program.Overrides;

        foreach (Guid channelId in keys.ChannelIds)
        {
            // The ContainsKey guard means a dictionary with none of the keys is never replaced,
            // which lets the reference check below return the original program.
            if (overrides.ContainsKey(channelId))
                overrides = overrides.Remove(channelId);
        }

        foreach (Guid removedStateId in keys.RemovedStateIds)
        {
            if (overrides.ContainsKey(removedStateId))
                overrides = overrides.Remove(removedStateId);
        }

        return ReferenceEquals(overrides, program.Overrides)
            ? program
            : program with { Overrides = overrides };
    }

    public ProgramState Clone(ProgramState program, FixtureCloneKeys keys)
    {
        if (keys.ResolvedSourceData.Count == 0)
            return program;

        ImmutableDictionary<Guid, FaderProgramData> overrides = program.Overrides;

        // SetItem overwrites an existing override under the same key; the keys in
        // ResolvedSourceData are used as given, with no further mapping.
        foreach (System.Collections.Generic.KeyValuePair<Guid, FaderProgramData> kvp in keys.ResolvedSourceData)
            overrides = overrides.SetItem(kvp.Key, kvp.Value);

        return ReferenceEquals(overrides, program.Overrides)
            ? program
            : program with { Overrides = overrides };
    }

    public ProgramState Restore(ProgramState program, ProgramState snapshot, FixtureRemovalKeys keys)
    {
        ImmutableDictionary<Guid, FaderProgramData> overrides = program.Overrides;

        foreach (Guid channelId in keys.ChannelIds)
        {
            // A snapshot value overwrites the current one. Ids absent from the snapshot are left
            // as they are, so an override added after the snapshot stays.
            if (snapshot.Overrides.TryGetValue(channelId, out FaderProgramData? data))
                overrides = overrides.SetItem(channelId, data);
        }

        foreach (Guid removedStateId in keys.RemovedStateIds)
        {
            if (snapshot.Overrides.TryGetValue(removedStateId, out FaderProgramData? data))
                overrides = overrides.SetItem(removedStateId, data);
        }

        return ReferenceEquals(overrides, program.Overrides)
            ? program
            : program with { Overrides = overrides };
    }
}
