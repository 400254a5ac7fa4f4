/*
 * Record mutation that produces a new show state by passing its Bpm value to WithMasterSpeed.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record SetMasterSpeed(double Bpm) : IWrittenAtOnceShowMutation
{
    public string Description => "Set master speed";

    public ShowState Apply(ShowState state) => state.WithMasterSpeed(Bpm);
}
