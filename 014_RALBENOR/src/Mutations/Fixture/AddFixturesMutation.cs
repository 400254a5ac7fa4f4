/*
 * Adds a batch of fixtures and groups to the immutable fixture store, and rejects any fixture
 * whose DMX channel range overlaps another fixture in its universe. Apply adds fixtures to a
 * working copy of the dictionary, then appends groups whose ids are absent. If nothing was added,
 * it returns the original state. StillChanges passes the new fixture and group ids to
 * FixtureStructuralDiff.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Fixture;

public sealed record AddFixturesMutation(
    IReadOnlyList<FixtureRecord> Fixtures,
    IReadOnlyList<FixtureGroupRecord> Groups) : IFixtureNetEffect
{
    public string Description => $"Add {Fixtures.Count} fixture(s)";

    public bool StillChanges(FixtureStoreState saved, FixtureStoreState now)
        => FixtureStructuralDiff.StillChanges(saved, now,
            Fixtures.Select(static f => f.Id),
            Groups?.Select(static g => g.Id));

    public FixtureStoreState Apply(FixtureStoreState state)
    {
        ImmutableDictionary<Guid, FixtureRecord> fixtures = state.Fixtures;

        // Wider fixtures go in first, so when two new fixtures collide, the one placed later
        // (usually the narrower) is named in the error.
        foreach (FixtureRecord fixture in Fixtures.OrderByDescending(static f => f.ChannelCount))
        {
            if (fixtures.ContainsKey(fixture.Id))
                continue;
            // The check runs against the working dictionary, so new fixtures are tested against
            // each other as well as against existing ones; a throw leaves the input state
            // untouched.
            if (Overlaps(fixtures, fixture))
                throw new InvalidOperationException(
                    $"Fixture {fixture.Id} at U{fixture.Universe}:{fixture.StartChannel}-{fixture.DmxEndChannel} " +
                    "overlaps an existing fixture in the same universe.");
            fixtures = fixtures.Add(fixture.Id, fixture);
        }

        ImmutableDictionary<Guid, FixtureGroupRecord> groups = state.Groups;
        if (Groups is { Count: > 0 })
        {
            // An already-existing group is left as it is.
            foreach (FixtureGroupRecord group in Groups)
            {
                if (!groups.ContainsKey(group.Id))
                    groups = groups.AddLast(group);
            }
        }

        if (ReferenceEquals(fixtures, state.Fixtures) && ReferenceEquals(groups, state.Groups))
            return state;

        return state with { Fixtures = fixtures, Groups = groups };
    }

    private static bool Overlaps(ImmutableDictionary<Guid, FixtureRecord> fixtures, FixtureRecord fixture)
    {
        foreach (FixtureRecord other in fixtures.Values)
        {
            if (other.Id == fixture.Id || other.Universe != fixture.Universe)
                continue;
            // Ranges are inclusive at both ends: 1-10 and 10-20 overlap, since 1 <= 20 and 10 <=
            // 10.
            if (other.StartChannel <= fixture.DmxEndChannel && fixture.StartChannel <= other.DmxEndChannel)
                return true;
        }
        return false;
    }
}
