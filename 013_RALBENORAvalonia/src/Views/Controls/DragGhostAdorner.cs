/*
 * Sizes and draws a drag preview made of rounded bars laid over cell geometry. The static
 * constructor splits the properties into those that force a new measure and those that only force
 * a redraw. MeasureOverride and Render use the same row arithmetic through RowColumns and
 * FirstColumn, so the measured size and the first drawn piece agree. Render then splits the cell
 * count into one piece per row, and only the first piece carries the badge and the name.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// The ghost drawn on a canvas while a fixture is dragged over a channel or universe grid: a bar
/// of <see cref="UniverseCount"/> cells in the fixture's colour with its name and a badge. Loose,
/// it is one row long; snapped, it starts at <see cref="StartColumn"/> and wraps at
/// <see cref="GridColumns"/> the way the grid does. It turns red where it cannot land.
/// </summary>
public class DragGhostAdorner : Control
{
    /// <summary>
    /// Drawn in white on one line, trimmed with an ellipsis, at the bottom-left of the first piece;
    /// a null or empty value draws no name.
    /// </summary>
    public static readonly StyledProperty<string?> DeviceNameProperty =
        AvaloniaProperty.Register<DragGhostAdorner, string?>(nameof(DeviceName));

    /// <summary>How many cells the ghost covers.</summary>
    public static readonly StyledProperty<int> UniverseCountProperty =
        AvaloniaProperty.Register<DragGhostAdorner, int>(nameof(UniverseCount), 1);

    /// <summary>
    /// Chooses the badge text: UniverseChannel shows StartChannel, and any other value shows
    /// UniverseCount.
    /// </summary>
    public static readonly StyledProperty<GhostBadgeMode> BadgeModeProperty =
        AvaloniaProperty.Register<DragGhostAdorner, GhostBadgeMode>(nameof(BadgeMode));

    /// <summary>The 1-based start the ghost would land on.</summary>
    public static readonly StyledProperty<int> StartChannelProperty =
        AvaloniaProperty.Register<DragGhostAdorner, int>(nameof(StartChannel), 1);

    /// <summary>
    /// Fill of a valid ghost; a null value falls back to gray, and an invalid ghost ignores it.
    /// </summary>
    public static readonly StyledProperty<IBrush?> BarBrushProperty =
        AvaloniaProperty.Register<DragGhostAdorner, IBrush?>(nameof(BarBrush));

    /// <summary>
    /// CellWidth plus CellGap gives Pitch, the horizontal step per cell; with the defaults that is
    /// 42 + 4 = 46.
    /// </summary>
    public static readonly StyledProperty<double> CellWidthProperty =
        AvaloniaProperty.Register<DragGhostAdorner, double>(nameof(CellWidth), 42);

    public static readonly StyledProperty<double> CellGapProperty =
        AvaloniaProperty.Register<DragGhostAdorner, double>(nameof(CellGap), 4);

    /// <summary>
    /// Height of every piece; in loose mode it is also the row step, together with CellGap.
    /// </summary>
    public static readonly StyledProperty<double> BarHeightProperty =
        AvaloniaProperty.Register<DragGhostAdorner, double>(nameof(BarHeight), 42);

    /// <summary>Space left free around the bar inside each cell.</summary>
    public static readonly StyledProperty<double> InsetProperty =
        AvaloniaProperty.Register<DragGhostAdorner, double>(nameof(Inset));

    public static readonly StyledProperty<bool> IsValidProperty =
        AvaloniaProperty.Register<DragGhostAdorner, bool>(nameof(IsValid), true);

    /// <summary>
    /// Loose layout puts every cell in one row from the origin; snapped layout starts at
    /// StartColumn and wraps at GridColumns.
    /// </summary>
    public static readonly StyledProperty<bool> IsSnappedProperty =
        AvaloniaProperty.Register<DragGhostAdorner, bool>(nameof(IsSnapped));

    /// <summary>The grid column of the first cell while snapped.</summary>
    public static readonly StyledProperty<int> StartColumnProperty =
        AvaloniaProperty.Register<DragGhostAdorner, int>(nameof(StartColumn));

    /// <summary>Columns of the grid; a snapped ghost wraps after the last one.</summary>
    public static readonly StyledProperty<int> GridColumnsProperty =
        AvaloniaProperty.Register<DragGhostAdorner, int>(nameof(GridColumns), int.MaxValue);

    /// <summary>Row pitch of the grid while snapped.</summary>
    public static readonly StyledProperty<double> CellHeightWithGapProperty =
        AvaloniaProperty.Register<DragGhostAdorner, double>(nameof(CellHeightWithGap), 46);

    static DragGhostAdorner()
    {
        // Turned off so the ghost never catches pointer events during a drag; hit testing passes
        // to whatever lies beneath it.
        IsHitTestVisibleProperty.OverrideDefaultValue<DragGhostAdorner>(false);
        // Size and row layout depend on these, so they force a new measure; StartChannel and Inset
        // only change what is drawn inside the measured area, so they are in the redraw-only set
        // below.
        AffectsMeasure<DragGhostAdorner>(UniverseCountProperty, CellWidthProperty, CellGapProperty, BarHeightProperty,
            IsSnappedProperty, StartColumnProperty, GridColumnsProperty, CellHeightWithGapProperty);
        AffectsRender<DragGhostAdorner>(DeviceNameProperty, BadgeModeProperty, StartChannelProperty, BarBrushProperty,
            InsetProperty, IsValidProperty);
    }

    public string? DeviceName { get => GetValue(DeviceNameProperty); set => SetValue(DeviceNameProperty, value); }
    public int UniverseCount { get => GetValue(UniverseCountProperty); set => SetValue(UniverseCountProperty, value); }
    public GhostBadgeMode BadgeMode { get => GetValue(BadgeModeProperty); set => SetValue(BadgeModeProperty, value); }
    public int StartChannel { get => GetValue(StartChannelProperty); set => SetValue(StartChannelProperty, value); }
    public IBrush? BarBrush { get => GetValue(BarBrushProperty); set => SetValue(BarBrushProperty, value); }
    public double CellWidth { get => GetValue(CellWidthProperty); set => SetValue(CellWidthProperty, value); }
    public double CellGap { get => GetValue(CellGapProperty); set => SetValue(CellGapProperty, value); }
    public double BarHeight { get => GetValue(BarHeightProperty); set => SetValue(BarHeightProperty, value); }
    public double Inset { get => GetValue(InsetProperty); set => SetValue(InsetProperty, value); }
    public bool IsValid { get => GetValue(IsValidProperty); set => SetValue(IsValidProperty, value); }
    public bool IsSnapped { get => GetValue(IsSnappedProperty); set => SetValue(IsSnappedProperty, value); }
    public int StartColumn { get => GetValue(StartColumnProperty); set => SetValue(StartColumnProperty, value); }
    public int GridColumns { get => GetValue(GridColumnsProperty); set => SetValue(GridColumnsProperty, value); }
    public double CellHeightWithGap { get => GetValue(CellHeightWithGapProperty); set => SetValue(CellHeightWithGapProperty, value); }

    private double Pitch => CellWidth + CellGap;

    /// <summary>Columns a row of the ghost may use: all of them loose, the grid's from the start column snapped.</summary>
    private int RowColumns => IsSnapped ? Math.Max(1, GridColumns) : Math.Max(1, UniverseCount);

    /// <summary>
    /// StartColumn is clamped into the row, so a value past the last column starts the ghost in the
    /// last column rather than leaving the first row empty; loose mode always starts at column 0.
    /// </summary>
    private int FirstColumn => IsSnapped ? Math.Clamp(StartColumn, 0, RowColumns - 1) : 0;

    protected override Size MeasureOverride(Size availableSize)
    {
        var count = Math.Max(1, UniverseCount);
        var columns = RowColumns;
        var first = FirstColumn;
        // Ceiling of (first + count) / columns. Example: 8 columns, start column 6 and 5 cells
        // give (6 + 5 + 7) / 8 = 2 rows. In loose mode columns equals count and first is 0, so the
        // result is always 1.
        var rows = (first + count + columns - 1) / columns;
        // With a wrap, the width runs from the start column to the grid's right edge (8 − 6 = 2
        // columns in the example); without a wrap it is just the cell count.
        var usedColumns = rows > 1 ? columns - first : count;
        var rowPitch = IsSnapped ? CellHeightWithGap : BarHeight + CellGap;
        // The width drops one trailing gap: 2 × 46 − 4 = 88 with the defaults. The height stacks
        // full row steps above the last bar: (2 − 1) × 46 + 42 = 88. Max(0, …) keeps both values
        // from going negative.
        return new Size(Math.Max(0, usedColumns * Pitch - CellGap), Math.Max(0, (rows - 1) * rowPitch + BarHeight));
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // An invalid ghost is always IndianRed with a red outline, whatever BarBrush holds.
        var fill = IsValid ? BarBrush ?? Brushes.Gray : Brushes.IndianRed;
        var pen = new Pen(IsValid ? Brushes.White : Brushes.Red, 1);
        var columns = RowColumns;
        var column = FirstColumn;
        var rowPitch = IsSnapped ? CellHeightWithGap : BarHeight + CellGap;
        // At least one cell is drawn even when UniverseCount is zero or negative, which matches
        // the measure.
        var left = Math.Max(1, UniverseCount);
        var row = 0;
        Rect? firstPiece = null;
        while (left > 0)
        {
            // column always stays below columns, so inRow is at least 1 and the loop always ends.
            // In the example, the first piece takes 2 cells and the second piece takes the
            // remaining 3.
            var inRow = Math.Min(left, columns - column);
            // Drawn relative to the ghost's own origin, which the page places on the start cell.
            var x = (column - FirstColumn) * Pitch;
            // Wrapped rows restart at column 0, so their x is negative. In the example the second
            // piece starts at (0 − 6) × 46 = −276, left of the origin and outside the measured
            // width. Each piece is inset by Inset on all sides and has corners rounded by 4.
            var rect = new Rect(x, row * rowPitch, inRow * Pitch - CellGap, BarHeight).Deflate(Inset);
            context.DrawRectangle(fill, pen, rect, 4, 4);
            // Only the first piece, on the start row, is kept for the badge and the name.
            firstPiece ??= rect;
            left -= inRow;
            column = 0;
            row++;
        }

        if (firstPiece is not { } bar)
        {
            return;
        }
        var badge = BadgeMode switch
        {
            GhostBadgeMode.UniverseChannel => StartChannel.ToString(CultureInfo.CurrentCulture),
            _ => UniverseCount.ToString(CultureInfo.CurrentCulture)
        };
        var badgeText = new FormattedText(badge, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, 10, Brushes.White);
        // The badge sits in the top-right corner: its right edge is 2 px inside the piece and its
        // top is 2 px below the piece's top.
        var badgeRect = new Rect(bar.Right - badgeText.Width - 8, bar.Y + 2, badgeText.Width + 6, badgeText.Height + 2);
        // A piece too narrow to hold the badge right of its own left edge gets no badge at all.
        if (badgeRect.X > bar.X)
        {
            context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.5), null, badgeRect, 3, 3);
            context.DrawText(badgeText, new Point(badgeRect.X + 3, badgeRect.Y + 1));
        }
        if (!string.IsNullOrEmpty(DeviceName))
        {
            // The name can run up to the badge's left edge when a badge was drawn, otherwise up to
            // the piece's right edge, less bar.X and a further 8. The floor of 1 keeps the width
            // positive on a tiny piece.
            var name = new FormattedText(DeviceName, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                Typeface.Default, 11, Brushes.White)
            {
                MaxTextWidth = Math.Max(1, (badgeRect.X > bar.X ? badgeRect.X : bar.Right) - bar.X - 8),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            // Bottom-aligned 4 px above the piece's lower edge and 4 px in from its left edge.
            context.DrawText(name, new Point(bar.X + 4, bar.Bottom - name.Height - 4));
        }
    }
}
