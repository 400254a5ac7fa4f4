/*
 * Manages virtual dimmer byte values keyed by fixture id. Remove deletes the values of removed
 * fixtures. Clone copies each source fixture's value to its clone. Restore takes values back from
 * a snapshot. Each method returns the original program when the dictionary reference is unchanged.
 */
using System;
using System.Collections.Immutable;

namespace RALBENOR.Data.Models.State.FixtureScoped.Handlers;

public sealed class VirtualDimmerData : IFixtureScopedProgramData
{
    /// <summary>
    /// Returns false at once for an empty dictionary; otherwise returns true on the first removed
    /// fixture that has a value.
    /// </summary>
    public bool Holds(ProgramState program, FixtureRemovalKeys keys)
    {
        ImmutableDictionary<Guid, byte> virtualDimmer = program.VirtualDimmerValues;
        if (virtualDimmer.IsEmpty)
            return false;

        foreach (Guid fixtureId in keys.FixtureIds)
        {
            if (virtualDimmer.ContainsKey(fixtureId))
                return true;
        }

        return false;
    }

    public ProgramState Remove(ProgramState program, FixtureRemovalKeys keys)
    {
        if (!Holds(program, keys))
            return program;

        ImmutableDictionary<Guid, byte> virtualDimmer = program.VirtualDimmerValues;
        foreach (Guid fixtureId in keys.FixtureIds)
        {
            // The guard leaves the dictionary untouched when no listed fixture has a value.
            if (virtualDimmer.ContainsKey(fixtureId))
                virtualDimmer = virtualDimmer.Remove(fixtureId);
        }

        return ReferenceEquals(virtualDimmer, program.VirtualDimmerValues)
            ? program
            : program with { VirtualDimmerValues = virtualDimmer };
    }

    public ProgramState Clone(ProgramState program, FixtureCloneKeys keys)
    {
        if (keys.SourceToCloneFixtureId.Count == 0)
            return program;

        ImmutableDictionary<Guid, byte> virtualDimmer = program.VirtualDimmerValues;

        foreach ((Guid sourceId, Guid cloneId) in keys.SourceToCloneFixtureId)
        {
            // Reads from the original values, and a source without a value is skipped. For
            // example, a source at 128 gives its clone 128, overwriting any value the clone
            // already had.
            if (!program.VirtualDimmerValues.TryGetValue(sourceId, out byte sourceValue))
                continue;

            virtualDimmer = virtualDimmer.SetItem(cloneId, sourceValue);
        }

        return ReferenceEquals(virtualDimmer, program.VirtualDimmerValues)
            ? program
            : program with { VirtualDimmerValues = virtualDimmer };
    }

    public ProgramState Restore(ProgramState program, ProgramState snapshot, FixtureRemovalKeys keys)
    {
        ImmutableDictionary<Guid, byte> virtualDimmer = program.VirtualDimmerValues;

        foreach (Guid fixtureId in keys.FixtureIds)
        {
            // A snapshot value overwrites the current one; fixtures without a snapshot value keep
            // whatever they have now.
            if (snapshot.VirtualDimmerValues.TryGetValue(fixtureId, out byte value))
                virtualDimmer = virtualDimmer.SetItem(fixtureId, value);
        }

        return ReferenceEquals(virtualDimmer, program.VirtualDimmerValues)
            ? program
            : program with { VirtualDimmerValues = virtualDimmer };
    }
}
