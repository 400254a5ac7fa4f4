using System;
using System.Collections.Generic;
using RALBENOR.Data.Enums;
using System.Collections.Immutable;

namespace RALBENOR.Data.Models.State.LedMapping;

/// <summary>
/// Describes one LED path shape, its placement in the layout, and its grid sizing and wiring.
/// </summary>
public sealed record ArrangementPath
{
    public PathType Type { get; init; }
    public ImmutableList<PathControlPoint> ControlPoints { get; init; } = ImmutableList<PathControlPoint>.Empty;
    public ArrangementTransform Transform { get; init; } = new();
    public global::Avalonia.Matrix CanvasTransform { get; init; } = global::Avalonia.Matrix.Identity;
    public double AspectRatio { get; init; } = 1.0;
    public double Radius { get; init; } = 0.25;
    public uint ColumnCount { get; init; }
    public uint RowCount { get; init; }
    public double LineSpacing { get; init; } = 1.0;
    public double ColumnSpacing { get; init; }
    public double RowSpacing { get; init; }
    /// <summary>How the LEDs are wired to the device.</summary>
    public GridWiring Wiring { get; init; } = GridWiring.Default;
    /// <summary>Uniform scale that makes the drawn shape fit the layout box on both axes.</summary>
    public double FitScale { get; init; } = 1.0;

    /// <summary>Maps a point from layout space to canvas space.</summary>
    public global::Avalonia.Point ToCanvas(global::Avalonia.Point layoutPoint)
    {
        // The canvas matrix is applied about the transform centre, not the origin, so rotation and
        // scale pivot around CenterX and CenterY.
        var c = CanvasTransform.Transform(new global::Avalonia.Point(layoutPoint.X - Transform.CenterX, layoutPoint.Y - Transform.CenterY));
        return new global::Avalonia.Point(Transform.CenterX + c.X, Transform.CenterY + c.Y);
    }

    /// <summary>Maps a point from canvas space back to layout space. Fails if the transform is singular.</summary>
    public bool TryToLayout(global::Avalonia.Point canvasPoint, out global::Avalonia.Point layoutPoint)
    {
        // A singular matrix, such as one with zero scale, has no inverse, so no layout point can
        // be recovered.
        if (!CanvasTransform.TryInvert(out var inverse))
        {
            layoutPoint = default;
            return false;
        }

        // This mirrors ToCanvas in reverse: shift to the centre, apply the inverse, then shift
        // back.
        var p = inverse.Transform(new global::Avalonia.Point(canvasPoint.X - Transform.CenterX, canvasPoint.Y - Transform.CenterY));
        layoutPoint = new global::Avalonia.Point(Transform.CenterX + p.X, Transform.CenterY + p.Y);
        return true;
    }
}

public sealed record ArrangementTransform
{
    /// <summary>
    /// Defaults put the pivot at the middle of a layout measured in 0 to 1 units.
    /// </summary>
    public double CenterX { get; init; } = 0.5;
    public double CenterY { get; init; } = 0.5;
    public double Rotation { get; init; } = 0.0;
}

/// <summary>
/// How the LEDs are wired to the device: which corner the first LED sits at, whether the lines
/// run as rows or columns, and whether alternate lines reverse direction.
/// </summary>
public readonly record struct GridWiring(GridCorner Start, GridAxis Axis, bool Serpentine)
{
    public static GridWiring Default { get; } = new(GridCorner.TopLeft, GridAxis.Rows, false);

    /// <summary>
    /// Holds all sixteen combinations of four corners, two axes and serpentine on or off, with each
    /// entry appearing once.
    /// </summary>
    public static IReadOnlyList<GridWiring> All { get; } = ImmutableArray.ToImmutableArray(new GridWiring[]
    {
        new(GridCorner.TopLeft, GridAxis.Rows, false),
        new(GridCorner.TopRight, GridAxis.Rows, false),
        new(GridCorner.TopLeft, GridAxis.Rows, true),
        new(GridCorner.TopRight, GridAxis.Rows, true),
        new(GridCorner.BottomLeft, GridAxis.Rows, false),
        new(GridCorner.BottomRight, GridAxis.Rows, false),
        new(GridCorner.BottomLeft, GridAxis.Rows, true),
        new(GridCorner.BottomRight, GridAxis.Rows, true),
        new(GridCorner.TopLeft, GridAxis.Columns, false),
        new(GridCorner.BottomLeft, GridAxis.Columns, false),
        new(GridCorner.TopLeft, GridAxis.Columns, true),
        new(GridCorner.BottomLeft, GridAxis.Columns, true),
        new(GridCorner.TopRight, GridAxis.Columns, false),
        new(GridCorner.BottomRight, GridAxis.Columns, false),
        new(GridCorner.TopRight, GridAxis.Columns, true),
        new(GridCorner.BottomRight, GridAxis.Columns, true),
    });

    public bool StartsRight => Start == GridCorner.TopRight || Start == GridCorner.BottomRight;
    public bool StartsBottom => Start == GridCorner.BottomLeft || Start == GridCorner.BottomRight;

    /// <summary>
    /// Where the LED at <paramref name="index"/> sits on the grid, with the
    /// corner start and serpentine already applied. <c>rows</c> and <c>columns</c> are the grid's
    /// dimensions. Returns <c>false</c> when the index is outside the grid.
    ///
    /// The wiring path is computed in canonical grid space (the grid as if it started top-left,
    /// with no mirroring) and the canonical cell is then mirrored into this
    /// wiring's corner. Because the two corner flags are independent, the four corners are the
    /// four combinations of mirroring horizontally and/or vertically.
    /// </summary>
    public bool TryGetCell(int index, uint rows, uint columns, out uint row, out uint column)
    {
        row = 0;
        column = 0;
        // Rejects negative indexes and empty grids. The product is taken in ulong, so rows *
        // columns cannot wrap; a 65536 x 65536 grid would overflow uint.
        if (index < 0 || rows == 0 || columns == 0 || (ulong)(uint)index >= (ulong)rows * columns)
            return false;

        // Along the line (the run direction) vs. within-line.
        bool byColumns = Axis == GridAxis.Columns;
        // A line runs along the wiring axis, so column wiring walks down a column and its length
        // is the row count.
        uint lineLength = byColumns ? rows : columns;
        uint line = (uint)index / lineLength;
        uint withinLine = (uint)index % lineLength;
        // Serpentine reverses every odd line, so on a 4-wide row grid index 5 is line 1, position
        // 1, reversed to position 2.
        if (Serpentine && line % 2 == 1)
            withinLine = lineLength - 1 - withinLine;

        uint canonicalRow = byColumns ? withinLine : line;
        uint canonicalColumn = byColumns ? line : withinLine;

        // Mirror into this wiring's corner.
        row = canonicalRow;
        column = canonicalColumn;
        // Corner flags mirror the canonical cell independently. For a 3x4 grid starting
        // bottom-right, canonical (0,0) becomes (2,3).
        if (StartsRight)
            column = columns - 1 - column;
        if (StartsBottom)
            row = rows - 1 - row;
        return true;
    }
}

public sealed record PathControlPoint
{
    public double X { get; init; }
    public double Y { get; init; }
}
