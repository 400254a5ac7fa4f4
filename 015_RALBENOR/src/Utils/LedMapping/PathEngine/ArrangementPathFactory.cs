using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.PathEngine;

/// <summary>
/// Builds the starting <see cref="ArrangementPath"/> of each shape for a selection of LED pixels.
/// Positions are in the normalised layout space (0..1 on both axes) and the shape is placed about
/// the given centre.
/// </summary>
public static class ArrangementPathFactory
{
    /// <summary>
    /// Pixels of a new line sit this many canvas pixels apart, as the older line arranger spaced
    /// its points.
    /// </summary>
    private const double LinePixelPitch = 3.0;

    /// <summary>
    /// A new grid spans about half the canvas along its longer side, in whole percent steps as
    /// the spacing controls show them.
    /// </summary>
    private const double GridSpanPercent = 50.0;

    /// <summary>
    /// A horizontal line through the centre, long enough to hold <paramref name="pixelsCount"/>
    /// pixels at <see cref="LinePixelPitch"/> canvas pixels apart: 101 pixels on a 600-pixel wide
    /// canvas give a line of 0.5. One pixel or none gives a line of length 0 at the centre.
    /// </summary>
    public static ArrangementPath CreateLine(int pixelsCount, double centerX, double centerY, double canvasWidth)
    {
        // A canvas without width (not laid out yet) gives a zero-length line rather than an
        // infinite one.
        var length = pixelsCount > 1 && canvasWidth > 0
            ? (pixelsCount - 1) * LinePixelPitch / canvasWidth
            : 0.0;
        var halfLength = length / 2.0;

        return new ArrangementPath
        {
            Type = PathType.Line,
            ControlPoints = ImmutableList.Create(
                new PathControlPoint { X = centerX - halfLength, Y = centerY },
                new PathControlPoint { X = centerX + halfLength, Y = centerY }),
            Transform = new ArrangementTransform { CenterX = centerX, CenterY = centerY },
        };
    }

    /// <summary>
    /// A circle of the default radius about the centre. The canvas proportions are kept as
    /// <see cref="ArrangementPath.AspectRatio"/> so that the circle evaluator draws it round; the
    /// pixel count does not change the shape, the pixels are spread round it.
    /// </summary>
    public static ArrangementPath CreateCircle(int pixelsCount, double centerX, double centerY, double canvasWidth, double canvasHeight)
    {
        // A canvas without a size counts as square.
        var aspectRatio = canvasWidth > 0 && canvasHeight > 0
            ? canvasWidth / canvasHeight
            : 1.0;

        return new ArrangementPath
        {
            Type = PathType.Circle,
            Transform = new ArrangementTransform { CenterX = centerX, CenterY = centerY },
            AspectRatio = aspectRatio,
        };
    }

    /// <summary>
    /// A grid for the selected pixels, given one fixture id per pixel in selection order. Pixels
    /// of one fixture that follow each other make one row, so 4 strips of 10 pixels give 4 rows
    /// of 10 columns. A selection from a single fixture is laid out as a near-square grid
    /// instead: 10 pixels give 4 columns and 3 rows. The grid is centred on the canvas (the
    /// transform's default centre) with the default wiring.
    /// </summary>
    public static ArrangementPath CreateGrid(Guid[] pixelWirings)
    {
        var runs = new List<int>();
        for (var i = 0; i < pixelWirings.Length; i++)
        {
            if (i == 0 || pixelWirings[i] != pixelWirings[i - 1])
                runs.Add(0);
            runs[^1]++;
        }

        uint columnCount;
        uint rowCount;
        if (runs.Count > 1)
        {
            rowCount = (uint)runs.Count;
            columnCount = 0;
            foreach (var run in runs)
                columnCount = Math.Max(columnCount, (uint)run);
        }
        else
        {
            var pixelsCount = Math.Max(1, pixelWirings.Length);
            columnCount = (uint)Math.Ceiling(Math.Sqrt(pixelsCount));
            rowCount = (uint)Math.Ceiling(pixelsCount / (double)columnCount);
        }

        // Spacing in whole percent of the canvas, at least 1 %: 10 columns give 5 %. A grid too
        // large for the canvas is scaled down by GridPathLayout.FitToCanvas.
        var longerSide = Math.Max(columnCount, rowCount);
        var spacingPercent = Math.Max(1.0, Math.Floor(GridSpanPercent / longerSide));
        var spacing = spacingPercent / 100.0;

        return new ArrangementPath
        {
            Type = PathType.Grid,
            ColumnCount = columnCount,
            RowCount = rowCount,
            ColumnSpacing = spacing,
            RowSpacing = spacing,
            Wiring = GridWiring.Default,
        };
    }
}
