/*
 * Puts the carried ProgramFadeState into a show state through WithProgramFade, as an
 * ITickMutation.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record SetProgramFade(ProgramFadeState Fade) : ITickMutation
{
    public string Description => "Set program fade";

    public ShowState Apply(ShowState state) => state.WithProgramFade(Fade);
}
