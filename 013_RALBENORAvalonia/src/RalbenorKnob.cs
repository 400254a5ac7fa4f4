/*
 * Draws a rotary knob: a 270-degree track with a value arc inside a template canvas, plus a
 * centred text label or an inline text editor. Value changes go through SetAngle, which turns the
 * value into whole degrees and calls RenderArc. RenderArc clears the canvas and rebuilds every
 * child, so it draws nothing until OnApplyTemplate has found PART_canvas. Layout passes recompute
 * the radius through AdjustControlParts. Pointer, keyboard and typed edits snap the value to
 * Minimum, Maximum and Step through Snap. MIDI learn mode, which needs both MidiLearn and
 * CanMidiLearn, turns left clicks into selection toggles, blocks dragging, keys and editing, and
 * swaps the arc colour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Utils;
using System;
using System.Windows.Input;
using System.Linq;
using Avalonia.Automation.Peers;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace RALBENOR.Avalonia
{
    /// <summary>
    /// Value, Minimum and Maximum come from RangeBase. The visuals are not data-bound: they are
    /// rebuilt in code whenever the angle, colour, size or edit state changes.
    /// </summary>
    public class RalbenorKnob : RangeBase
    {
        /// <summary>
        /// Resolved once, on first use, from the application's theme variant at that moment. Later
        /// theme changes do not re-resolve it, and a missing or non-brush resource falls back to
        /// the literal colour.
        /// </summary>
        private static readonly Lazy<IBrush> _midiBrush = new Lazy<IBrush>(() =>
        {
            if (Application.Current is { } app)
            {
                var variant = app.ActualThemeVariant;

                // Avalonia's ResourceDictionary supports ThemeVariantScope keyed by ThemeVariant.
                if (app.TryFindResource("Mode.Midi.Brush", variant, out var res))
                {
                    if (res is IBrush b)
                        return b;
                }
            }

            // Fallback
            return new ImmutableSolidColorBrush(Color.Parse("#ffcc00"));
        });
        
        private static IBrush MidiBrush => _midiBrush.Value;
        /// <summary>
        /// Raised after user-driven changes: SetValueFromUser, a press on the arc, and each drag
        /// move. It is not raised by ApplyMidiValue or by setting Value directly.
        /// </summary>
        public event Action<double>? UserValueChanged;

        private Grid? _content;
        private Canvas? _canvas;
        /// <summary>
        /// Centre radius of the arc band, in whole pixels, set by AdjustControlParts. Example: a
        /// 100 px square with ArcWidth 16 gives 100/2 - 16 = 34.
        /// </summary>
        private int _radius;
        /// <summary>
        /// Sweep of the value arc in whole degrees, 0 to 270, written only by SetAngle.
        /// </summary>
        private double _angle;
        private bool _isSelected;
        /// <summary>
        /// Only toggled by left clicks while in MIDI learn mode. It is reset to false when learn
        /// mode ends or the control loses focus in learn mode.
        /// </summary>
        public static readonly DirectProperty<RalbenorKnob, bool> IsSelectedProperty =
            AvaloniaProperty.RegisterDirect<RalbenorKnob, bool>(
                nameof(IsSelected),
                o => o.IsSelected,
                (o, v) => o.IsSelected = v);
     
        public bool IsSelected
        {
            get => _isSelected;
            set => SetAndRaise(IsSelectedProperty, ref _isSelected, value);
        }

        public static readonly StyledProperty<string> UnitProperty =
            AvaloniaProperty.Register<RalbenorKnob, string>(nameof(Unit), string.Empty);
        
        /// <summary>
        /// Wrapped in braces and used as a composite format item. The default "0:0" becomes
        /// "{0:0}", which prints argument 0 rounded to a whole number, so 12.6 shows as "13".
        /// </summary>
        public static readonly StyledProperty<string> FormatProperty =
            AvaloniaProperty.Register<RalbenorKnob, string>(nameof(Format), "0:0");
        
        /// <summary>
        /// Comma-separated labels chosen by the integer part of Value. When this is non-empty,
        /// double-tap editing is disabled.
        /// </summary>
        public static readonly StyledProperty<string> ValuesProperty =
            AvaloniaProperty.Register<RalbenorKnob, string>(nameof(Values), string.Empty);
        
        public static readonly StyledProperty<IBrush> ValueColorProperty =
            AvaloniaProperty.Register<RalbenorKnob, IBrush>(nameof(ValueColor),
                                                       new SolidColorBrush(Colors.Red));
        
        /// <summary>
        /// Band thickness in pixels. It is also the Path margin and is subtracted from half the
        /// size to get _radius.
        /// </summary>
        public static readonly StyledProperty<int> ArcWidthProperty =
            AvaloniaProperty.Register<RalbenorKnob, int>(nameof(ArcWidth), 16);

        public static readonly StyledProperty<string> PercentageProperty =
            AvaloniaProperty.Register<RalbenorKnob, string>(nameof(Percentage), "0");

        public static readonly StyledProperty<string> TitleProperty =
            AvaloniaProperty.Register<RalbenorKnob, string>(nameof(Title), defaultValue: "<name>");

        public static readonly StyledProperty<Thickness> TitleMarginProperty =
            AvaloniaProperty.Register<RalbenorKnob, Thickness>(nameof(TitleMargin),
                                                          defaultValue: new Thickness(0, -20, 0, 0));

        public string Unit
        {
            get => GetValue(UnitProperty);
            set => SetValue(UnitProperty, value);
        }

        public string Format
        {
            get => GetValue(FormatProperty);
            set => SetValue(FormatProperty, value);
        }

        public string Values
        {
            get => GetValue(ValuesProperty);
            set => SetValue(ValuesProperty, value);
        }
        
        public IBrush ValueColor
        {
            get => GetValue(ValueColorProperty);
            set => SetValue(ValueColorProperty, value);
        }
    
        public int ArcWidth
        {
            get => GetValue(ArcWidthProperty);
            set => SetValue(ArcWidthProperty, value);
        }

        public string Percentage
        {
            get => GetValue(PercentageProperty);
            set => SetValue(PercentageProperty, value);
        }

        public string Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
    
        public Thickness TitleMargin
        {
            get => GetValue(TitleMarginProperty);
            set => SetValue(TitleMarginProperty, value);
        }
        
        /// <summary>
        /// Used by Snap as the grid size, by arrow keys as the increment, and by vertical drags as
        /// the value per pixel. Zero or negative turns snapping off.
        /// </summary>
        public static readonly DirectProperty<RalbenorKnob, double> StepProperty =
            AvaloniaProperty.RegisterDirect<RalbenorKnob, double>(
                nameof(Step),
                o => o.Step,
                (o, v) => o.Step = v,
                unsetValue: 1d);
        
        private double _step = 1d;

        public double Step
        {
            get => _step;
            set => SetAndRaise(StepProperty, ref _step, value);
        }

        
        
        public static readonly DirectProperty<RalbenorKnob, ICommand?> CommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorKnob, ICommand?>(
                nameof(Command),
                o => o.Command,
                (o, v) => o.Command = v);

        private ICommand? _command;
        /// <summary>
        /// Runs with a null parameter on a press-and-release that leaves Value unchanged, so a
        /// plain click acts like a button.
        /// </summary>
        public ICommand? Command
        {
            get => _command;
            set => SetAndRaise(CommandProperty, ref _command, value);
        }

        public static readonly StyledProperty<bool> CanMidiLearnProperty =
            AvaloniaProperty.Register<RalbenorKnob, bool>(nameof(CanMidiLearn), false);
        
        public static readonly StyledProperty<string> TargetNameProperty =
            AvaloniaProperty.Register<RalbenorKnob, string>(nameof(TargetName),
                                                       string.Empty);

        public static readonly StyledProperty<AutomationScope> AutomationScopeProperty =
            AvaloniaProperty.Register<RalbenorKnob, AutomationScope>(nameof(AutomationScope),
                                                                AutomationScope.System);
        
        // optional midi control name 
        private string? _midiControlName;
        /// <summary>
        /// Read-only from outside: the public setter is absent and only RefreshMidiControlName
        /// writes it.
        /// </summary>
        public static readonly DirectProperty<RalbenorKnob, string?> MidiControlNameProperty =
            AvaloniaProperty.RegisterDirect<RalbenorKnob, string?>(
                nameof(MidiControlName),
                o => o.MidiControlName);

        public bool CanMidiLearn
        {
            get => GetValue(CanMidiLearnProperty);
            set => SetValue(CanMidiLearnProperty, value);
        }
        
        public string? TargetName
        {
            get => GetValue(TargetNameProperty);
            set => SetValue(TargetNameProperty, value);
        }

        public AutomationScope AutomationScope
        {
            get => GetValue(AutomationScopeProperty);
            set => SetValue(AutomationScopeProperty, value);
        }

        /// <summary>
        /// Both flags must be true: MidiLearn is the mode switch and CanMidiLearn opts this knob
        /// in.
        /// </summary>
        internal bool IsInMidiLearnMode => MidiLearn && CanMidiLearn;

        public string? MidiControlName
        {
            get => _midiControlName;
            private set => SetAndRaise(MidiControlNameProperty, ref _midiControlName, value);
        }
        private bool _isMidiTooltipVisible;
        /// <summary>
        /// Mirrors IsInMidiLearnMode through UpdateMidiTooltipState, which runs when either flag or
        /// IsSelected changes.
        /// </summary>
        public static readonly DirectProperty<RalbenorKnob, bool> IsMidiTooltipVisibleProperty =
            AvaloniaProperty.RegisterDirect<RalbenorKnob, bool>(
                nameof(IsMidiTooltipVisible),
                o => o.IsMidiTooltipVisible);

        public bool IsMidiTooltipVisible
        {
            get => _isMidiTooltipVisible;
            private set => SetAndRaise(IsMidiTooltipVisibleProperty,
                                       ref _isMidiTooltipVisible,
                                       value);
        }
        /// <summary>
        /// While true, RenderArc puts a TextBox in the centre instead of the label. _editTextBox
        /// holds the box from the latest render.
        /// </summary>
        private bool _isEditing;
        private TextBox? _editTextBox;

        private void OnKnobDoubleTapped(object? sender, TappedEventArgs e)
        {
            StartEdit();
            e.Handled = true;
        }

        private void UpdateMidiTooltipState()
        {
            IsMidiTooltipVisible = IsInMidiLearnMode;
        }

        /// <summary>
        /// Value captured on press. The release handler compares against it to tell a click from a
        /// drag.
        /// </summary>
        private double _valueAtPress;

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // The overrides forward to the private handlers below, so the base RangeBase handling
            // always runs first.
            OnPointerPressed(this, e);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            OnPointerReleased(this, e);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            OnPointerMoved(this, e);
        }
        
        private void OnPointerPressed(object? sender, PointerEventArgs args)
        {
            // A null relative element gives coordinates in the top-level's space. OnPressed
            // subtracts the control's transformed clip origin to get local coordinates.
            var currentPoint = args.GetCurrentPoint(null);
            
            // In learn mode a left click only toggles selection and does not start a drag, so
            // _mousePressed stays false.
            if (currentPoint.Properties.IsLeftButtonPressed && IsInMidiLearnMode)
            {
                IsSelected = !IsSelected;
            }
            else
            {
                // Any other press, including non-left buttons, records the start value and begins
                // tracking.
                _valueAtPress = Value;
                OnPressed(currentPoint);
                _mousePressed = true;
            }
        }
        
        private void OnPointerReleased(object? sender, PointerEventArgs args)
        {
            // _mousePressed is cleared before the Command check, so the next move cannot continue
            // this gesture.
            bool mousePressedPreviousValue = _mousePressed;
            _mousePressed = false;

            if (mousePressedPreviousValue)
            {
                // Exact equality is used. A press on the arc that changes Value even slightly, or
                // any drag, suppresses the Command.
                if (Value.Equals(_valueAtPress))
                {
                    Command?.Execute(null);
                }
            }
        }

        private void OnPointerMoved(object? sender, PointerEventArgs args)
        {
            MoveMouse(sender, args);
        }

        /// <summary>
        /// Last pointer Y in whole pixels for vertical drags. It is updated after every move so
        /// each delta is incremental.
        /// </summary>
        private int _mousePressedY;
        /// <summary>
        /// Chosen at press time: true means later moves follow the pointer's angle, false means
        /// they follow vertical distance.
        /// </summary>
        private bool _mousePressedOnArc;
        private bool _mousePressed;

        private void MoveMouse(object? sender, PointerEventArgs args)
        {
            // Moves are swallowed in learn mode so no drag can change the value.
            if (IsInMidiLearnMode)
            {
                args.Handled = true;
                return;
            }
            

            var p = args.GetCurrentPoint(null);

            // Ends the gesture if the left button was released outside this control and no release
            // event arrived.
            if (!p.Properties.IsLeftButtonPressed)
            {
                _mousePressed = false;
            }

            if (_mousePressed)
            {
                OnMoved(p);
            }
            
            // Every move is marked handled, whether or not it changed the value.
            args.Handled = true;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (availableSize.Height > 0 && availableSize.Width > 0)
            {
                // An infinite side is replaced by the other side before taking the smaller one.
                // For example, (Infinity, 80) gives an 80 px square.
                double minSize = Math.Min(double.IsInfinity(availableSize.Width) ? availableSize.Height : availableSize.Width,
                                             double.IsInfinity(availableSize.Height) ? availableSize.Width : availableSize.Height);
                
                AdjustControlParts(new Size(minSize, minSize));
            }

            // Measuring itself is left to the base with the unchanged size. The call above only
            // refreshes _radius and the drawing.
            return base.MeasureOverride(new Size(availableSize.Width, availableSize.Height));
        }

        protected override Size ArrangeOverride(Size finalSize)
        { 
            // The final arrange size is authoritative and overwrites the radius computed during
            // measure.
            AdjustControlParts(finalSize);
            return base.ArrangeOverride(finalSize);
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            
            // Computes _angle before the parts exist. _canvas is still null here, so SetAngle does
            // not draw yet.
            SetAngle(Value);
            
            _content = e.NameScope.Find<Grid>("PART_content");
            _canvas = e.NameScope.Find<Canvas>("PART_canvas");
            
            // The parts are usually not laid out at this point, so the size may be zero and
            // RenderArc returns early until ArrangeOverride runs.
            AdjustControlParts(_content?.Bounds.Size ?? new Size());
        }
        
        private void OnValueChanged(AvaloniaPropertyChangedEventArgs e)
        {
            // A null new value is treated as 0 before conversion to degrees.
            SetAngle((double?)e.NewValue ?? 0);
        }
        
        private void AdjustControlParts(Size size)
        {
            var totalSize = Math.Min(size.Width, size.Height);
            // Integer truncation. A size smaller than twice ArcWidth makes the radius negative,
            // and RenderArc then skips drawing because width and height drop to zero or below.
            _radius = (int)((totalSize / 2) - ArcWidth);
            RenderArc();
        }

        private global::Avalonia.Controls.Shapes.Path BuildArcPath(double startAngle, double endAngle, int width, int height,
            int centerRadius, int thickness, IBrush color,
            double startCornerRadius = 0.0, double endCornerRadius = 0.0)
        {
            // Negative sizes are clamped to 0 because a Path cannot take a negative Width or
            // Height.
            width = Math.Clamp(width, 0, int.MaxValue);
            height = Math.Clamp(height, 0, int.MaxValue);
            // The band spans centerRadius ± thickness/2. With radius 34 and thickness 16, the
            // outer radius is 42 and the inner is 26.
            double halfThickness = thickness / 2.0;
            double outerR = (centerRadius + halfThickness);
            double innerR = (centerRadius - halfThickness);

            // Clamp corner radii to healthy values
            startCornerRadius = Math.Min(startCornerRadius, halfThickness);
            // A corner radius larger than half the band would make the two caps overlap, so it is
            // limited to halfThickness.
            endCornerRadius = Math.Min(endCornerRadius, halfThickness);

            // Geometry is computed around (centerRadius, centerRadius). The ArcWidth margin moves
            // that centre to the middle of the square: 34 + 16 = 50 for a 100 px knob.
            var path = new global::Avalonia.Controls.Shapes.Path
            {
                Fill = color,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
                Width = width,
                Height = height,
                Margin = new Thickness(ArcWidth, ArcWidth, 0, 0)
            };

            // Degenerate path: empty geometry
            if (Math.Abs(endAngle - startAngle) < 0.1)
            {
                // Sweeps under 0.1 degree, such as the value arc at Minimum, produce an empty
                // geometry instead of a malformed figure.
                path.Data = new PathGeometry();
                return path;
            }

            // Corner radii expressed as arc angles in degrees
            double outerStartOffset = (startCornerRadius / outerR) * 57.29577951308232;
            // The factor converts radians to degrees, turning the cap's straight length into an
            // arc angle. On the smaller inner radius the same 3 px covers more degrees: 3/26 rad
            // is about 6.6°, versus 4.1° at 42.
            double innerStartOffset = (startCornerRadius / innerR) * 57.29577951308232;
            double outerEndOffset = (endCornerRadius / outerR) * 57.29577951308232;
            double innerEndOffset = (endCornerRadius / innerR) * 57.29577951308232;

            // Inner and outer arc angle offsets
            double outerStartAngle = startAngle + outerStartOffset;
            // The outer and inner arcs are shortened at both ends by their own offsets, leaving
            // room for the rounded corners.
            double outerEndAngle = endAngle - outerEndOffset;
            double innerStartAngle = startAngle + innerStartOffset;
            double innerEndAngle = endAngle - innerEndOffset;

            // Computed cartesian coordinates
            var outerStart = TranslatePoint(ComputeCartesianCoordinate(outerStartAngle, outerR), centerRadius);
            var outerEnd = TranslatePoint(ComputeCartesianCoordinate(outerEndAngle, outerR), centerRadius);
            var innerStart = TranslatePoint(ComputeCartesianCoordinate(innerStartAngle, innerR), centerRadius);
            var innerEnd = TranslatePoint(ComputeCartesianCoordinate(innerEndAngle, innerR), centerRadius);
            // Points on the radial start and end edges, pulled in from the outer and inner edges
            // by the corner radius, where each rounded corner meets the straight cap line.
            var capStartOuter = TranslatePoint(ComputeCartesianCoordinate(startAngle, outerR - startCornerRadius), centerRadius);
            var capStartInner = TranslatePoint(ComputeCartesianCoordinate(startAngle, innerR + startCornerRadius), centerRadius);
            var capEndOuter = TranslatePoint(ComputeCartesianCoordinate(endAngle, outerR - endCornerRadius), centerRadius);
            var capEndInner = TranslatePoint(ComputeCartesianCoordinate(endAngle, innerR + endCornerRadius), centerRadius);

            // SVG-style arc flag. Without it, sweeps over 180°, for example the 270° track, would
            // be drawn the short way round.
            bool largeArc = outerEndAngle - outerStartAngle > 180.0;

            // Arc radius sizes
            var outerSize = new Size(outerR, outerR);
            var innerSize = new Size(innerR, innerR);
            var startCornerSize = new Size(startCornerRadius, startCornerRadius);
            var endCornerSize = new Size(endCornerRadius, endCornerRadius);

            // Build the figure path
            PathFigure figure;

            // Start cap
            if (startCornerRadius > 0)
            {
                // With a rounded start, the figure begins on the start edge and curves onto the
                // outer arc.
                figure = new PathFigure { StartPoint = capStartOuter, IsClosed = true };
                figure.Segments?.Add(new ArcSegment
                {
                    Point = outerStart,
                    Size = startCornerSize,
                    SweepDirection = SweepDirection.Clockwise
                });
            }
            else
            {
                // With a square start, the figure begins exactly at the outer start corner.
                var startPt = TranslatePoint(ComputeCartesianCoordinate(startAngle, outerR), centerRadius);
                figure = new PathFigure { StartPoint = startPt, IsClosed = true };
            }

            // Outer arc
            figure.Segments?.Add(new ArcSegment
            {
                Point = outerEnd,
                Size = outerSize,
                IsLargeArc = largeArc,
                SweepDirection = SweepDirection.Clockwise
            });

            // End cap
            if (endCornerRadius > 0)
            {
                // Outer corner, straight radial edge, inner corner: the rounded end cap, traced
                // clockwise.
                figure.Segments?.Add(new ArcSegment
                {
                    Point = capEndOuter,
                    Size = endCornerSize,
                    SweepDirection = SweepDirection.Clockwise
                });
                figure.Segments?.Add(new LineSegment { Point = capEndInner });
                figure.Segments?.Add(new ArcSegment
                {
                    Point = innerEnd,
                    Size = endCornerSize,
                    SweepDirection = SweepDirection.Clockwise
                });
            }
            else
            {
                // Square end: straight to the outer end corner, then radially in to the inner end
                // corner.
                var ep = TranslatePoint(ComputeCartesianCoordinate(endAngle, outerR), centerRadius);
                var inEp = TranslatePoint(ComputeCartesianCoordinate(endAngle, innerR), centerRadius);
                figure.Segments?.Add(new LineSegment { Point = ep });
                figure.Segments?.Add(new LineSegment { Point = inEp });
            }

            // Inner arc (reverse direction)
            figure.Segments?.Add(new ArcSegment
            {
                Point = innerStart,
                Size = innerSize,
                IsLargeArc = largeArc,
                SweepDirection = SweepDirection.CounterClockwise
            });

            // Start cap return
            if (startCornerRadius > 0)
            {
                figure.Segments?.Add(new ArcSegment
                {
                    Point = capStartInner,
                    Size = startCornerSize,
                    SweepDirection = SweepDirection.Clockwise
                });
                figure.Segments?.Add(new LineSegment { Point = capStartOuter });
            }

            // IsClosed closes the figure back to StartPoint after the inner arc returns to the
            // start.
            path.Data = new PathGeometry { Figures = { figure } };
            return path;
        }

        /// <summary>
        /// Shifts from centre-origin coordinates to a box whose top-left is the origin, since the
        /// centre sits at (offset, offset).
        /// </summary>
        private static Point TranslatePoint(Point p, int offset) => new Point(p.X + offset, p.Y + offset);

        private void RenderArc()
        {
            // The bounding square of the band's outer edge. For example, 34*2 + 16 = 84.
            int width = _radius * 2 + ArcWidth;
            int height = _radius * 2 + ArcWidth;

            // The NaN checks cannot trigger on ints. The size and _canvas checks stop drawing
            // before layout or template application.
            if (width <= 0 || height <= 0 || double.IsNaN(width) || double.IsNaN(height) || _canvas == null)
                return;

            // Primary arc color
            IBrush primaryBrush = IsInMidiLearnMode ? MidiBrush : ValueColor;

            // Background arc color: same color at low opacity
            var backgroundBrush = primaryBrush;
            // Only solid brushes get a faded track, at alpha 25 of 255. Any other brush type draws
            // the track with the primary brush unchanged.
            if (primaryBrush is ISolidColorBrush solid)
            {
                var c = solid.Color;
                backgroundBrush = new SolidColorBrush(Color.FromArgb(25, c.R, c.G, c.B));
            }

            // Clear previous arc
            _canvas.Children.Clear();

            // Round the value arc's end cap once it reaches the end of the track
            double concaveCornerRadius = _angle >= 269 ? 3.0 : 0;

            // Rounding for the track's ends and the value arc's start. The value arc's end is
            // rounded only once _angle reaches 269°, so a partial arc has a square leading edge.
            const double capPx = 3.0;

            // Background track: full 270 degree sweep
            _canvas.Children.Add(BuildArcPath(0, 270, width, height, _radius, ArcWidth,
                                              backgroundBrush, capPx, capPx));

            // Value arc: from 0 to _angle, primary color
            _canvas.Children.Add(BuildArcPath(0, _angle, width, height, _radius, ArcWidth,
                                              primaryBrush, capPx, concaveCornerRadius));

            // Center text/value display
            var format = "{" + Format + "}";
            // Both drawn arcs start at 0° and share width, height and radius, so the value arc
            // always overlays the track exactly.
            string displayText;
            if (!string.IsNullOrEmpty(Values))
            {
                string[] items = Values.Split(',');
                // Value is clamped to the label indices, then truncated. With "Off,Low,High", 1.7
                // gives "Low" and 5 gives "High".
                int index = (int)Math.Clamp(Value, 0, items.Length - 1);
                displayText = string.Format(format, items[index].Trim()) + Unit;
            }
            else
            {
                // Without labels the number itself is formatted and Unit is appended, so the
                // default Format gives, for example, "13" + "dB".
                displayText = string.Format(format, Value) + Unit;
            }

            // The label area uses the control's explicit Width, or 60 px when Width is unset or
            // not positive. It does not use the measured size.
            double containerWidth = double.IsNaN(Width) || Width <= 0 ? 60.0 : Width;

            // The container is rotated 135°, likely to offset a rotation applied to the canvas by
            // the template so the text stays upright; the code itself only shows the 135° turn.
            var container = new Grid
            {
                Width = containerWidth,
                Height = containerWidth,
                RenderTransform = new RotateTransform(135),
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                RowDefinitions = new RowDefinitions("*"),
                ColumnDefinitions = new ColumnDefinitions("*")
            };
            container.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            container.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;

            // Font size is linear in width and clamped to 8–13: 60 px gives 8 + 20*0.083 ≈ 9.7,
            // and about 100 px or more gives 13.
            double fontSize = Math.Max(8d, Math.Min(13d, 8d + (containerWidth - 40d) * 0.083));

            // Because RenderArc rebuilds everything, any render during editing creates a fresh
            // TextBox seeded from the current Value.
            if (_isEditing)
            {
                // Value.ToString uses the current culture, matching the culture-sensitive
                // double.TryParse in ApplyEditValue.
                _editTextBox = new TextBox
                {
                    Text = Value.ToString(),
                    Foreground = new SolidColorBrush(Colors.White, 1d),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    CaretBrush = new SolidColorBrush(Colors.White, 1d),
                    FontSize = fontSize,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    MinWidth = 30,
                    Padding = new Thickness(0)
                };

                // Enter commits and Escape cancels. Losing focus also commits while _isEditing is
                // still true.
                _editTextBox.KeyDown += OnEditTextBoxKeyDown;
                _editTextBox.LostFocus += OnEditTextBoxLostFocus;

                container.Children.Add(_editTextBox);

                // Focus once the text box has entered the visual tree.
                _editTextBox.AttachedToVisualTree += (s, e) =>
                {
                    // Focus and SelectAll are deferred until the box is in the visual tree, so
                    // typing replaces the whole number.
                    _editTextBox.Focus();
                    _editTextBox.SelectAll();
                };
            }
            else
            {
                // Read-only display shown whenever no edit is in progress.
                var label = new TextBlock
                {
                    Text = displayText,
                    Foreground = new SolidColorBrush(Colors.White, 1d),
                    FontSize = fontSize,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                };
                container.Children.Add(label);
            }

            // Added after the two arcs, so the text is drawn on top of them.
            _canvas.Children.Add(container);
            Canvas.SetLeft(container, 0);
            Canvas.SetTop(container, 0);
        }

        private void OnEditTextBoxKeyDown(object? sender, KeyEventArgs e)
        {
            // Other keys fall through to the TextBox unhandled.
            if (e.Key == Key.Enter)
            {
                ApplyEditValue();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Discards the typed text; Value is not touched.
                CancelEdit();
                e.Handled = true;
            }
        }

        private void OnEditTextBoxLostFocus(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The guard skips the commit when Enter or Escape has already ended editing, since
            // their re-render detaches the box and fires LostFocus.
            if (_isEditing)
                ApplyEditValue();
        }

        internal void SetValueFromUser(double value)
        {
            // Snapping here means typed and keyed values obey the same range and step rules as
            // pointer input.
            Value = Snap(value);
            // Raised with the snapped value, which may differ from the requested one.
            UserValueChanged?.Invoke(Value);
        }

        private double Snap(double value)
        {
            // Math.Clamp throws ArgumentException if Minimum exceeds Maximum.
            value = Math.Clamp(value, Minimum, Maximum);

            // A NaN value passes through unchanged, because Clamp and Max both return NaN for NaN
            // input.
            if (Step > 0 && !double.IsNaN(value))
            {
                // Rounds to the nearest step from Minimum, with halves going away from zero.
                // Rounding to 10 decimals removes float noise such as 0.30000000000000004.
                value = Math.Round(Minimum + Math.Round((value - Minimum) / Step, MidpointRounding.AwayFromZero) * Step, 10);

                // If rounding overshoots a Maximum that is not on the grid, the value steps back
                // once. For example, with Min 0, Max 10, Step 4 and value 10: 2.5 rounds to 3,
                // giving 12, then 8.
                if (value > Maximum)
                    value -= Step;
            }

            // Guards the low side after the step-back, when the range is narrower than one step.
            return Math.Max(value, Minimum);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // Exposes the knob to assistive technology through its own peer type.
            return new RalbenorKnobAutomationPeer(this);
        }

        private void ApplyEditValue()
        {
            // Unparsable text leaves Value unchanged, but editing still ends.
            if (_editTextBox != null && double.TryParse(_editTextBox.Text, out double newValue))
            {
                SetValueFromUser(newValue);
            }

            // Editing is left and the label redrawn whether or not the parse succeeded.
            _isEditing = false;
            _editTextBox = null;
            RenderArc();
        }

        private void CancelEdit()
        {
            _isEditing = false;
            _editTextBox = null;
            RenderArc();
        }

        private void StartEdit()
        {
            // Labelled knobs cannot be typed into, because the typed number would not match a
            // label.
            if (IsInMidiLearnMode || !string.IsNullOrEmpty(Values))
                return;

            _isEditing = true;
            RenderArc();
        }

        public void SetAngle(double value)
        {
            double span = Maximum - Minimum;
            // An empty or inverted range gives ratio 0 rather than dividing by zero or a negative
            // span.
            double ratio = span > 0 ? (value - Minimum) / span : 0;
            ratio = Math.Clamp(ratio, 0.0, 1.0);
            // Truncated to whole degrees. For example, Min 0, Max 100 and value 25 give 67.5,
            // stored as 67.
            _angle = (int)(270 * ratio);

            // Before the template is applied only _angle is stored; OnApplyTemplate and layout
            // draw it later.
            if (_canvas != null)
                RenderArc();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            OnKeyUp(e.Key);
            // Every key-up is marked handled, including keys that do nothing here.
            e.Handled = true;
        }

        private void OnKeyUp(Key key)
        {
            // Learn mode ignores arrow keys so they cannot change a knob being mapped.
            if (IsInMidiLearnMode) return;

            // Right and Up add one Step, Left and Down subtract one, each snapped and reported
            // through SetValueFromUser.
            if (key is Key.Right or Key.Up)
            {
                SetValueFromUser(Value + Step);
            }
            else if (key is Key.Left or Key.Down)
            {
                SetValueFromUser(Value - Step);
            }
        }

        private static Point ComputeCartesianCoordinateWithTranslation(
            double angle, double radius, TranslateTransform trans)
        {
            var pt = ComputeCartesianCoordinate(angle, radius);
            return new Point(pt.X + trans.X, pt.Y + trans.Y);
        }

        private static Point ComputeCartesianCoordinate(double angle, double radius)
        {
            const double RADIANS = Math.PI / 180;
            // Subtracting 90° puts angle 0 at the top, and y grows downward, so angles increase
            // clockwise: 0 is (0,-r) and 90 is (r,0).
            double a = RADIANS * (angle - 90.0);
            double x = radius * Math.Cos(a);
            double y = radius * Math.Sin(a);
            return new Point(x, y);
        }

        private void UpdateView(Point position)
        {
            // Pointer offset from the centre of PART_content, in screen orientation with y
            // pointing down.
            double x = position.X - _content.Bounds.Width * 0.5;
            double y = position.Y - _content.Bounds.Height * 0.5;
            // Atan2 gives radians in (-π, π], so b below falls in [-90, 270) degrees.
            double angD = Math.Atan2(y, x);

            // b is 0 straight down, 90 to the right, 180 up and -90 to the left.
            double b = (90.0 - angD * 180 / Math.PI) % 360.0;
            // Maps b to 0–270 degrees along the arc, clockwise from bottom-left. Left gives 45, up
            // 135, right 225. The bottom gap snaps: between down and bottom-right gives 270,
            // between down and bottom-left gives 0.
            if (b > 0 && b < 45.0) b = 270.0;
            else if (b > -45.0 && b < 0) b = 0.0;
            else if (b < -45.0 && b >= -90) b = Math.Abs(b) - 45.0;
            else if (b > 0.0 && b <= 270.0) b = 270.0 - b + 45.0;

            // Fraction along the arc. For example, pointing straight up gives 135/270 = 0.5, the
            // middle of the range.
            b = Math.Clamp(b / 270.0, 0.0, 1.0);
            // Sets Value directly; callers raise UserValueChanged themselves.
            Value = Snap(b * (Maximum - Minimum) + Minimum);
        }

        private bool IsPointerOverTheArc(Point point)
        {
            // Everything outside the inner square counts as the arc
            int clickableWidth = _radius - ArcWidth / 2;
            // A square test, not a circle: a point farther than _radius - ArcWidth/2 from the
            // centre on either axis counts. With radius 34 and ArcWidth 16 that is 26 px.
            return Math.Abs(_content.Bounds.Width * 0.5 - point.X) > clickableWidth
                   || Math.Abs(_content.Bounds.Height * 0.5 - point.Y) > clickableWidth;
        }

        private void OnPressed(PointerPoint mouse)
        {
            // Without transformed bounds the press is ignored, and _mousePressedOnArc keeps its
            // previous value.
            if(this.GetTransformedBounds() is { } transformedBounds)
            {
                // Converts the top-level pointer position into this control's local coordinates.
                double pointerX = mouse.Position.X - transformedBounds.Clip.X;
                double pointerY = mouse.Position.Y - transformedBounds.Clip.Y;
                var point = new Point(pointerX, pointerY);
            

                // A press on the arc jumps the value to the pointer angle at once and reports it.
                if (IsPointerOverTheArc(point))
                {
                    // Remembered for the whole gesture, so a drag that leaves the arc region keeps
                    // following the angle.
                    _mousePressedOnArc = true;
                    UpdateView(point);
                    UserValueChanged?.Invoke(Value);
                }
                else
                {
                    // A press in the centre starts a vertical drag measured from this Y.
                    _mousePressedOnArc = false;
                    _mousePressedY = (int)mouse.Position.Y;
                }
            }
           
        }

        private void OnMoved(PointerPoint mouse)
        {
            // Follows the pointer's angle, using the mode chosen at press time.
            if (_mousePressedOnArc)
            {
                if(this.GetTransformedBounds() is { } transformedBounds)
                {
                    double pointerX = mouse.Position.X - transformedBounds.Clip.X;
                    double pointerY = mouse.Position.Y - transformedBounds.Clip.Y;
                    var point = new Point(pointerX, pointerY);
                    UpdateView(point);
                }
            }
            else
            {
                double val = Value;
                // Moving up increases the value. For example, 5 px up with Step 1 adds 5, and with
                // Step 0.5 adds 2.5.
                double delta = (_mousePressedY - (int)mouse.Position.Y) * Step;
                Value = Snap(val + delta);
                // The reference is reset each move, so speed depends only on pixels moved since
                // the last event.
                _mousePressedY = (int)mouse.Position.Y;
                SetAngle(Value);
            }

            // Raised after each move in either mode, even if snapping left Value unchanged.
            UserValueChanged?.Invoke(Value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // A colour change needs a full redraw because brushes are baked into the built Paths.
            if (change.Property == ValueColorProperty)
            {
                RenderArc();
            }else if (change.Property == MidiLearnProperty || change.Property == CanMidiLearnProperty)
            {
                // Leaving learn mode drops any selection so no knob stays marked for mapping.
                if (!IsInMidiLearnMode)
                {
                    IsSelected = false;
                }
                
                SetMidiLearnPseudoClasses();
                UpdateMidiTooltipState();
            } 
            else if (change.Property == InputElement.IsFocusedProperty)
            {
                // In learn mode, focus moving elsewhere deselects this knob.
                if (IsInMidiLearnMode && !IsFocused)
                {
                    IsSelected = false;
                }
            }
            else if (change.Property == IsSelectedProperty)
            {
                // Selection changes update the ":selected" pseudo-class for styles and refresh the
                // tooltip flag.
                SetSelectedPseudoClasses();
                UpdateMidiTooltipState();
            }
        }




        private void SetMidiLearnPseudoClasses()
        {
            // Lets styles target learn mode through the ":midilearn" pseudo-class.
            this.PseudoClasses.Set(":midilearn", IsInMidiLearnMode);
        }

        private void SetSelectedPseudoClasses()
        {
            bool selected = IsSelected;
            this.PseudoClasses.Set(":selected", selected);
        }

        public void ApplyMidiValue(byte midiValue)
        {
            // Linear scaling of the byte: 127 gives 1.0 and 64 about 0.504. Larger bytes exceed 1
            // and Snap clamps them to Maximum.
            double normalized = midiValue * 0.007874015748031496;
            double newValue = Minimum + normalized * (Maximum - Minimum);
            // UserValueChanged is not raised here, unlike pointer and keyboard input.
            Value = Snap(newValue);
        }

        public static readonly DirectProperty<RalbenorKnob, bool> MidiLearnProperty =
            AvaloniaProperty.RegisterDirect<RalbenorKnob, bool>(
                nameof(MidiLearn),
                o => o.MidiLearn,
                (o, v) => o.MidiLearn = v);

        private bool _midiLearn;

        /// <summary>
        /// Together with CanMidiLearn it decides IsInMidiLearnMode; both changes trigger a redraw
        /// through SetAngle.
        /// </summary>
        public bool MidiLearn
        {
            get => _midiLearn;
            set => SetAndRaise(MidiLearnProperty, ref _midiLearn, value);
        }

        public void RefreshMidiControlName(MidiMappingData midiMapping)
        {
            // Stores the name built by MidiUtils from the mapping for binding, for example in the
            // MIDI tooltip.
            MidiControlName = MidiUtils.GetMidiControlName(midiMapping, true);
        }

        static RalbenorKnob()
        {
            // Marks these properties as affecting rendering. The arcs themselves are redrawn by
            // the handlers below, not by this call.
            AffectsRender<RalbenorKnob>(PercentageProperty, ValueProperty, MidiLearnProperty, CanMidiLearnProperty, TitleProperty);
            // Every Value change, from any source, updates _angle and redraws.
            ValueProperty.Changed.AddClassHandler<RalbenorKnob>((ralbenorKnob,args) => ralbenorKnob.OnValueChanged(args));
            // Toggling either learn flag redraws so the arc switches between MidiBrush and
            // ValueColor.
            MidiLearnProperty.Changed.AddClassHandler<RalbenorKnob>((x, e) => x.SetAngle(x.Value));
            CanMidiLearnProperty.Changed.AddClassHandler<RalbenorKnob>((x, e) => x.SetAngle(x.Value));
            // A class handler, so double-tapping any knob instance starts inline editing.
            DoubleTappedEvent.AddClassHandler<RalbenorKnob>((x, e) => x.OnKnobDoubleTapped(x, e));
        }
    }
}
