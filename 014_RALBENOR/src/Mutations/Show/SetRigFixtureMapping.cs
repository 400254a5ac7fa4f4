/*
 * Hands one FixtureLedMappingState to WithUpsertedRigFixtureMapping; the record is typed as both a
 * setup and a locked-in-live mutation.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record SetRigFixtureMapping(FixtureLedMappingState Mapping)
    : ISetupShowMutation, ILockedInLiveMutation
{
    public string Description => "Update rig fixture position";

    public ShowState Apply(ShowState state) => state.WithUpsertedRigFixtureMapping(Mapping);
}
