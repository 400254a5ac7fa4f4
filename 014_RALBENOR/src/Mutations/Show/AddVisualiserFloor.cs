/*
 * Record mutation that adds a stage floor to the show's visualiser layout. Whether it still
 * changes the show is decided by VisualiserBlockChanges.PieceMoved on the floor's Id.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Adds a floor to the visualiser.
/// </summary>
public sealed record AddVisualiserFloor (StageFloor Floor)
    : ISetupNetEffect
{
    public string Description => "Add a stage floor";

    public bool StillChanges (ShowState saved, ShowState now)
        => VisualiserBlockChanges.PieceMoved(saved, now, this.Floor.Id);

    /// <summary>
    /// Passes the floor to WithFloor on the current layout, then sets that layout back onto the
    /// state.
    /// </summary>
    public ShowState Apply (ShowState state)
        => state.WithVisualiserLayout(state.VisualiserLayout.WithFloor(this.Floor));
}
