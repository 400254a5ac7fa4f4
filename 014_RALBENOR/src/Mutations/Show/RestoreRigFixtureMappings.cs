/*
 * Restores the shared rig's fixture mappings by passing the stored entry list to the show state in
 * one call.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RestoreRigFixtureMappings(
    IReadOnlyList<FixtureMappingEntry> Entries) : ISetupShowMutation, ILockedInLiveMutation
{
    public string Description => "Restore fixtures in the shared rig";

    public ShowState Apply(ShowState state) => state.WithRigFixtureEntries(Entries);
}
