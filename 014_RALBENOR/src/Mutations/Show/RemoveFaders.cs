/*
 * Setup mutation that removes the listed faders from the show state in a single WithRemovedFaders
 * call.
 */
using System;
using System.Collections.Generic;

namespace RALBENOR.Mutations.Show;

public sealed record RemoveFaders(IReadOnlyList<Guid> FaderIds) : ISetupShowMutation
{
    public string Description => "Remove faders";

    public Data.Models.State.ShowState Apply(Data.Models.State.ShowState state) => state.WithRemovedFaders(FaderIds);
}
