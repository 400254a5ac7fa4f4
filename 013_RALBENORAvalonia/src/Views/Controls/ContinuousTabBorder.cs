/*
 * Draws one open stroke along the bottom of the control; when a tab range is given, the stroke
 * climbs around that range with concave arcs at the baseline and rounded arcs at the top. An
 * optional closed fill traces the same outline down to the bottom edge. Both shapes are kept in
 * StreamGeometry fields. Render rebuilds them only after a shape-affecting property has set the
 * dirty flag, while brush values are copied onto a reused pen on every render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Tab-strip border line drawn along the bottom edge: it rises around the active tab,
/// with inverted corners where it leaves the baseline and rounded corners at the tab's top.
///
/// The active tab's interior can be filled with <see cref="TabFill"/>.
/// </summary>
public class ContinuousTabBorder : Control
{
  /// <summary>
  /// X of the active tab's left edge, in this control's coordinates. The path is drawn half a
  /// stroke inside it, so the stroke's outer edge lines up with this value.
  /// </summary>
  public static readonly StyledProperty<double> TabLeftProperty =
    AvaloniaProperty.Register<ContinuousTabBorder, double>(nameof(TabLeft));

  public static readonly StyledProperty<double> TabRightProperty =
    AvaloniaProperty.Register<ContinuousTabBorder, double>(nameof(TabRight));

  /// <summary>
  /// Y of the tab's top edge, moved down by half a stroke in the same way.
  /// </summary>
  public static readonly StyledProperty<double> TabTopProperty =
    AvaloniaProperty.Register<ContinuousTabBorder, double>(nameof(TabTop));

  /// <summary>
  /// Radius of both baseline corners. The baseline stops this far outside each tab edge before
  /// curving up, so the shape reaches InvertedRadius beyond TabLeft and TabRight.
  /// </summary>
  public static readonly StyledProperty<double> InvertedRadiusProperty =
    AvaloniaProperty.Register<ContinuousTabBorder, double>(nameof(InvertedRadius), 6);

  public static readonly StyledProperty<double> TopRadiusProperty =
    AvaloniaProperty.Register<ContinuousTabBorder, double>(nameof(TopRadius), 6);

  public static readonly StyledProperty<IBrush?> StrokeBrushProperty =
    AvaloniaProperty.Register<ContinuousTabBorder, IBrush?>(nameof(StrokeBrush));

  /// <summary>
  /// Also moves the geometry, because every coordinate is inset by half of this width, so it marks
  /// the shape dirty as well as repainting.
  /// </summary>
  public static readonly StyledProperty<double> StrokeWidthProperty =
    AvaloniaProperty.Register<ContinuousTabBorder, double>(nameof(StrokeWidth), 2);

  /// <summary>
  /// When false, only a flat baseline is drawn and there is no fill.
  /// </summary>
  public static readonly StyledProperty<bool> HasActiveTabProperty =
    AvaloniaProperty.Register<ContinuousTabBorder, bool>(nameof(HasActiveTab));

  public static readonly StyledProperty<IBrush?> TabFillProperty =
    AvaloniaProperty.Register<ContinuousTabBorder, IBrush?>(nameof(TabFill));

  static ContinuousTabBorder()
  {
    // Bounds is listed so a resize repaints; OnPropertyChanged separately marks the cached shape
    // dirty for the same change.
    AffectsRender<ContinuousTabBorder>(TabLeftProperty, TabRightProperty, TabTopProperty,
      InvertedRadiusProperty, TopRadiusProperty, StrokeBrushProperty, StrokeWidthProperty,
      HasActiveTabProperty, TabFillProperty, BoundsProperty);
  }

  public double TabLeft
  {
    get => GetValue(TabLeftProperty);
    set => SetValue(TabLeftProperty, value);
  }

  public double TabRight
  {
    get => GetValue(TabRightProperty);
    set => SetValue(TabRightProperty, value);
  }

  public double TabTop
  {
    get => GetValue(TabTopProperty);
    set => SetValue(TabTopProperty, value);
  }

  public double InvertedRadius
  {
    get => GetValue(InvertedRadiusProperty);
    set => SetValue(InvertedRadiusProperty, value);
  }

  public double TopRadius
  {
    get => GetValue(TopRadiusProperty);
    set => SetValue(TopRadiusProperty, value);
  }

  public IBrush? StrokeBrush
  {
    get => GetValue(StrokeBrushProperty);
    set => SetValue(StrokeBrushProperty, value);
  }

  public double StrokeWidth
  {
    get => GetValue(StrokeWidthProperty);
    set => SetValue(StrokeWidthProperty, value);
  }

  public bool HasActiveTab
  {
    get => GetValue(HasActiveTabProperty);
    set => SetValue(HasActiveTabProperty, value);
  }

  public IBrush? TabFill
  {
    get => GetValue(TabFillProperty);
    set => SetValue(TabFillProperty, value);
  }

  /// <summary>
  /// Starts true so the first Render builds the geometry.
  /// </summary>
  private bool _geometryDirty = true;

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);

    // StrokeBrush and TabFill are left out because they change only paint, not shape.
    if (change.Property == TabLeftProperty || change.Property == TabRightProperty ||
        change.Property == TabTopProperty || change.Property == InvertedRadiusProperty ||
        change.Property == TopRadiusProperty || change.Property == StrokeWidthProperty ||
        change.Property == HasActiveTabProperty || change.Property == BoundsProperty)
    {
      _geometryDirty = true;
    }
  }

  private void RebuildGeometry()
  {
    var width = Bounds.Width;
    var height = Bounds.Height;

    // With no area, both shapes are dropped. The dirty flag stays set, so the next Render tries
    // again.
    if (width <= 0 || height <= 0)
    {
      _borderGeometry = null;
      _fillGeometry = null;
      return;
    }

    var scale = VisualRoot?.RenderScaling ?? 1.0;
    // Rounds to the device pixel grid. At scale 1.5, 10.4 becomes Round(15.6) / 1.5 = 16 / 1.5 ≈
    // 10.667, which keeps the stroke crisp.
    double Snap(double v) => System.Math.Round(v * scale) / scale;

    var halfStrokeWidth = StrokeWidth * 0.5;
    // Centre of the baseline stroke. Height 30 and stroke 2 give 29, so the stroke covers 28 to
    // 30, inside the bounds.
    var yBottom = Snap(height - halfStrokeWidth);

    // No active tab, or an empty or reversed range, gives a straight line across the full width.
    if (!HasActiveTab || TabRight <= TabLeft)
    {
      _fillGeometry = null;
      _borderGeometry = new StreamGeometry();

      using (var ctx = _borderGeometry.Open())
      {
        ctx.BeginFigure(new Point(0, yBottom), false);
        ctx.LineTo(new Point(width, yBottom));
        ctx.EndFigure(false);
      }

      return;
    }

    var invertedRadius = InvertedRadius;
    var topRadius = TopRadius;
    // TabLeft 20 with stroke 2 gives xLeft 21.
    var xLeft = Snap(TabLeft + halfStrokeWidth);
    var xRight = Snap(TabRight - halfStrokeWidth);
    var yTabTop = Snap(TabTop + halfStrokeWidth);

    var invertedRadiusSize = new Size(invertedRadius, invertedRadius);
    var topRadiusSize = new Size(topRadius, topRadius);

    _borderGeometry = new StreamGeometry();
    using (var ctx = _borderGeometry.Open())
    {
      ctx.BeginFigure(new Point(0, yBottom), false);

      ctx.LineTo(new Point(xLeft - invertedRadius, yBottom));
      // A counter-clockwise sweep bends the corner outward, away from the tab (the inverted
      // corner). The clockwise arcs below round the tab's top corners.
      ctx.ArcTo(new Point(xLeft, yBottom - invertedRadius), invertedRadiusSize, 0, false, SweepDirection.CounterClockwise);

      ctx.LineTo(new Point(xLeft, yTabTop + topRadius));
      ctx.ArcTo(new Point(xLeft + topRadius, yTabTop), topRadiusSize, 0, false, SweepDirection.Clockwise);

      ctx.LineTo(new Point(xRight - topRadius, yTabTop));
      ctx.ArcTo(new Point(xRight, yTabTop + topRadius), topRadiusSize, 0, false, SweepDirection.Clockwise);

      ctx.LineTo(new Point(xRight, yBottom - invertedRadius));
      ctx.ArcTo(new Point(xRight + invertedRadius, yBottom), invertedRadiusSize, 0, false, SweepDirection.CounterClockwise);

      ctx.LineTo(new Point(width, yBottom));
      ctx.EndFigure(false);
    }

    // The fill repeats the border path but is closed and starts at the full height, below the
    // baseline stroke's centre, so it also covers the strip under the stroke.
    _fillGeometry = new StreamGeometry();
    using (var ctx = _fillGeometry.Open())
    {
      ctx.BeginFigure(new Point(xLeft - invertedRadius, height), true);
      ctx.LineTo(new Point(xLeft - invertedRadius, yBottom));
      ctx.ArcTo(new Point(xLeft, yBottom - invertedRadius), invertedRadiusSize, 0, false, SweepDirection.CounterClockwise);
      ctx.LineTo(new Point(xLeft, yTabTop + topRadius));
      ctx.ArcTo(new Point(xLeft + topRadius, yTabTop), topRadiusSize, 0, false, SweepDirection.Clockwise);
      ctx.LineTo(new Point(xRight - topRadius, yTabTop));
      ctx.ArcTo(new Point(xRight, yTabTop + topRadius), topRadiusSize, 0, false, SweepDirection.Clockwise);
      ctx.LineTo(new Point(xRight, yBottom - invertedRadius));
      ctx.ArcTo(new Point(xRight + invertedRadius, yBottom), invertedRadiusSize, 0, false, SweepDirection.CounterClockwise);
      ctx.LineTo(new Point(xRight + invertedRadius, height));
      ctx.EndFigure(true);
    }

    // Cleared only after a full tab build.
    _geometryDirty = false;
  }

  private StreamGeometry? _borderGeometry;
  private StreamGeometry? _fillGeometry;
  private Pen? _pen;

  public override void Render(DrawingContext context)
  {
    // Without a stroke brush nothing is drawn, not even the fill.
    if (StrokeBrush == null) return;

    if (_geometryDirty) RebuildGeometry();

    // The pen is created once; brush and thickness are copied onto it every render, so a brush
    // change needs no geometry rebuild.
    _pen ??= new Pen(StrokeBrush, StrokeWidth);
    _pen.Brush = StrokeBrush;
    _pen.Thickness = StrokeWidth;

    // The fill is drawn before the border so the stroke paints over the fill's edge.
    if (_fillGeometry != null && TabFill != null)
    {
      context.DrawGeometry(TabFill, null, _fillGeometry);
    }

    if (_borderGeometry != null)
    {
      context.DrawGeometry(null, _pen, _borderGeometry);
    }
  }
}
