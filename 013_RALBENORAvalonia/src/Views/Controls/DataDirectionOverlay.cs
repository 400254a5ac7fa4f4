/*
 * Draws arrows on an Avalonia control between the selected and visible LEDs of a LedPixelStore,
 * following the store's array order. The arrow geometry is cached in _geometry and rebuilt inside
 * Render only when _geometryDirty is set. The pen is cached separately and dropped only when the
 * brush or thickness changes. OnPropertyChanged sees only property changes, so edits inside the
 * same store object reach the drawing only through Invalidate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Data.Models.LedMapping;
using System;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// LED 行順オーバーレイ。<see cref="LedPixelStore"/> の配列順で、**選択かつ可視**な LED を矢印
/// <c>---></c> で順に結んで描画する。
/// </summary>
public class DataDirectionOverlay : Control
{
    /// <summary>矢印を描く LED 間距離の下限（LED が重なった場合の回避）。</summary>
    private const double MinSegmentLength = 3;

    public static readonly StyledProperty<IBrush?> StrokeBrushProperty =
        AvaloniaProperty.Register<DataDirectionOverlay, IBrush?>(nameof(StrokeBrush),
            new SolidColorBrush(Color.FromRgb(0, 200, 255)));

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<DataDirectionOverlay, double>(nameof(StrokeThickness), 1.5);

    /// <summary>矢印先端の長さ（px）。</summary>
    public static readonly StyledProperty<double> ArrowHeadSizeProperty =
        AvaloniaProperty.Register<DataDirectionOverlay, double>(nameof(ArrowHeadSize), 6.0);

    /// <summary>LED 描画幅。LED の中心を求めるために使う。</summary>
    public static readonly StyledProperty<double> LedWidthProperty =
        AvaloniaProperty.Register<DataDirectionOverlay, double>(nameof(LedWidth), 12.0);

    /// <summary>true で矢印を描画する。</summary>
    public static readonly StyledProperty<bool> IsOverlayEnabledProperty =
        AvaloniaProperty.Register<DataDirectionOverlay, bool>(nameof(IsOverlayEnabled), false);

    /// <summary>描画元の LED 配列。</summary>
    public static readonly StyledProperty<LedPixelStore?> PixelStoreProperty =
        AvaloniaProperty.Register<DataDirectionOverlay, LedPixelStore?>(nameof(PixelStore));

    public IBrush? StrokeBrush
    {
        get => GetValue(StrokeBrushProperty);
        set => SetValue(StrokeBrushProperty, value);
    }

    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public double ArrowHeadSize
    {
        get => GetValue(ArrowHeadSizeProperty);
        set => SetValue(ArrowHeadSizeProperty, value);
    }

    public double LedWidth
    {
        get => GetValue(LedWidthProperty);
        set => SetValue(LedWidthProperty, value);
    }

    public bool IsOverlayEnabled
    {
        get => GetValue(IsOverlayEnabledProperty);
        set => SetValue(IsOverlayEnabledProperty, value);
    }

    public LedPixelStore? PixelStore
    {
        get => GetValue(PixelStoreProperty);
        set => SetValue(PixelStoreProperty, value);
    }

    static DataDirectionOverlay()
    {
        // AffectsRender only schedules a repaint; OnPropertyChanged decides whether the geometry
        // or the pen cache is discarded.
        AffectsRender<DataDirectionOverlay>(
            StrokeBrushProperty, StrokeThicknessProperty,
            ArrowHeadSizeProperty, LedWidthProperty, IsOverlayEnabledProperty, PixelStoreProperty);
    }

    private StreamGeometry? _geometry;
    private Pen? _pen;
    /// <summary>
    /// Starts true so the first Render builds the geometry.
    /// </summary>
    private bool _geometryDirty = true;

    /// <summary>ジオメトリを明示的に再構築させる。</summary>
    public void Invalidate()
    {
        _geometryDirty = true;
        // While disabled no repaint is requested, but the dirty flag stays set, so the next
        // enabled Render rebuilds.
        if (IsOverlayEnabled) InvalidateVisual();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        var p = change.Property;
        // Bounds is included because LED centers are computed from the canvas size. Stroke
        // properties are left out because they change only the pen, not the geometry.
        if (p == ArrowHeadSizeProperty
            || p == LedWidthProperty
            || p == IsOverlayEnabledProperty
            || p == PixelStoreProperty
            || p == BoundsProperty)
        {
            _geometryDirty = true;
        }
        else if (p == StrokeBrushProperty || p == StrokeThicknessProperty)
        {
            // Cleared here and rebuilt lazily on the next Render.
            _pen = null;
        }
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var store = PixelStore;
        // Returning here leaves _geometryDirty untouched, so no rebuild work happens while the
        // overlay is off or the store is empty.
        if (!IsOverlayEnabled || store is null || store.Count == 0)
            return;

        if (_geometryDirty)
        {
            var canvasSize = LedCanvasSpace.GetCanvasSize(Bounds.Size);
            // A zero-area canvas caches null and clears the flag, so nothing is drawn until a
            // later property change or Invalidate call marks the geometry dirty again.
            _geometry = (canvasSize.Width > 0 && canvasSize.Height > 0)
                ? BuildGeometry(
                    store, canvasSize, LedCanvasSpace.GetLedSize(LedWidth), ArrowHeadSize)
                : null;
            _geometryDirty = false;
        }

        if (_geometry is null)
            return;

        // Round caps and joins keep the ends of the shaft and the arrowhead tip smooth.
        _pen ??= new Pen(StrokeBrush, StrokeThickness, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);

        // Fill is null because every figure is opened unfilled and only stroked.
        context.DrawGeometry(null, _pen, _geometry);
    }

    /// <summary>
    /// 選択かつ可視な LED を配列順に、前の LED の中心から次の LED の中心へ矢印で結ぶ Geometry を構築する。
    /// 矢印が 1 本もなければ null を返す。
    /// </summary>
    internal static StreamGeometry? BuildGeometry(
        LedPixelStore store,
        Size canvasSize,
        int ledSize,
        double headSize)
    {
        var pixels = store.Pixels;
        var count = store.Count;

        var geometry = new StreamGeometry();
        var appended = 0;
        Point prevCenter = default;
        var hasPrev = false;

        using (var sgc = geometry.Open())
        {
            for (var i = 0; i < count; i++)
            {
                ref readonly var pixel = ref pixels[i];
                // Skipped LEDs do not break the chain. If A is selected, B is hidden and C is
                // selected, one arrow runs from A to C.
                if (!pixel.IsSelected || !pixel.IsVisible) continue;

                var center = LedCanvasSpace.GetLedCenter(pixel.X, pixel.Y, canvasSize, ledSize);
                if (hasPrev)
                {
                    // prevCenter is advanced even when the segment is too short, so the next arrow
                    // starts from this LED rather than an earlier one.
                    if (AppendArrow(sgc, prevCenter, center, headSize))
                        appended++;
                }

                prevCenter = center;
                hasPrev = true;
            }
        }

        // Returns null when fewer than two LEDs qualify or when every segment was shorter than
        // MinSegmentLength.
        return appended == 0 ? null : geometry;
    }

    /// <summary>
    /// `from` → `to` の矢印を追加する。距離が <see cref="MinSegmentLength"/> 未満なら何もせず false を返す。
    /// </summary>
    private static bool AppendArrow(StreamGeometryContext sgc, Point from, Point to, double headSize)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);

        // Overlapping or near-overlapping LEDs (under 3 px apart) get neither a shaft nor a head.
        if (len < MinSegmentLength) return false;

        // 始点 → 終点の線分
        sgc.BeginFigure(from, false);
        sgc.LineTo(to);
        sgc.EndFigure(false);

        // 線分が短すぎるときは矢じりを描かない
        if (len >= headSize * 1.5)
        {
            var ux = dx / len;
            var uy = dy / len;
            var midX = (from.X + to.X) * 0.5;
            var midY = (from.Y + to.Y) * 0.5;
            // The tip sits half a head length past the midpoint, so the head is centered on the
            // segment. For (0,0)→(20,0) with size 6: mid (10,0), tip (13,0), wing base (7,0).
            var arrowBase = new Point(midX + ux * headSize * 0.5, midY + uy * headSize * 0.5);
            var wingShiftX = arrowBase.X - ux * headSize;
            var wingShiftY = arrowBase.Y - uy * headSize;

            // 線分の中点付近に矢じりを描く
            var wingHalf = headSize * 0.6;
            // (-uy, ux) is the unit normal. Continuing the example, the wings are (7,3.6) and
            // (7,-3.6), joined through the tip as one open polyline.
            sgc.BeginFigure(new Point(wingShiftX - uy * wingHalf, wingShiftY + ux * wingHalf), false);
            sgc.LineTo(arrowBase);
            sgc.LineTo(new Point(wingShiftX + uy * wingHalf, wingShiftY - ux * wingHalf));
            sgc.EndFigure(false);
        }

        return true;
    }
}
