namespace RALBENOR.Data.Models.State.DevicePatch;

/// <summary>Immutable snapshot of a universe cell's visualization state.</summary>
/// <param name="UniverseNumber">The RALBENOR universe number.</param>
/// <param name="DeviceBindings">The device bindings assigned to this cell.</param>
/// <param name="IsEnabled">Whether this cell is enabled.</param>
/// <param name="GridColumn">The grid column.</param>
/// <param name="GridRow">The grid row.</param>
public sealed record UniverseCellState
{
    public required ushort UniverseNumber { get; init; }
    /// <summary>
    /// Value-semantic list, so two cells with equal bindings in the same order compare equal
    /// despite different list instances.
    /// </summary>
    public ImmutableListWithValueSemantics<DeviceBindingState> DeviceBindings { get; init; } = new();
    /// <summary>
    /// Cells start enabled unless set otherwise; the grid position defaults to column 0, row 0.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    public int GridColumn { get; init; }
    public int GridRow { get; init; }
}
