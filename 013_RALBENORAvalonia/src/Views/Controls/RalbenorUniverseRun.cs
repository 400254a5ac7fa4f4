using System;
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.Models;

namespace RALBENOR.Avalonia.Views.Controls
{
    /// <summary>
    /// The strip of four equal segments that holds one contiguous run. The
    /// gestures: drag an end grip to set that end, drag the lit band to move it
    /// with its width intact, or click to propose the clicked universe's run.
    /// Hover previews the result ghosted, and the highlight itself only moves on
    /// commit. Arrow keys move a focus marker. Space or Enter clicks the marked
    /// universe. Alt+arrow moves the run, and Shift+arrow moves the end under the
    /// marker. The tip states the hovered preview.
    /// </summary>
    public partial class RalbenorUniverseRun : Control
    {
        private const double TrackPadding = 2;
        private const double RowHeight = 36;
        private const double GripWidth = 2;
        private const double GripHeight = 12;
        private const double GripInset = 5;
        // Visually a 12-high, 2-wide bar, but a forgiving target around it.
        private const double GripHitHalfWidth = 9;
        // Press-to-drag threshold.
        private const double DragThreshold = 4;

        private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
        private static readonly Cursor ResizeCursor = new(StandardCursorType.SizeWestEast);
        private static readonly TimeSpan SettleDuration = TimeSpan.FromMilliseconds(140);

        private static readonly StyledProperty<double> LitLeftProperty =
            AvaloniaProperty.Register<RalbenorUniverseRun, double>("LitLeft");

        private static readonly StyledProperty<double> LitRightProperty =
            AvaloniaProperty.Register<RalbenorUniverseRun, double>("LitRight");

        /// <summary>The run being edited.</summary>
        public static readonly StyledProperty<UniverseRun> RunProperty =
            AvaloniaProperty.Register<RalbenorUniverseRun, UniverseRun>(
                nameof(Run),
                defaultValue: UniverseRun.Single(1));

        /// <summary>Executed with a proposed run — self-gated, so an unchanged selection is a no-op.</summary>
        public static readonly StyledProperty<ICommand> CommandProperty =
            AvaloniaProperty.Register<RalbenorUniverseRun, ICommand>(nameof(Command));

        /// <summary>
        /// Composite format for the hover tip, where {0} is the <em>proposed</em> run.
        /// Without a format no tip is shown.
        /// </summary>
        public static readonly StyledProperty<string?> PreviewTipFormatProperty =
            AvaloniaProperty.Register<RalbenorUniverseRun, string?>(nameof(PreviewTipFormat));

        /// <summary>False renders the lit strip but disables every gesture.</summary>
        public static readonly StyledProperty<bool> IsEditableProperty =
            AvaloniaProperty.Register<RalbenorUniverseRun, bool>(nameof(IsEditable), defaultValue: true);

        private readonly Transitions _settle;
        private DragKind _drag;
        private UniverseRunEnd _dragEnd;
        private UniverseRun _dragStartRun;
        private UniverseRun? _dragRun;
        private Rect? _dragLit;
        private Point _pressPoint;
        private int _pressUniverse;
        private int _hover;
        private double _hoverX;
        private int _marker;
        private bool _markerVisible;
        private string? _tip;
        private UniverseRunEnd? _pendingEnd;
        private bool _pressed;

        static RalbenorUniverseRun()
        {
            FocusableProperty.OverrideDefaultValue<RalbenorUniverseRun>(true);
            CursorProperty.OverrideDefaultValue<RalbenorUniverseRun>(HandCursor);
            // LitLeft and LitRight affect render, so each animated transition frame repaints the
            // band.
            AffectsRender<RalbenorUniverseRun>(RunProperty, IsEditableProperty, LitLeftProperty, LitRightProperty);
        }

        public RalbenorUniverseRun()
        {
            // The lit band glides from where it was to where it is on each
            // settled change. Resizes snap so the rect always tracks its own
            // cell grid, and nothing animates against a live layout change.
            _settle = new Transitions
            {
                new DoubleTransition
                {
                    Property = LitLeftProperty,
                    Duration = SettleDuration,
                    Easing = new CubicEaseOut(),
                },
                new DoubleTransition
                {
                    Property = LitRightProperty,
                    Duration = SettleDuration,
                    Easing = new CubicEaseOut(),
                },
            };
            // The marker starts on universe 1, a valid cell, before the strip is ever focused.
            _marker = 1;
            Transitions = _settle;
        }

        public UniverseRun Run
        {
            get => GetValue(RunProperty);
            set => SetValue(RunProperty, value);
        }

        public ICommand? Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public string? PreviewTipFormat
        {
            get => GetValue(PreviewTipFormatProperty);
            set => SetValue(PreviewTipFormatProperty, value);
        }

        public bool IsEditable
        {
            get => GetValue(IsEditableProperty);
            set => SetValue(IsEditableProperty, value);
        }

        /// <summary>
        /// The run being dragged while a drag is in flight, else the committed run.
        /// </summary>
        public UniverseRun Shown => _dragRun ?? Run;

        /// <summary>True while an end or the band is being dragged.</summary>
        public bool IsDragging => _drag is DragKind.End or DragKind.Middle;

        /// <summary>
        /// The hint or preview the strip currently shows, else null.
        /// </summary>
        public string? CurrentTip => _tip;

        /// <summary>
        /// The run previewed for the hovered universe, or null mid-gesture, when
        /// the strip isn't editable, or when nothing is hovered.
        /// </summary>
        public UniverseRun? PreviewRun =>
            _drag != DragKind.None || !IsEditable || _hover <= 0 ? null : Shown.Preview(_hover);

        /// <summary>
        /// The lit band as currently drawn, in content coordinates.
        /// </summary>
        public Rect LitRect
        {
            get
            {
                double left = GetValue(LitLeftProperty);
                // Widths are floored at 0 so a mid-animation or undersized layout never produces a
                // negative rect.
                return new Rect(left, TrackPadding, Math.Max(0, GetValue(LitRightProperty) - left),
                    Math.Max(0, Bounds.Height - TrackPadding * 2));
            }
        }

        /// <summary>
        /// Proposes a selection — executes <see cref="Command"/> unless it's
        /// unchanged, which is what makes the strip self-gated and the public
        /// surface testable without simulating a gesture.
        /// </summary>
        public void RequestRun(UniverseRun run)
        {
            // An equal run is dropped here, so the command never sees a no-op proposal. A disabled
            // or read-only strip proposes nothing.
            if (!IsEditable || !IsEnabled || run == Run)
            {
                return;
            }
            // Without a command, or if CanExecute refuses, the proposal is silently discarded. The
            // highlight moves only when Run itself changes.
            if (Command is { } command && command.CanExecute(run))
            {
                command.Execute(run);
            }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == RunProperty)
            {
                PlaceLit(settle: true);
            }
            else if (change.Property == BoundsProperty)
            {
                PlaceLit(settle: false);
            }

            // A committed change while hovering moves the ghost's origin too:
            // refresh the tip and preview rather than leaving them describing the
            // selection the user left. Never mid-gesture — the drag owns the ghost.
            if (change.Property == RunProperty && _hover > 0 && _drag == DragKind.None)
            {
                int universe = _hover;
                // Resetting _hover forces Hover past its unchanged check, so the tip is recomputed
                // from the new Run for the same universe.
                _hover = 0;
                Hover(universe, _hoverX);
                ShowCursorFor(GripAt(_hoverX, Run));
            }
        }

        #region Lit band geometry

        // While dragging the rect follows the pointer exactly (transitions off);
        // after a committed change it settles onto the new selection; a resize
        // or bounds change snaps so it always sits on its grid slot.
        private void PlaceLit(bool settle)
        {
            // While dragging, the pointer-following rect wins over the run's own grid slot, so a
            // bounds change mid-drag keeps the band under the pointer.
            Rect target = _dragLit ?? RunRect(Shown);
            double left = GetValue(LitLeftProperty);
            double right = GetValue(LitRightProperty);
            // Transitions are dropped first so the writes that follow land immediately rather than
            // animating from wherever the band was.
            Transitions = null;
            if (settle && _dragLit is null)
            {
                // Re-writing the current values with transitions off pins the animation's start
                // point, so the settle glides from what is drawn now, even if a previous settle
                // was still in flight.
                SetValue(LitLeftProperty, left);
                SetValue(LitRightProperty, right);
                Transitions = _settle;
            }
            // With transitions restored these writes animate. Otherwise, with Transitions still
            // null, they snap.
            SetValue(LitLeftProperty, target.Left);
            SetValue(LitRightProperty, target.Right);
        }

        // Ends any press or drag: the band leaves the pointer and settles back onto the run.
        private void EndDrag()
        {
            bool wasDragging = _dragLit is not null;
            _drag = DragKind.None;
            _dragRun = null;
            _dragLit = null;
            if (wasDragging)
            {
                PlaceLit(settle: true);
            }
        }

        private double SegmentWidth => Math.Max(0, Bounds.Width - TrackPadding * 2) / 4;

        private int UniverseAt(double x)
        {
            double width = SegmentWidth;
            // A zero width, before layout, always maps to universe 1. Otherwise x is clamped to 1
            // to 4, so the padding and points outside the strip count as the nearest end segment.
            return width > 0
                ? Math.Clamp((int)Math.Floor((x - TrackPadding) / width) + 1, 1, 4)
                : 1;
        }

        private Rect RunRect(UniverseRun run)
        {
            double width = SegmentWidth;
            return new Rect(
                TrackPadding + (run.First - 1) * width, TrackPadding,
                run.Count * width, Math.Max(0, Bounds.Height - TrackPadding * 2));
        }

        /// <summary>
        /// Which end's grip a point over a given run's band grabs: from just
        /// outside either end to some way inside it, and where a narrow band's two
        /// ends overlap the closer one's nearer half wins (the right end on exact
        /// center). Null anywhere else.
        /// </summary>
        private UniverseRunEnd? GripAt(double x, UniverseRun run)
        {
            Rect rect = RunRect(run);
            // The zone reaches 3 px outside each end, so an edge can be grabbed slightly outside
            // the band.
            double hit = 3;
            // The grip zone reaches at least 15 px inward. On wider segments it reaches up to half
            // a segment or a third of the band, whichever is less.
            double depth = Math.Max(15, Math.Min(SegmentWidth / 2, rect.Width / 3));
            double fromLeft = x - rect.Left;
            double fromRight = rect.Right - x;
            bool nearFirst = fromLeft >= -hit && fromLeft <= depth;
            bool nearLast = fromRight >= -hit && fromRight <= depth;
            if (nearFirst && nearLast)
            {
                // When both zones overlap on a narrow band, the half the point falls in picks the
                // end. Exactly at center counts as the last end.
                return x < rect.Center.X ? UniverseRunEnd.First : UniverseRunEnd.Last;
            }

            return nearFirst ? UniverseRunEnd.First : nearLast ? UniverseRunEnd.Last : null;
        }

        private void ShowCursorFor(UniverseRunEnd? end) => SetCurrentValue(CursorProperty, end is null ? HandCursor : ResizeCursor);

        #endregion
        #region Drawing

        /// <summary>
        /// When the width is unbounded the strip asks for 320. The height is always the fixed row
        /// height.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => new(
            double.IsInfinity(availableSize.Width) ? 320 : availableSize.Width, RowHeight);

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            Rect bounds = new(Bounds.Size);
            // If there is no room inside the padding, nothing is drawn at all.
            if (bounds.Width <= TrackPadding * 2)
            {
                return;
            }

            context.DrawRectangle(Brush("Surface.Primary.Brush"), null, new RoundedRect(bounds, TrackPadding + 2));

            UniverseRun shown = Shown;
            IBrush? accent = Brush("Surface.Elevated.Brush");
            // The ghost is drawn only when the accent is a solid brush, at half its opacity, and
            // beneath the lit band.
            if (PreviewRun is { } preview && accent is ISolidColorBrush solid)
            {
                context.DrawRectangle(new ImmutableSolidColorBrush(solid.Color, 0.5), null,
                    new RoundedRect(RunRect(preview), 2));
            }

            Rect lit = LitRect;
            context.DrawRectangle(accent, null, new RoundedRect(lit, 2));

            DrawNumbers(context, shown);
            DrawGrips(context, lit);

            // The marker shows only for keyboard-style focus, so pointer focus keeps it hidden.
            if (_markerVisible && IsFocused)
            {
                Rect marker = new(TrackPadding + (_marker - 1) * SegmentWidth, TrackPadding,
                    SegmentWidth, bounds.Height - TrackPadding * 2);
                context.DrawRectangle(null, new Pen(Brush("Text.Tertiary.Brush"), 1d), new RoundedRect(marker.Deflate(1d), 2));
            }
        }

        /// <summary>
        /// The universe numbers, drawn by the strip itself; the lit universes'
        /// numbers are heavier and use the primary text brush.
        /// </summary>
        private void DrawNumbers(DrawingContext context, UniverseRun shown)
        {
            FontFamily family = this.TryFindResource("UiFont", ActualThemeVariant, out var value) && value is FontFamily f
                ? f
                : FontFamily.Default;
            for (int n = 1; n <= 4; n++)
            {
                bool lit = shown.Contains(n);
                FormattedText text = new(
                    n.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(family, weight: lit ? FontWeight.Medium : FontWeight.Normal),
                    GripHeight,
                    Brush(lit ? "Text.Primary.Brush" : "Text.Secondary.Brush"));
                Rect cell = new(TrackPadding + (n - 1) * SegmentWidth, TrackPadding,
                    SegmentWidth, Bounds.Height - TrackPadding * 2);
                context.DrawText(text, new Point(cell.Center.X - text.Width / 2, cell.Center.Y - text.Height / 2));
            }
        }

        private void DrawGrips(DrawingContext context, Rect lit)
        {
            double top = lit.Center.Y - GripHeight / 2;
            foreach (UniverseRunEnd end in new[] { UniverseRunEnd.First, UniverseRunEnd.Last })
            {
                double x = end == UniverseRunEnd.First
                    ? lit.Left + GripInset
                    : lit.Right - GripInset - GripWidth;
                // Brightest on the end being dragged.
                bool active = _drag == DragKind.End && _dragEnd == end;
                context.DrawRectangle(Brush(active ? "Text.Primary.Brush" : "Text.Tertiary.Brush"),
                    null, new RoundedRect(new Rect(x, top, GripWidth, GripHeight), GripWidth / 2));
            }
        }

        private IBrush? Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var value)
            ? value as IBrush
            : null;

        // Resources reached through DynamicResource only re-resolve visuals whose
        // properties bind to them — direct FindResource reads (the lit band, the
        // surface, the marker) are baked at the last redraw, so an appearance
        // change repaints the strip whole rather than tracking per-read.
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            ActualThemeVariantChanged += OnThemeChanged;
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            ActualThemeVariantChanged -= OnThemeChanged;
            base.OnDetachedFromVisualTree(e);
        }

        private void OnThemeChanged(object? sender, EventArgs e) => InvalidateVisual();

        #endregion
        #region Gestures

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            Point point = e.GetPosition(this);
            if (_drag == DragKind.None)
            {
                bool interactive = IsEditable && IsEnabled;
                Hover(interactive ? UniverseAt(point.X) : 0, x: point.X);
                ShowCursorFor(interactive ? GripAt(point.X, Run) : null);
                return;
            }

            // Only horizontal travel counts toward the threshold, because the strip is one row and
            // vertical wobble shouldn't start a drag.
            if (_drag == DragKind.Pending && Math.Abs(point.X - _pressPoint.X) >= DragThreshold)
            {
                // A press on a grip drags that end. A press elsewhere inside the band drags the
                // whole band, and in that case the end field is unused.
                _drag = _pendingEnd is { } end ? DragKind.End : DragKind.Middle;
                _dragEnd = _pendingEnd ?? UniverseRunEnd.First;
            }
            if (_drag == DragKind.Pending)
            {
                return;
            }

            double width = SegmentWidth;
            if (width <= 0)
            {
                return;
            }
            // Measured against the run at press time: the committed binding may
            // catch up mid-gesture, and growing from a moving origin lets one end
            // chase the other and cross it.
            Rect start = RunRect(_dragStartRun);
            const double left = TrackPadding;
            double right = Bounds.Width - TrackPadding;
            double delta = point.X - _pressPoint.X;
            if (_drag == DragKind.End && _dragEnd == UniverseRunEnd.First)
            {
                // The first end stops one segment short of the start's right edge, so the band
                // never gets narrower than one universe. The left bound is the track padding.
                double clamped = Math.Clamp(start.Left + delta, left, start.Right - width);
                _dragLit = new Rect(clamped, start.Top, start.Right - clamped, start.Height);
                // The first end's universe comes from the nearer cell boundary. For example, with
                // a segment width of 50 and the edge 80 past the padding, 80/50 = 1.6 rounds to 2,
                // giving universe 3.
                _dragRun = _dragStartRun.DragEnd(UniverseRunEnd.First,
                    (int)Math.Round((clamped - left) / width, MidpointRounding.AwayFromZero) + 1);
            }
            else if (_drag == DragKind.End)
            {
                // The last end stops one segment past the start's left edge. The right bound is
                // the track's inner right edge.
                double clamped = Math.Clamp(start.Right + delta, start.Left + width, right);
                _dragLit = new Rect(start.Left, start.Top, clamped - start.Left, start.Height);
                // No +1 here, because the right edge at boundary k closes universe k. An edge 150
                // past the padding with a width of 50 gives 3.
                _dragRun = _dragStartRun.DragEnd(UniverseRunEnd.Last,
                    (int)Math.Round((clamped - left) / width, MidpointRounding.AwayFromZero));
            }
            else
            {
                // The band moves as a whole, so the delta is clamped until either edge meets the
                // track. Its width never changes.
                double clamped = Math.Clamp(delta, left - start.Left, right - start.Right);
                _dragLit = start.Translate(new Vector(clamped, 0));
                // The shift in universes is the pixel offset in whole segments, rounded away from
                // zero at the half. For example, a drag of -75 at a width of 50 gives -2.
                _dragRun = _dragStartRun.DragMiddle((int)Math.Round(clamped / width, MidpointRounding.AwayFromZero));
            }
            PlaceLit(settle: false);
            InvalidateVisual();
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (!IsEditable || !IsEnabled || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            Point point = e.GetPosition(this);
            _dragStartRun = Run;
            _pressPoint = point;
            _pressUniverse = UniverseAt(point.X);
            _pendingEnd = GripAt(point.X, Run);
            // A press outside the band and off any grip never becomes a drag. Its release is
            // handled as a click.
            _drag = _pendingEnd is not null || Run.Contains(_pressUniverse) ? DragKind.Pending : DragKind.None;
            _dragRun = null;
            // Capture keeps move and release events coming to the strip even after the pointer
            // leaves it, so a drag can still be committed.
            e.Pointer.Capture(this);
            _pressed = true;
            Focus(NavigationMethod.Pointer);
            _markerVisible = false;
            e.Handled = true;
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (!_pressed)
            {
                return;
            }
            _pressed = false;
            e.Pointer.Capture(null);

            // The dragged run is read before EndDrag, because EndDrag may clear it.
            UniverseRun? dragged = _dragRun;
            if (IsDragging)
            {
                if (dragged is { } run)
                {
                    RequestRun(run);
                }
                EndDrag();
                // After a drag no preview is shown. The ghost would describe a click the user
                // didn't make.
                Rest(e.GetPosition(this), preview: false);
                return;
            }

            EndDrag();
            Point point = e.GetPosition(this);
            // A release outside the strip cancels the click, so pressing and then sliding off
            // proposes nothing.
            if (new Rect(Bounds.Size).Contains(point))
            {
                RequestRun(Run.Click(UniverseAt(point.X)));
            }
            Rest(point, preview: true);
        }

        /// <summary>
        /// Where a gesture that didn't reshape the run leaves the hover/tip/cursor
        /// state: re-hit-tested at <paramref name="point"/>, and cleared when there's
        /// nothing there to preview (a cancelled press, or a drag released outside
        /// the strip). <c>_drag</c> must already be cleared — Hover no-ops mid-drag.
        /// </summary>
        private void Rest(Point point, bool preview)
        {
            bool over = IsEditable && IsEnabled && new Rect(Bounds.Size).Contains(point);
            // Clearing _hover first defeats Hover's same-universe shortcut, so the tip is rebuilt
            // against the current Run.
            _hover = 0;
            Hover(over && preview ? UniverseAt(point.X) : 0, point.X);
            ShowCursorFor(over ? GripAt(point.X, Run) : null);
            InvalidateVisual();
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            if (_pressed)
            {
                _pressed = false;
                EndDrag();
                // Losing capture without a release, for example to another window, ends any drag
                // or press without proposing anything.
                Hover(0, 0);
            }
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // During a drag, capture keeps the ghost and tip owned by the gesture, so leaving the
            // strip doesn't clear them.
            if (_drag == DragKind.None)
            {
                Hover(0, 0);
            }
        }

        private void Hover(int universe, double x)
        {
            if (universe == _hover)
            {
                return;
            }
            _hover = universe;
            _hoverX = x;
            // The tip formats the proposed run, not the committed one. Without a format, or with
            // nothing hovered, it is cleared.
            ShowTip(universe > 0 && Run.Preview(universe) is { } preview && PreviewTipFormat is { } format
                ? string.Format(CultureInfo.CurrentCulture, format, preview) : null, x);
            InvalidateVisual();
        }

        private void ShowTip(string? text, double x)
        {
            // The only repeats skipped are null to null. A non-null text is always re-applied, so
            // the offset and open state follow the pointer to a new universe even when the wording
            // matches.
            if (text == _tip && (text is null || _tip is null))
            {
                return;
            }
            _tip = text;
            ToolTip.SetTip(this, text);
            if (text is null)
            {
                ToolTip.SetIsOpen(this, false);
                return;
            }
            ToolTip.SetPlacement(this, PlacementMode.Bottom);
            ToolTip.SetShowDelay(this, 0);
            // Centered horizontally over the hovered universe.
            ToolTip.SetHorizontalOffset(this, TrackPadding + (UniverseAt(x) - 0.5) * SegmentWidth - Bounds.Width / 2);
            ToolTip.SetIsOpen(this, true);
        }

        #endregion
        #region Keyboard

        protected override void OnGotFocus(GotFocusEventArgs e)
        {
            base.OnGotFocus(e);
            // Only tab or directional focus reveals the marker. Pointer focus leaves it hidden,
            // since the press sets the run directly.
            if (e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
            {
                _marker = Math.Clamp(_marker, 1, 4);
                _markerVisible = true;
            }
            InvalidateVisual();
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            _markerVisible = false;
            InvalidateVisual();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!IsEditable || !IsEnabled)
            {
                return;
            }

            int step = e.Key switch { Key.Left => -1, Key.Right => 1, _ => 0 };
            // Escape abandons an in-flight drag without proposing its run.
            if (e.Key == Key.Escape && IsDragging)
            {
                // Clearing the press makes the later release a no-op instead of a click.
                _pressed = false;
                EndDrag();
                e.Handled = true;
            }
            else if (step != 0)
            {
                Move(step, e.KeyModifiers);
                e.Handled = true;
            }
            else if (e.Key is Key.Space or Key.Return)
            {
                RequestRun(Run.Click(_marker));
                e.Handled = true;
            }
            else if (e.Key is Key.Home or Key.End)
            {
                _marker = e.Key == Key.Home ? 1 : 4;
                _markerVisible = true;
                InvalidateVisual();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Arrow keys move the marker. Alt+arrow moves the whole run along with
        /// the marker. Shift+arrow with the marker on one of the run's ends moves
        /// that end, and a single universe moves the end in the arrow's direction.
        /// </summary>
        private void Move(int step, KeyModifiers modifiers)
        {
            UniverseRun run = Run;
            _markerVisible = true;
            if (modifiers.HasFlag(KeyModifiers.Alt))
            {
                // The whole run shifts one universe. The marker moves with it even if the run
                // couldn't move.
                RequestRun(run.DragMiddle(step));
                _marker = Math.Clamp(_marker + step, 1, 4);
            }
            else if (modifiers.HasFlag(KeyModifiers.Shift) && (_marker == run.First || _marker == run.Last))
            {
                // A one-universe run has both ends under the marker, so the arrow's direction
                // picks the end. On longer runs the end under the marker is used.
                UniverseRunEnd end = run.Count == 1 ? step < 0 ? UniverseRunEnd.First : UniverseRunEnd.Last
                    : _marker == run.First ? UniverseRunEnd.First : UniverseRunEnd.Last;
                // The end's universe is stepped by one and handed to DragEnd. Keeping the result
                // in range is up to DragEnd.
                int target = (end == UniverseRunEnd.First ? run.First : run.Last) + step;
                RequestRun(run.DragEnd(end, target));
                _marker = Math.Clamp(_marker + step, 1, 4);
            }
            else
            {
                _marker = Math.Clamp(_marker + step, 1, 4);
            }
            InvalidateVisual();
        }

        #endregion

        protected override AutomationPeer OnCreateAutomationPeer() => new RalbenorUniverseRunAutomationPeer(this);

        /// <summary>
        /// What a pointer press armed for. A press on a grip or inside the band is
        /// pending until it moves far enough to drag that end or the whole band.
        /// </summary>
        private enum DragKind
        {
            None,
            Pending,
            End,
            Middle,
        }
    }
}
