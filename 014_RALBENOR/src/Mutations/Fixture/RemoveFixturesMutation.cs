using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Fixture;

/// <summary>
/// Remove fixtures from the store by id.  Unknown ids are no-ops; if
/// the batch only contains unknown ids, the resulting state reference
/// equals the prior state.
/// </summary>
public sealed record RemoveFixturesMutation(IReadOnlyList<Guid> FixtureIds)
    : IFixtureNetEffect
{
    public string Description => $"Remove {FixtureIds.Count} fixture(s)";

    /// <summary>
    /// Defers to the common structural comparison over the touched
    /// fixture ids.
    /// </summary>
    public bool StillChanges(FixtureStoreState saved, FixtureStoreState now)
    {
        return FixtureStructuralDiff.StillChanges(saved, now, FixtureIds, null);
    }

    public FixtureStoreState Apply(FixtureStoreState state)
    {
        ImmutableDictionary<Guid, FixtureRecord> fixtures = state.Fixtures;
        // Removing an absent key returns the same dictionary instance, which makes the reference
        // check below detect a batch of unknown ids.
        foreach (Guid id in FixtureIds)
            fixtures = fixtures.Remove(id);
        // Returning the original state keeps reference equality when nothing was removed, and
        // skips the group sweep.
        if (ReferenceEquals(fixtures, state.Fixtures))
            return state;

        // Drop AutoDeleteWhenEmpty groups left without any surviving
        // fixture.  Other groups stay put even when empty.
        ImmutableDictionary<Guid, FixtureGroupRecord> groups = state.Groups;
        // The sweep iterates the old state's groups while removing from the local copy, so removal
        // never disturbs the enumeration.
        foreach (KeyValuePair<Guid, FixtureGroupRecord> kv in state.Groups)
        {
            if (!kv.Value.AutoDeleteWhenEmpty) continue;
            bool any = false;
            foreach (Guid fid in kv.Value.FixtureIds)
                if (fixtures.ContainsKey(fid)) { any = true; break; }
            // A group with no fixture ids at all also counts as empty here and is dropped when it
            // is auto-delete.
            if (!any)
                groups = groups.Remove(kv.Key);
        }
        return state with { Fixtures = fixtures, Groups = groups };
    }
}
