using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Draws the LED points of the mapping canvas: each visible pixel as a square of its colour at
/// its canvas position; selected pixels outlined, hovered ones with a thicker outline, and a
/// per-pixel border colour where one is given. It takes no pointer input itself.
/// </summary>
public class LedPixelOverlay : Control
{
    public static readonly StyledProperty<double> LedWidthProperty =
        AvaloniaProperty.Register<LedPixelOverlay, double>(nameof(LedWidth), 12.0);

    public static readonly StyledProperty<IBrush?> SelectionBrushProperty =
        AvaloniaProperty.Register<LedPixelOverlay, IBrush?>(nameof(SelectionBrush), Brushes.White);

    private LedPixelData[] _pixels = [];
    private int _count;
    private uint[]? _borderColors;

    static LedPixelOverlay()
    {
        AffectsRender<LedPixelOverlay>(LedWidthProperty, SelectionBrushProperty);
        IsHitTestVisibleProperty.OverrideDefaultValue<LedPixelOverlay>(false);
    }

    public double LedWidth
    {
        get => GetValue(LedWidthProperty);
        set => SetValue(LedWidthProperty, value);
    }

    public IBrush? SelectionBrush
    {
        get => GetValue(SelectionBrushProperty);
        set => SetValue(SelectionBrushProperty, value);
    }

    /// <summary>The pixels to draw: the first <paramref name="count"/> of the store's own buffer, read at each render.</summary>
    public void SetPixels(LedPixelData[] pixels, int count)
    {
        _pixels = pixels ?? [];
        _count = Math.Clamp(count, 0, _pixels.Length);
        InvalidateVisual();
    }

    /// <summary>An ARGB border colour per pixel index (0 for none), or null for the selection outlines only.</summary>
    public void SetPerPixelBorderColors(uint[]? colors)
    {
        _borderColors = colors;
        InvalidateVisual();
    }

    /// <summary>
    /// The editor's grid, drawn under the pixels: its lines split the whole overlay into
    /// <paramref name="columns"/> by <paramref name="rows"/> cells, so each crossing is a point
    /// that the editor's snap to grid lands a pixel's centre on.
    /// </summary>
    public void SetGrid(bool show, uint columns, uint rows, IBrush? brush)
    {
        _showGrid = show;
        _gridColumns = columns;
        _gridRows = rows;
        _gridBrush = brush;
        InvalidateVisual();
    }

    private bool _showGrid;
    private uint _gridColumns;
    private uint _gridRows;
    private IBrush? _gridBrush;

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (_showGrid && _gridColumns > 0 && _gridRows > 0)
        {
            var gridPen = new Pen(_gridBrush ?? Brushes.White, 1);
            for (var column = 0; column <= _gridColumns; column++)
            {
                var x = Bounds.Width * column / _gridColumns;
                context.DrawLine(gridPen, new Point(x, 0), new Point(x, Bounds.Height));
            }
            for (var row = 0; row <= _gridRows; row++)
            {
                var y = Bounds.Height * row / _gridRows;
                context.DrawLine(gridPen, new Point(0, y), new Point(Bounds.Width, y));
            }
        }

        var canvasSize = LedCanvasSpace.GetCanvasSize(Bounds.Size);
        if (_count == 0 || canvasSize.Width <= 0 || canvasSize.Height <= 0)
            return;

        var ledSize = LedCanvasSpace.GetLedSize(LedWidth);
        var selectedPen = new Pen(SelectionBrush, LedCanvasSpace.BorderThickness);
        var hoverPen = new Pen(SelectionBrush, LedCanvasSpace.HoverBorderThickness);
        for (var i = 0; i < _count; i++)
        {
            ref readonly var pixel = ref _pixels[i];
            if (!pixel.IsVisible)
                continue;

            var (x, y) = LedCanvasSpace.GetLedOrigin(pixel.X, pixel.Y, canvasSize, ledSize);
            var rect = new Rect(x, y, ledSize, ledSize);
            var pen = pixel.IsHover ? hoverPen
                : _borderColors is { } borders && i < borders.Length && borders[i] != 0
                    ? new Pen(new SolidColorBrush(Color.FromUInt32(borders[i])), LedCanvasSpace.BorderThickness)
                : pixel.IsSelected ? selectedPen
                : null;
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(pixel.R, pixel.G, pixel.B)), pen, rect);
        }
    }
}
