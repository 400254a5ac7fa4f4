/*
 * Draws a ring split into equal arcs, one for each non-null item of a bindable segment collection,
 * and turns presses and drags on the ring band into command calls that carry a segment index. Each
 * item is read by reflection into a cached list of render records. Render and hit testing both use
 * that list and the same geometry, so a clicked index matches the arc that was drawn. The cache is
 * dropped when Segments is replaced, when an observed collection raises a change, or when the
 * control is attached. The control never sets SelectedIndex itself; the highlight moves only when
 * the bound value changes after SelectSegmentCommand runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RALBENOR.Avalonia.Views.Controls
{
    /// <summary>
    /// A circular color wheel (ring) containing colored arc segments.
    /// Clicking on a segment selects it and triggers the SelectSegmentCommand.
    /// </summary>
    public class RalbenorColorWheelRing : Control
    {
        #region Styled Properties for Bindings

        /// <summary>
        /// Overall diameter of the ring control, in pixels.
        /// </summary>
        public static readonly StyledProperty<double> RingSizeProperty =
            AvaloniaProperty.Register<RalbenorColorWheelRing, double>(nameof(RingSize), defaultValue: 120);

        /// <summary>
        /// Radial thickness of the ring band, in pixels.
        /// </summary>
        public static readonly StyledProperty<double> RingThicknessProperty =
            AvaloniaProperty.Register<RalbenorColorWheelRing, double>(nameof(RingThickness), defaultValue: 20);

        /// <summary>
        /// The collection of color segments to display, in ring order.
        /// </summary>
        public static readonly StyledProperty<IEnumerable?> SegmentsProperty =
            AvaloniaProperty.Register<RalbenorColorWheelRing, IEnumerable?>(nameof(Segments));

        /// <summary>
        /// The index of the currently selected segment, or -1 if none.
        /// </summary>
        public static readonly StyledProperty<int> SelectedIndexProperty =
            AvaloniaProperty.Register<RalbenorColorWheelRing, int>(nameof(SelectedIndex), defaultValue: -1);

        /// <summary>
        /// Command invoked when a segment is clicked, passing the segment index.
        /// </summary>
        public static readonly StyledProperty<System.Windows.Input.ICommand?> SelectSegmentCommandProperty =
            AvaloniaProperty.Register<RalbenorColorWheelRing, System.Windows.Input.ICommand?>(nameof(SelectSegmentCommand));

        /// <summary>
        /// Brush used to highlight the selected segment's ring (typically white).
        /// </summary>
        public static readonly StyledProperty<IBrush?> SelectionBrushProperty =
            AvaloniaProperty.Register<RalbenorColorWheelRing, IBrush?>(nameof(SelectionBrush), defaultValue: Brushes.White);

        /// <summary>
        /// Fallback brush for segments without a primary color (rendered gray when null).
        /// </summary>
        public static readonly StyledProperty<IBrush?> UnknownColorBrushProperty =
            AvaloniaProperty.Register<RalbenorColorWheelRing, IBrush?>(nameof(UnknownColorBrush),
                defaultValue: new SolidColorBrush(Color.FromRgb(80, 80, 80)));

        #endregion

        #region Private Fields

        /// <summary>
        /// Set when a press lands on the band. While it is true, pointer moves select the segment
        /// under the pointer. It is cleared on release or on capture loss.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Null means the list is rebuilt on the next GetSegmentRenderData call. Render and hit
        /// testing share it, so both see the same segment count.
        /// </summary>
        private List<SegmentRenderData>? _cachedSegments;
        /// <summary>
        /// Holds the collection that has the CollectionChanged handler attached, so the handler can
        /// be detached from it when Segments changes or the control leaves the tree.
        /// </summary>
        private INotifyCollectionChanged? _observedSegments;

        #endregion

        #region Properties

        public double RingSize
        {
            get => GetValue(RingSizeProperty);
            set => SetValue(RingSizeProperty, value);
        }

        public double RingThickness
        {
            get => GetValue(RingThicknessProperty);
            set => SetValue(RingThicknessProperty, value);
        }

        public IEnumerable? Segments
        {
            get => GetValue(SegmentsProperty);
            set => SetValue(SegmentsProperty, value);
        }

        public int SelectedIndex
        {
            get => GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public System.Windows.Input.ICommand? SelectSegmentCommand
        {
            get => GetValue(SelectSegmentCommandProperty);
            set => SetValue(SelectSegmentCommandProperty, value);
        }

        public IBrush? SelectionBrush
        {
            get => GetValue(SelectionBrushProperty);
            set => SetValue(SelectionBrushProperty, value);
        }

        public IBrush? UnknownColorBrush
        {
            get => GetValue(UnknownColorBrushProperty);
            set => SetValue(UnknownColorBrushProperty, value);
        }

        #endregion

        #region Constructor

        static RalbenorColorWheelRing()
        {
            // SelectSegmentCommand is left out because it does not change what is drawn.
            AffectsRender<RalbenorColorWheelRing>(SegmentsProperty, SelectedIndexProperty,
                RingSizeProperty, RingThicknessProperty, SelectionBrushProperty, UnknownColorBrushProperty);

            // A value that does not implement INotifyCollectionChanged is still drawn. Edits made
            // to it in place are not seen until the property is set again.
            SegmentsProperty.Changed.AddClassHandler<RalbenorColorWheelRing>((x, _) =>
            {
                x.ObserveSegments(x.Segments as INotifyCollectionChanged);
                x.InvalidateSegmentCache();
            });
        }

        public RalbenorColorWheelRing()
        {
            // With the defaults, the 3-pixel highlight stroke at radius 58 + 1 reaches 60.5 from
            // the center. That is half a pixel past the 60-pixel half-size, so with clipping off
            // the stroke stays whole.
            ClipToBounds = false;
        }

        private void InvalidateSegmentCache()
        {
            _cachedSegments = null;
            InvalidateVisual();
        }

        private void ObserveSegments(INotifyCollectionChanged? collection)
        {
            // The old handler is removed first. Observing the same collection twice, once from the
            // property handler and once on attach, therefore leaves only one handler.
            if (_observedSegments != null)
                _observedSegments.CollectionChanged -= OnSegmentsCollectionChanged;
            _observedSegments = collection;
            if (_observedSegments != null)
                _observedSegments.CollectionChanged += OnSegmentsCollectionChanged;
        }

        private void OnSegmentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Every kind of change, including Move and Reset, rebuilds the whole cache.
            InvalidateSegmentCache();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Detaching dropped the subscription, and the collection may have changed while the
            // control was detached, so both the subscription and the cache are renewed here.
            ObserveSegments(Segments as INotifyCollectionChanged);
            InvalidateSegmentCache();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            ObserveSegments(null);
        }

        /// <summary>
        /// The cache is cleared when the Segments property is replaced or when a collection that
        /// raises change notifications adds, removes or replaces items.
        /// </summary>
        private List<SegmentRenderData> GetSegmentRenderData()
        {
            if (_cachedSegments != null)
                return _cachedSegments;

            // The list is stored before the null check. An unset Segments therefore caches an
            // empty list, and Render and hit testing return early.
            _cachedSegments = new List<SegmentRenderData>();

            IEnumerable? segments = Segments;
            if (segments == null)
                return _cachedSegments;

            foreach (object seg in segments)
            {
                // Skipped items take no arc and no index. For items A, null, B, item B is drawn in
                // slot 1 and a click on it sends 1.
                if (seg == null) continue;

                // Properties are looked up by name, so any item type with these names works. A
                // missing property, or one of another type, gives null, false or an empty label.
                Type type = seg.GetType();
                string? primaryHex = type.GetProperty("PrimaryColorHex")?.GetValue(seg) as string;
                string? secondaryHex = type.GetProperty("SecondaryColorHex")?.GetValue(seg) as string;
                bool isSplit = (type.GetProperty("IsSplitColor")?.GetValue(seg) as bool?) == true;
                bool isNumeric = (type.GetProperty("IsNumberedOnly")?.GetValue(seg) as bool?) == true;
                string displayLabel = type.GetProperty("DisplayLabel")?.GetValue(seg) as string ?? "";

                _cachedSegments.Add(new SegmentRenderData(primaryHex, secondaryHex, isSplit, isNumeric, displayLabel));
            }

            return _cachedSegments;
        }

        /// <summary>
        /// Keeps only the values used for drawing. Name, Index and IsSelected on the source items
        /// are not read.
        /// </summary>
        private record SegmentRenderData(
            string? PrimaryColorHex,
            string? SecondaryColorHex,
            bool IsSplitColor,
            bool IsNumberedOnly,
            string DisplayLabel);

        #endregion

        #region Layout

        protected override Size MeasureOverride(Size availableSize)
        {
            // The size is always RingSize square, whatever space is offered.
            return new Size(RingSize, RingSize);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            return new Size(RingSize, RingSize);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            List<SegmentRenderData> segmentsData = GetSegmentRenderData();
            if (segmentsData.Count == 0)
                return;

            // With the defaults of 120 and 20, the center is at (60,60), the outer radius is 58
            // and the inner radius is 38.
            Point center = new Point(RingSize / 2, RingSize / 2);
            double outerRadius = RingSize / 2 - 2;
            double innerRadius = outerRadius - RingThickness;

            int n = segmentsData.Count;
            double angleStep = 360.0 / n;
            // Angles are in degrees with y pointing down, so -90 is the top and larger angles go
            // clockwise. With 4 segments, segment 0 spans -90 to 0, from the top to the right.
            double currentAngle = -90;

            for (int i = 0; i < n; i++)
            {
                SegmentRenderData segment = segmentsData[i];
                double endAngle = currentAngle + angleStep;

                DrawSegment(context, center, innerRadius, outerRadius,
                    currentAngle, endAngle, segment);

                currentAngle = endAngle;
            }

            // The highlight is drawn after all segments so that its outline lies over neighboring
            // arcs. The default -1, or any other index outside the range, draws no highlight.
            int selectedIdx = SelectedIndex;
            if (selectedIdx >= 0 && selectedIdx < n)
            {
                double selStartAngle = -90 + (selectedIdx * angleStep);
                double selEndAngle = selStartAngle + angleStep;
                DrawSelectionHighlight(context, center, innerRadius, outerRadius, selStartAngle, selEndAngle);
            }
        }

        private void DrawSegment(DrawingContext context, Point center,
            double innerRadius, double outerRadius,
            double startAngle, double endAngle,
            SegmentRenderData segment)
        {
            StreamGeometry geometry = CreateArcSegmentGeometry(center, innerRadius, outerRadius, startAngle, endAngle);

            IBrush fill;
            // Both hex values are required. If one is missing, the segment falls back to the solid
            // primary color or to the unknown brush.
            if (segment.IsSplitColor && segment.PrimaryColorHex != null && segment.SecondaryColorHex != null)
            {
                Color splitColor1 = ParseColor(segment.PrimaryColorHex);
                Color splitColor2 = ParseColor(segment.SecondaryColorHex);
                // The relative points run the gradient diagonally across the arc's bounding box.
                // The stops at 0.45 and 0.55 give a narrow blend between two mostly flat halves.
                var grad = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
                };
                grad.GradientStops.Add(new GradientStop(splitColor1, 0));
                grad.GradientStops.Add(new GradientStop(splitColor1, 0.45));
                grad.GradientStops.Add(new GradientStop(splitColor2, 0.55));
                grad.GradientStops.Add(new GradientStop(splitColor2, 1));
                fill = grad;
            }
            else if (segment.PrimaryColorHex != null)
            {
                Color color = ParseColor(segment.PrimaryColorHex);
                fill = new SolidColorBrush(color);
            }
            else
            {
                // Gray is used when the UnknownColorBrush property itself is set to null.
                fill = UnknownColorBrush ?? Brushes.Gray;
            }

            context.DrawGeometry(fill, null, geometry);

            // The label is centered at the arc's middle angle and middle radius. With the defaults
            // and 4 segments, segment 0's label sits at -45 degrees and radius 48.
            if (segment.IsNumberedOnly && !string.IsNullOrEmpty(segment.DisplayLabel))
            {
                double midAngle = (startAngle + endAngle) / 2;
                double labelRadius = (innerRadius + outerRadius) / 2;
                Point labelPos = GetPointOnCircle(center, labelRadius, midAngle);

                var ft = new FormattedText(segment.DisplayLabel, CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Bold, FontStretch.Normal), 10, Brushes.White);
                // The measured text size is subtracted by half so that the text is centered on the
                // point, not placed with its top-left corner there.
                Point pos = new Point(labelPos.X - ft.Width / 2, labelPos.Y - ft.Height / 2);
                context.DrawText(ft, pos);
            }
        }

        private void DrawSelectionHighlight(DrawingContext context, Point center,
            double innerRadius, double outerRadius,
            double startAngle, double endAngle)
        {
            // The outline is pushed one pixel outside the band on each side. It has no fill, so
            // the segment color stays visible.
            StreamGeometry geometry = CreateArcSegmentGeometry(center, innerRadius - 1, outerRadius + 1, startAngle, endAngle);
            var pen = new Pen(SelectionBrush, 3);
            context.DrawGeometry(null, pen, geometry);
        }

        private static StreamGeometry CreateArcSegmentGeometry(Point center, double innerRadius, double outerRadius,
            double startAngle, double endAngle)
        {
            var geometry = new StreamGeometry();
            using (StreamGeometryContext? ctx = geometry.Open())
            {
                Point p1 = GetPointOnCircle(center, outerRadius, startAngle);
                Point p2 = GetPointOnCircle(center, outerRadius, endAngle);
                Point p3 = GetPointOnCircle(center, innerRadius, endAngle);
                Point p4 = GetPointOnCircle(center, innerRadius, startAngle);

                // The flag is needed only when the sweep exceeds 180 degrees. Since each step is
                // 360 / n, that happens only when there is a single segment.
                bool isLargeArc = Math.Abs(endAngle - startAngle) > 180;

                ctx.BeginFigure(p1, isFilled: true);
                // The path runs clockwise along the outer edge, then inward along a straight line,
                // then back along the inner edge counterclockwise, and the figure is closed into
                // one ring sector.
                ctx.ArcTo(p2, new Size(outerRadius, outerRadius), 0, isLargeArc, SweepDirection.Clockwise);
                ctx.LineTo(p3);
                ctx.ArcTo(p4, new Size(innerRadius, innerRadius), 0, isLargeArc, SweepDirection.CounterClockwise);
                ctx.EndFigure(isClosed: true);
            }
            return geometry;
        }

        private static Point GetPointOnCircle(Point center, double radius, double angleDegrees)
        {
            // At 0 degrees the point is to the right of the center. Because screen y grows
            // downward, 90 degrees is below the center.
            double radians = angleDegrees * Math.PI / 180;
            return new Point(
                center.X + radius * Math.Cos(radians),
                center.Y + radius * Math.Sin(radians));
        }

        private static Color ParseColor(string hex)
        {
            // Every leading '#' is removed. Exactly 6 hex digits are required, so "#FF8000" gives
            // 255, 128, 0 and any other length gives Gray. Six characters that are not hex digits
            // make byte.Parse throw a FormatException.
            hex = hex.TrimStart('#');
            if (hex.Length == 6)
            {
                byte r = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
                byte g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
                byte b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
                return Color.FromRgb(r, g, b);
            }
            return Colors.Gray;
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            Point pos = e.GetPosition(this);
            // Only presses on the band start a drag. Presses in the hole or outside the ring are
            // not marked handled.
            if (TryGetSegmentIndexAtPoint(pos, out int index))
            {
                ExecuteSelectCommand(index);
                _isDragging = true;
                e.Handled = true;
            }
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);

            if (_isDragging)
            {
                Point pos = e.GetPosition(this);
                // The test uses the bound SelectedIndex. Repeated executions over one segment stop
                // only once the command's effect updates that property.
                if (TryGetSegmentIndexAtPoint(pos, out int index) && index != SelectedIndex)
                {
                    ExecuteSelectCommand(index);
                }
                // Moves are marked handled for as long as a drag lasts, even when the pointer is
                // off the band.
                e.Handled = true;
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            _isDragging = false;
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            _isDragging = false;
        }

        private bool TryGetSegmentIndexAtPoint(Point point, out int index)
        {
            // The index is -1 on every path that returns false.
            index = -1;

            List<SegmentRenderData> segmentsData = GetSegmentRenderData();
            if (segmentsData.Count == 0)
                return false;

            // These values must match Render, or hit areas would drift away from the drawn arcs.
            Point center = new Point(RingSize / 2, RingSize / 2);
            double outerRadius = RingSize / 2 - 2;
            double innerRadius = outerRadius - RingThickness;

            double dx = point.X - center.X;
            double dy = point.Y - center.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);

            // Both radii count as inside the band.
            if (dist < innerRadius || dist > outerRadius)
                return false;

            // Atan2 gives degrees with 0 to the right. Adding 90 puts 0 at the top, and the wrap
            // gives 0 to 360 clockwise. With the defaults, point (10,60) gives 180 + 90 = 270,
            // which is index 3 of 4.
            double angle = Math.Atan2(dy, dx) * 180 / Math.PI;
            angle += 90;
            if (angle < 0) angle += 360;

            int n = segmentsData.Count;
            double angleStep = 360.0 / n;

            index = (int)(angle / angleStep);
            // This guards against floating-point rounding that could push the quotient to n.
            if (index >= n) index = n - 1;
            return true;
        }

        private void ExecuteSelectCommand(int index)
        {
            // The index is passed as a boxed int. A null command, or one whose CanExecute returns
            // false, does nothing.
            if (SelectSegmentCommand?.CanExecute(index) == true)
            {
                SelectSegmentCommand.Execute(index);
            }
        }

        #endregion
    }
}
