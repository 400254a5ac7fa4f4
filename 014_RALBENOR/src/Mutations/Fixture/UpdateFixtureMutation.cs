using System;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Fixture;

public sealed record UpdateFixtureMutation(FixtureRecord Updated) : IFixtureMutation
{
    public string Description => $"Update fixture {Updated.Id}";

    public FixtureStoreState Apply(FixtureStoreState state)
    {
        // Updating an absent fixture fails rather than adding it.
        if (!state.Fixtures.ContainsKey(Updated.Id))
            throw new InvalidOperationException($"Fixture {Updated.Id} not found");

        // DMX ranges must not overlap within a universe. A changed channel count
        // or start channel is only valid if the new range stays clear of every
        // other fixture.
        foreach (FixtureRecord other in state.Fixtures.Values)
        {
            // Skipping the fixture itself lets it keep or shift its own range; other universes
            // never conflict.
            if (other.Id == Updated.Id || other.Universe != Updated.Universe)
                continue;

            // Inclusive ranges overlap when each starts at or before the other's end; e.g. 1-10
            // and 10-12 overlap at channel 10, while 1-10 and 11-12 do not.
            if (other.StartChannel <= Updated.DmxEndChannel && Updated.StartChannel <= other.DmxEndChannel)
                throw new InvalidOperationException(
                    $"Fixture {Updated.Id} at U{Updated.Universe}:{Updated.StartChannel}-{Updated.DmxEndChannel} " +
                    $"overlaps an existing fixture in the same universe.");
        }

        FixtureStoreState next = state with { Fixtures = state.Fixtures.SetItem(Updated.Id, Updated) };
        return next;
    }
}
