using System.Collections.Generic;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Moves one or many shared rig fixtures.
/// </summary>
/// <param name="Positions">Moved fixture positions.</param>
public sealed record MoveRigFixturePixels(IReadOnlyList<PixelPosition> Positions) : ISetupShowMutation
{
    /// <inheritdoc />
    public string Description => "Move fixtures in the shared rig";

    /// <inheritdoc />
    public ShowState Apply(ShowState state) => state.WithRigPixelPositions(Positions);
}
