/*
 * Copies show data along the given clone maps, then gives cloned fixtures that lack one a full
 * virtual dimmer value. WithFixtures returns a copy carrying a fixture dictionary, and its values
 * are passed to the clone step along with the cloned records.
 */
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;

namespace RALBENOR.Mutations.Show;

public sealed record CloneFixtureShowData(IReadOnlyList<FixtureCloneMap> Clones, IReadOnlyList<FixtureRecord> ClonedFixtures) : ISetupShowMutation, IFixtureStampedShowMutation
{
    public string Description => $"Clone show data for {ClonedFixtures.Count} fixture(s)";

    public IReadOnlyDictionary<Guid, FixtureRecord>? Fixtures { get; init; }

    public IShowMutation WithFixtures(IReadOnlyDictionary<Guid, FixtureRecord> fixtures) => this with { Fixtures = fixtures };

    public ShowState Apply(ShowState state)
    {
        // Cloning runs first so that seeding keeps any dimmer values copied from source fixtures.
        var nextState = state.WithClonedFixtureData(Clones, ClonedFixtureRecords());
        return SeedVirtualDimmerValues(nextState);
    }

    private IReadOnlyCollection<FixtureRecord> ClonedFixtureRecords()
    {
        var records = new List<FixtureRecord>(ClonedFixtures);
        if (Fixtures is not null)
        {
            records.AddRange(Fixtures.Values);
        }

        return records;
    }

    private ShowState SeedVirtualDimmerValues(ShowState state)
    {
        foreach (var fixture in ClonedFixtures)
        {
            // With no active program, the check counts the value as missing and still sets it.
            if (fixture.HasVirtualDimmer && !(state.ActiveProgram?.VirtualDimmerValues.ContainsKey(fixture.Id) ?? false))
            {
                state = state.WithVirtualDimmerValue(fixture.Id, 255);
            }
        }

        return state;
    }
}
