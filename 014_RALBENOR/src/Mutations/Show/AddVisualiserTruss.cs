/*
 * Record mutation that adds a truss piece to the visualiser layout, either at a chosen position or
 * by the layout's default placement. Whether it still applies is judged by PieceMoved on the
 * truss's Id.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Adds a truss to the visualiser, optionally at a given position.
/// </summary>
public sealed record AddVisualiserTruss (TrussPiece Truss, int? At = null)
    : ISetupNetEffect
{
    public string Description => "Add a truss piece";

    public bool StillChanges (ShowState saved, ShowState now)
        => VisualiserBlockChanges.PieceMoved(saved, now, this.Truss.Id);

    /// <summary>
    /// If At has a value, the piece goes through WithTrussPieceAt; for example, At = 2 calls
    /// WithTrussPieceAt(truss, 2). A null At uses WithTrussPiece instead.
    /// </summary>
    public ShowState Apply (ShowState state)
        => state.WithVisualiserLayout(
            this.At is { } position
              ? state.VisualiserLayout.WithTrussPieceAt(this.Truss, position)
              : state.VisualiserLayout.WithTrussPiece(this.Truss));
}
