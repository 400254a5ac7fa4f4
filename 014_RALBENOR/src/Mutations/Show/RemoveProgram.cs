/*
 * Deletes a program by id from the show state, and is tagged as both a setup mutation and a
 * locked-in-live mutation.
 */
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RemoveProgram(Guid ProgramId) : ISetupShowMutation, ILockedInLiveMutation
{
    public string Description => "Remove program";

    public ShowState Apply(ShowState state) => state.WithRemovedProgramById(ProgramId);
}
