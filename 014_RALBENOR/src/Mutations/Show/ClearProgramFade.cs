/*
 * A tick mutation that clears the show's program fade.
 */
using RALBENOR.Data;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record ClearProgramFade : ITickMutation
{
    public string Description => "Clear program fade";

    public ShowState Apply(ShowState state) => state.ClearProgramFade();
}
