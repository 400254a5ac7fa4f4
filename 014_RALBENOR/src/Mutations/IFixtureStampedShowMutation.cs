using RALBENOR.Data.Fixtures;

namespace RALBENOR.Mutations;

// A show mutation whose FixtureStore content is frozen at creation: Apply installs
// the captured Fixtures verbatim. Used for inverse mutations on WorkingButNotCommittedShow
// only - CommittedShow replay path treats them as no-ops.
//
// Asymmetric patch mutations (add/remove fixture) need to capture the shape read
// at creation, otherwise Undo produces an inverse against the post-redo
// shape and ends in a broken half-state. This interface is that capture's contract.
public interface IFixtureStampedShowMutation : IShowMutation
{
    /// <summary>
    /// The fixture set captured when the mutation was created, and installed verbatim on Apply.
    /// </summary>
    IReadOnlyDictionary<Guid, FixtureRecord> Fixtures { get; }

    /// <summary>
    /// Returns a copy that carries the given fixtures; the receiver keeps its own.
    /// </summary>
    IShowMutation WithFixtures(IReadOnlyDictionary<Guid, FixtureRecord> fixtures);
}
