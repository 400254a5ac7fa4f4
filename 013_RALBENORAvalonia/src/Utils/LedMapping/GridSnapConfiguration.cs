namespace RALBENOR.Avalonia.Utils.LedMapping
{
  /// <summary>
  /// Immutable snapping parameters shared by editors that snap dropped LEDs onto a regular
  /// (column, row) grid.
  /// </summary>
  public sealed record GridSnapConfiguration
  {
    /// <summary>
    /// All seven of these members must be set in the initializer. None of them is range-checked
    /// here, so zero or negative values are kept as given.
    /// </summary>
    public required int GridColumns { get; init; }
    public required int GridRows { get; init; }
    public required double CanvasWidth { get; init; }
    public required double CanvasHeight { get; init; }
    public required double GridWidth { get; init; }
    public required double GridHeight { get; init; }
    /// <summary>
    /// Per the summary below, SnapThresholdMultiplier is a fraction of this width. The three snap
    /// tunables use their defaults when an initializer omits them.
    /// </summary>
    public required double LedWidth { get; init; }

    /// <summary>How close to a column/row center (as a fraction of a LED's width) a drop must
    /// be before it snaps.</summary>
    public double SnapThresholdMultiplier { get; init; } = 0.35;

    /// <summary>Floor of the snap distance tolerance, regardless of LED size.</summary>
    public double MinimumSnapThreshold { get; init; } = 15;

    /// <summary>How much larger the tolerance is when leaving a snapped position
    /// (vs first *entering* the snap radius).</summary>
    public double SnapExitThresholdMultiplier { get; init; } = 1.5;
  }
}
