/*
 * Renames one program, found by id, by handing the id and the new name to WithUpdatedProgramName.
 */
using System;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record SetProgramName(Guid ProgramId, string Name)
    : ISetupShowMutation
{
    public string Description => "Rename program";

    public ShowState Apply(ShowState state) => state.WithUpdatedProgramName(ProgramId, Name);
}
