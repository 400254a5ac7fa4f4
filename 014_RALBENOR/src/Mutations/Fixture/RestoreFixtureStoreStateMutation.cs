using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Fixture;

/// <summary>
/// Wholesale fixture store replacement with a previously captured snapshot.
/// </summary>
public sealed record RestoreFixtureStoreStateMutation(FixtureStoreState SnapshotState) :
    IFixtureMutation, ILockedInLiveMutation
{
    public string Description => "Restore fixture state snapshot";

    /// <summary>
    /// The incoming state is ignored entirely; whatever the store holds is replaced by the captured
    /// snapshot, including fixtures added since it was taken.
    /// </summary>
    public FixtureStoreState Apply(FixtureStoreState state) => SnapshotState;
}
