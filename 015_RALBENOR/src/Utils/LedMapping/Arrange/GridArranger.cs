/*
 * Lays out the unlocked LED points of a set as a rectangular grid in relative coordinates,
 * optionally snaking row by row and rotated about the grid's centre. Arrange keeps a snapshot of
 * the points and asks the assistant for a start description. That description is sized from the
 * point count and spaced so the grid spans 0 to 1. Arrange then moves the points to it, and later
 * Move calls re-place the same snapshot from a new description. State passes between calls through
 * the stored point array, StartState and LastState, so Move before any Arrange places nothing but
 * still records LastState.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using CommunityToolkit.Diagnostics;

using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Data.Enums;

namespace RALBENOR.Utils.LedMapping.Arrange;

public sealed class GridArranger : IGridArranger
{
    #region Fields

    /// <summary>
    /// Receives every sizing, start-position and Move call made by Arrange and the points overload
    /// of CalculateStartPosition. It defaults to this instance, so an injected IGridArranger can
    /// take over those steps while this instance keeps the point snapshot.
    /// </summary>
    private readonly IGridArranger assistant;

    #endregion

    #region Ctor

    public GridArranger(
        IGridArranger? selfAssistant = null)
    {
        assistant = selfAssistant ?? this;
    }

    #endregion

    #region IGridArranger

    public void Arrange(IEnumerable<ILedPoint> points,
                        double canvasWidth,
                        double canvasHeight)
    {
        Guard.IsNotNull(points);

        // The snapshot is taken only here and PointsToMove filters it on each read, so lock
        // changes between Move calls take effect. The grid size below is counted from every point,
        // locked ones included.
        allPoints = points.ToArray();

        var startState = assistant.CalculateStartPosition(points);
        StartState = startState;
        assistant.Move(startState);
    }

    /// <summary>
    /// Rebuilt on each access; it is empty before the first Arrange.
    /// </summary>
    public ILedPoint[] PointsToMove => allPoints.Where(a => a.IsLocked == false).ToArray();

    private ILedPoint[] allPoints = Array.Empty<ILedPoint>();

    public void Move(GridDescription newState)
    {
        Guard.IsNotNull(newState);

        var points = PointsToMove;

        // Forward keeps the snapshot order, Reverse sorts by StartAddress ascending,
        // ExpandFromCenter sorts it descending, and any other value throws.
        var ordered = newState.Order switch
        {
            Order.Forward => points,
            Order.Reverse => new List<ILedPoint>(points.OrderBy(a => a.StartAddress)).ToArray(),
            Order.ExpandFromCenter => new List<ILedPoint>(points.OrderByDescending(a => a.StartAddress)).ToArray(),

            _ => throw new NotSupportedException(newState.Order.ToString())
        };

        // Distance from the first to the last column and row, e.g. 4 columns at 0.2 spacing span
        // 0.6, which puts the centre, the rotation pivot, at RelativeX + 0.3.
        var maxWidth = (newState.ColumnCount - 1.AsUInt()) * newState.ColumnSpacing;
        var maxHeigh = (newState.RowCount - 1.AsUInt()) * newState.RowSpacing;

        var centralX = newState.RelativeX + maxWidth / 2.AsFloat();
        var centralY = newState.RelativeY + maxHeigh / 2.AsFloat();

        // At 0 degrees cos is 1 and sin is 0, so the rotation below leaves nominal positions
        // unchanged.
        var radians = newState.RotationDegrees * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);

        var i = 0.AsUInt();
        var isEscendingColumn = false;

        while(i < newState.RowCount)
        {
            // Row 0 runs as FirstRowDirection says. A later row runs opposite to the previous row
            // when NextRowsDirection is Opposite, giving a serpentine, else the same way.
            isEscendingColumn = i == 0.AsUInt()
                ? newState.FirstRowDirection == RALBENOR.Models.LedMapping.FirstRowDirection.RightToLeft
                : newState.NextRowsDirection == RALBENOR.Models.LedMapping.NextRowsDirection.Opposite ? !isEscendingColumn : isEscendingColumn;

            var j = 0.AsUInt();

            while(j < newState.ColumnCount)
            {
                // Physical column, mirrored when the row runs right to left, e.g. with 4 columns j
                // = 0 lands in column 3.
                var i2 = isEscendingColumn
                    ? newState.ColumnCount - j - 1.AsUInt()
                    : j;

                // The sequence index uses j rather than the mirrored column, so points fill row by
                // row in order while a reversed row starts from its right end. Cells past the last
                // point stay empty, and points beyond RowCount * ColumnCount keep their old
                // position.
                var index = i * newState.ColumnCount + j;

                if(index < ordered.Length)
                {
                    var point = ordered[index];

                    var nominalEffectiveColumn = (newState.RelativeX + i2 * newState.ColumnSpacing);
                    var nominalEffectiveRow = (newState.RelativeY + i * newState.RowSpacing);

                    var dx = nominalEffectiveColumn - centralX;
                    var dy = nominalEffectiveRow - centralY;

                    // Standard 2D rotation of the offset about the centre, e.g. at 90 degrees an
                    // offset of (0.2, 0) becomes (0, 0.2).
                    var rotatedEffectiveColumn = dx * cos - dy * sin + centralX;
                    var rotatedEffectiveRow = dx * sin + dy * cos + centralY;

                    point.HorizontalRelativeCenter = rotatedEffectiveColumn;
                    point.VerticalRelativeCenter = rotatedEffectiveRow;
                }

                j += 1.AsUInt();
            }

            i += 1.AsUInt();
        }

        // Recorded even when no point was moved.
        LastState = newState;
    }

    public GridDescription LastState { get; private set; } = new();

    /// <summary>
    /// Holds only until the first Arrange replaces it with the computed start.
    /// </summary>
    public GridDescription StartState { get; private set; } = new GridDescription()
    {
        RelativeX = 58.AsFloat(),
        RelativeY = 58.AsFloat(),
        ColumnCount = 34.AsInt().AsUInt(),
        RowCount = 34.AsInt().AsUInt(),
        ColumnSpacing = 16.AsFloat(),
        RowSpacing = 16.AsFloat(),
    };

    #endregion

    #region Calculation

    public uint CalculateRowCount(IEnumerable<ILedPoint> points)
    {
        Guard.IsNotNull(points);

        // Rows are the square root rounded to nearest and columns the ceiling, e.g. 10 points give
        // 3 rows by 4 columns, enough cells for every point.
        return Math.Round(Math.Sqrt(points.Count())).AsUInt();
    }

    public uint CalculateColumnCount(IEnumerable<ILedPoint> points)
    {
        Guard.IsNotNull(points);

        return Math.Ceiling(Math.Sqrt(points.Count())).AsUInt();
    }

    public GridDescription CalculateStartPosition(GridDescription state)
    {
        Guard.IsNotNull(state);

        // One extra gap per axis leaves a margin equal to the spacing on both sides, e.g. 4
        // columns give a spacing of 1/5 = 0.2.
        var columns = state.ColumnCount + 1.AsUInt();
        var rows = state.RowCount + 1.AsUInt();

        var width = 1.AsFloat() / columns;
        var height = 1.AsFloat() / rows;

        return state with
        {
            RelativeX = width,
            RelativeY = height,
            ColumnSpacing = width,
            RowSpacing = height,
        };
    }

    /// <summary>
    /// Builds the start description in steps, each going through the assistant: row and column
    /// counts from the points, a bare state from those counts, then origin and spacing from the
    /// state overload.
    /// </summary>
    public GridDescription CalculateStartPosition(IEnumerable<ILedPoint> points)
    {
        Guard.IsNotNull(points);

        var rowCount = assistant.CalculateRowCount(points);
        var columnCount = assistant.CalculateColumnCount(points);

        var state = assistant.CreateState(columnCount, rowCount);

        return assistant.CalculateStartPosition(state);
    }

    /// <summary>
    /// Only the counts are set here, and the other members keep their GridDescription defaults
    /// until CalculateStartPosition fills in the origin and spacing.
    /// </summary>
    public GridDescription CreateState(uint columnCount, uint rowCount)
    {
        return new()
        {
            ColumnCount = columnCount,
            RowCount = rowCount,
        };
    }

    #endregion
}
