using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

// A performance fixture mutation that must not be replayed when the fixture list already has the
// lower-to-upper net effect.
// Fixture-list transaction aggregator calls StillChanges(saved, now) - if the batch's total net effect is being undone,
// the mutation is no longer a member of the derived diff and is skipped on replay
public interface IFixtureNetEffect : IFixtureMutation
{
    // True when applying this mutation to `now` would still change it from `saved` - false when the
    // pair is held or is being undone together with its net effect
    bool StillChanges(FixtureStoreState saved, FixtureStoreState now);
}
