/*
 * Setup mutation that rebuilds the show state's active fader states from the given fixture records
 * through WithRebuiltStates.
 */
using System.Collections.Generic;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Mutations.Show;

public sealed record RebuildActiveFaderStates(IReadOnlyCollection<FixtureRecord> Fixtures) : ISetupShowMutation
{
    public string Description => "Rebuild active fader states";

    public Data.Models.State.ShowState Apply(Data.Models.State.ShowState state) => state.WithRebuiltStates(Fixtures);
}
