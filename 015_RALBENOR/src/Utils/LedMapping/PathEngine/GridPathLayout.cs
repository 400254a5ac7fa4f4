using System;
using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.PathEngine;

/// <summary>
/// Places LED pixels on the cells of a grid path. Cells are <see cref="ArrangementPath.ColumnSpacing"/>
/// and <see cref="ArrangementPath.RowSpacing"/> apart (fractions of the canvas), scaled by
/// <see cref="ArrangementPath.FitScale"/>, centred on the transform centre and turned by its
/// rotation; the pixel order follows <see cref="ArrangementPath.Wiring"/>.
/// </summary>
public static class GridPathLayout
{
    /// <summary>
    /// Returns the positions of the first <paramref name="count"/> pixels, one per grid cell in
    /// wiring order. When the grid has fewer cells than pixels only the cells are returned, so the
    /// remaining pixels keep their places.
    /// </summary>
    public static (double X, double Y)[] Distribute(ArrangementPath path, int count)
    {
        var rows = path.RowCount;
        var columns = path.ColumnCount;
        var cells = (long)rows * columns;
        var positionsCount = (int)Math.Min(Math.Max(count, 0), cells);
        if (positionsCount == 0) return Array.Empty<(double, double)>();

        var centerX = path.Transform.CenterX;
        var centerY = path.Transform.CenterY;
        var stepX = path.ColumnSpacing * path.FitScale;
        var stepY = path.RowSpacing * path.FitScale;

        // Rotation in degrees, applied about the centre as the line evaluator does.
        var rad = path.Transform.Rotation * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);

        var result = new (double X, double Y)[positionsCount];
        for (var i = 0; i < positionsCount; i++)
        {
            path.Wiring.TryGetCell(i, rows, columns, out var row, out var column);

            // Offsets from the centre: 3 columns 0.1 apart sit at -0.1, 0 and +0.1.
            var offsetX = (column - (columns - 1) / 2.0) * stepX;
            var offsetY = (row - (rows - 1) / 2.0) * stepY;

            result[i] = (centerX + offsetX * cos - offsetY * sin,
                         centerY + offsetX * sin + offsetY * cos);
        }
        return result;
    }

    /// <summary>
    /// Sets <see cref="ArrangementPath.FitScale"/> so the grid fits the canvas (extent 1) on both
    /// axes: a grid 1.5 wide gets 1/1.5, a grid that already fits gets 1, so it is never enlarged.
    /// </summary>
    public static ArrangementPath FitToCanvas(ArrangementPath path)
    {
        var width = path.ColumnCount > 1 ? (path.ColumnCount - 1) * path.ColumnSpacing : 0.0;
        var height = path.RowCount > 1 ? (path.RowCount - 1) * path.RowSpacing : 0.0;

        var fitScale = 1.0;
        if (width > 1.0) fitScale = Math.Min(fitScale, 1.0 / width);
        if (height > 1.0) fitScale = Math.Min(fitScale, 1.0 / height);

        return path with { FitScale = fitScale };
    }
}
