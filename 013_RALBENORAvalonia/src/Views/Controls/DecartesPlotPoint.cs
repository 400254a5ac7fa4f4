/*
 * Shows a selection on a two-axis plane as a low corner (LowX, LowY) and a high corner (HiX, HiY),
 * each axis bounded by its Minimum and Maximum. The control keeps these values in step with two
 * RalbenorRangeSlider template parts in both directions: slider PropertyChanged handlers write the
 * plot's properties, and OnPropertyChanged writes them back with SetCurrentValue. A comparison to
 * four digits of precision stops the two sides from echoing each other. Pointer class handlers
 * registered in the static constructor sort a left press into lower thumb, middle block, upper
 * thumb or none, and each later move turns the pixel delta into value offsets. RenderDecartesPlot
 * places the axes, guide lines, thumb ellipses and value labels; it runs from ArrangeCore and from
 * WhenAnyValue subscriptions that are made on attach and disposed on detach.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using RALBENOR.Utils;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows.Input;

namespace RALBENOR.Avalonia.Views.Controls
{
    /// <summary>
    /// Pointer dragging needs the PART_Canvas template part, and drawing needs all eight named
    /// shape parts. The value labels and the two range sliders are optional.
    /// </summary>
    public class DecartesPlotPoint : TemplatedControl
    {
        /// <summary>
        /// The four Minimum/Maximum properties set the value span of each axis, and
        /// GetPointForValues and TrackMoved divide by that span. Setting Low/Hi values directly
        /// does not clamp them to this span; only pointer drags in TrackMoved clamp.
        /// </summary>
        public static readonly DirectProperty<DecartesPlotPoint, double> MinimumXProperty =
            AvaloniaProperty.RegisterDirect<DecartesPlotPoint, double>(nameof(MinimumX), o => o.MinimumX, (o, v) => o.MinimumX = v);

        private double _minimumX;

        public static readonly DirectProperty<DecartesPlotPoint, double> MinimumYProperty =
            AvaloniaProperty.RegisterDirect<DecartesPlotPoint, double>(nameof(MinimumY), o => o.MinimumY, (o, v) => o.MinimumY = v);

        private double _minimumY;

        public static readonly DirectProperty<DecartesPlotPoint, double> MaximumXProperty =
            AvaloniaProperty.RegisterDirect<DecartesPlotPoint, double>(nameof(MaximumX), o => o.MaximumX, (o, v) => o.MaximumX = v);

        private double _maximumX;

        public static readonly DirectProperty<DecartesPlotPoint, double> MaximumYProperty =
            AvaloniaProperty.RegisterDirect<DecartesPlotPoint, double>(nameof(MaximumY), o => o.MaximumY, (o, v) => o.MaximumY = v);

        private double _maximumY;

        /// <summary>
        /// LowX and HiX are kept in step with the lower and upper selected values of
        /// PART_RangeSliderX. LowY and HiY are kept in step with PART_RangeSliderY in the same way.
        /// </summary>
        public static readonly DirectProperty<DecartesPlotPoint, double> LowXProperty =
            AvaloniaProperty.RegisterDirect<DecartesPlotPoint, double>(nameof(LowX), o => o.LowX, (o, v) => o.LowX = v);

        private double _lowX;

        public static readonly DirectProperty<DecartesPlotPoint, double> HiXProperty =
            AvaloniaProperty.RegisterDirect<DecartesPlotPoint, double>(nameof(HiX), o => o.HiX, (o, v) => o.HiX = v);

        private double _hiX;

        public static readonly DirectProperty<DecartesPlotPoint, double> LowYProperty =
            AvaloniaProperty.RegisterDirect<DecartesPlotPoint, double>(nameof(LowY), o => o.LowY, (o, v) => o.LowY = v);

        private double _lowY;

        public static readonly DirectProperty<DecartesPlotPoint, double> HiYProperty =
            AvaloniaProperty.RegisterDirect<DecartesPlotPoint, double>(nameof(HiY), o => o.HiY, (o, v) => o.HiY = v);

        private double _hiY;


        /// <summary>
        /// This property shares its definition with RalbenorRangeSlider, so a value set here can flow to
        /// the sliders in the template.
        /// </summary>
        public static readonly StyledProperty<Brush?> ThumbBackgroundProperty =
            RalbenorRangeSlider.ThumbBackgroundProperty.AddOwner<DecartesPlotPoint>();


        public static readonly StyledProperty<IBrush?> SegmentColorProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, IBrush?>(nameof(SegmentColor), new SolidColorBrush(Colors.Red));


        /// <summary>
        /// SetValueText uses this as a composite format string with the value as argument 0. With
        /// the default "{0:0} %", a value of 42.6 is shown as "43 %".
        /// </summary>
        public static readonly StyledProperty<string?> ValuesFormatStringProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(ValuesFormatString), "{0:0} %");


        //
        // MIDI

        public static readonly StyledProperty<string?> MidiHeaderTextProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(MidiHeaderText), "MIDI");


        public static readonly StyledProperty<string?> ResetTiltToolTipTextProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(ResetTiltToolTipText), "Reset Tilt");


        public static readonly StyledProperty<string?> ResetPanToolTipTextProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(ResetPanToolTipText), "Reset Pan");


        public static readonly StyledProperty<string?> ResetHomeToolTipTextProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(ResetHomeToolTipText), "Reset Pan and Tilt to Home");

        /// <summary>
        /// Like ThumbBackground, this reuses the slider's property definition through AddOwner, so
        /// both controls share one property identity.
        /// </summary>
        public static readonly StyledProperty<bool> IsMidiLearnProperty =
            RalbenorRangeSlider.IsMidiLearnProperty.AddOwner<DecartesPlotPoint>();


        /// <summary>
        /// This class only stores the MIDI selection flags and texts and does not read them itself.
        /// </summary>
        public static readonly StyledProperty<bool> IsYMidiMaximumSelectedProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, bool>(nameof(IsYMidiMaximumSelected), false);


        public static readonly StyledProperty<bool> IsYMidiMediumSelectedProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, bool>(nameof(IsYMidiMediumSelected), false);


        public static readonly StyledProperty<bool> IsYMidiMinimumSelectedProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, bool>(nameof(IsYMidiMinimumSelected), false);

        public static readonly StyledProperty<string?> YMidiMinimumTextProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(YMidiMinimumText));


        public static readonly StyledProperty<string?> YMidiMediumTextProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(YMidiMediumText));


        public static readonly StyledProperty<string?> YMidiMaximumTextProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(YMidiMaximumText));


        public static readonly StyledProperty<bool> IsXMidiMaximumSelectedProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, bool>(nameof(IsXMidiMaximumSelected), false);


        public static readonly StyledProperty<bool> IsXMidiMediumSelectedProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, bool>(nameof(IsXMidiMediumSelected), false);


        public static readonly StyledProperty<bool> IsXMidiMinimumSelectedProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, bool>(nameof(IsXMidiMinimumSelected), false);


        public static readonly StyledProperty<string?> XMidiMinimumTextProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(XMidiMinimumText));


        public static readonly StyledProperty<string?> XMidiMediumTextProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(XMidiMediumText));


        public static readonly StyledProperty<string?> XMidiMaximumTextProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, string?>(nameof(XMidiMaximumText));


        /// <summary>
        /// When this is true, TrackMoved multiplies both drag offsets by FineMovementScale before
        /// applying them.
        /// </summary>
        public static readonly StyledProperty<bool> FineMovementEnabledProperty =
            RalbenorRangeSlider.FineMovementEnabledProperty.AddOwner<DecartesPlotPoint>();

        /// <summary>
        /// Suppose a 60-pixel drag on a 600-pixel-wide canvas over a 0..100 range. That gives an
        /// offset of 10 units, and fine movement reduces it to about 1.67.
        /// </summary>
        private const double FineMovementScale = 1.0 / 6.0;


        /// <summary>
        /// When false, TrackMoved sets the X offset to zero, so dragging cannot change X. The X
        /// slider and direct property sets can still change it.
        /// </summary>
        public static readonly StyledProperty<bool> IsXAvailableProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, bool>(nameof(IsXAvailable), true);


        public static readonly StyledProperty<bool> IsYAvailableProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, bool>(nameof(IsYAvailable), true);

        /// <summary>
        /// This class only stores ShowResetButtons and the three reset commands below and does not
        /// invoke them itself.
        /// </summary>
        public static readonly StyledProperty<bool> ShowResetButtonsProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, bool>(nameof(ShowResetButtons), false);


        
        public static readonly StyledProperty<ICommand?> ResetXCommandProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, ICommand?>(nameof(ResetXCommand), null);

        
        public static readonly StyledProperty<ICommand?> ResetYCommandProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, ICommand?>(nameof(ResetYCommand), null);

        
        public static readonly StyledProperty<ICommand?> ResetHomeCommandProperty =
            AvaloniaProperty.Register<DecartesPlotPoint, ICommand?>(nameof(ResetHomeCommand), null);

        // Part members
        private Canvas? _canvasPart;
        /// <summary>
        /// OnApplyTemplate fills these from named template parts, and any of them can be null. The
        /// four labels are optional because SetValueText skips null ones.
        /// </summary>
        private TextBlock? _lowXPart;
        private TextBlock? _hiXPart;
        private TextBlock? _lowYPart;
        private TextBlock? _hiYPart;
        /// <summary>
        /// RenderDecartesPlot returns without drawing unless both axes, both ellipses and all four
        /// guide lines below were found.
        /// </summary>
        private global::Avalonia.Controls.Shapes.Line? _xAxisPart;
        private global::Avalonia.Controls.Shapes.Line? _yAxisPart;
        private global::Avalonia.Controls.Shapes.Ellipse? _lowEllipsePart;
        private global::Avalonia.Controls.Shapes.Ellipse? _hiEllipsePart;
        /// <summary>
        /// These are a horizontal and a vertical guide line through each thumb centre, each
        /// spanning the full canvas.
        /// </summary>
        private global::Avalonia.Controls.Shapes.Line? _lowXLine;
        private global::Avalonia.Controls.Shapes.Line? _lowYLine;
        private global::Avalonia.Controls.Shapes.Line? _hiXLine;
        private global::Avalonia.Controls.Shapes.Line? _hiYLine;

        /// <summary>
        /// A press sets the drag target and a release resets it to None. TrackMoved changes values
        /// only when the target is not None.
        /// </summary>
        private enum MovingType { LowerThumb, MiddlePart, UpperThumb, None };
        private MovingType _movingType = MovingType.None;

        private RalbenorRangeSlider? _rangeSliderY;
        private RalbenorRangeSlider? _rangeSliderX;

        /// <summary>
        /// This is the pointer position in canvas coordinates at the last press or move. Each move
        /// applies only the delta since this point, so offsets add up step by step rather than
        /// being measured from the press.
        /// </summary>
        private Point _lastCanvasPoint;

        /// <summary>
        /// A new set is created on each attach because a disposed CompositeDisposable disposes
        /// anything added to it afterwards at once.
        /// </summary>
        private CompositeDisposable _disposables = new CompositeDisposable();

        /// <summary>
        /// GetPointForValues insets the plot by this radius on every side, so thumb centres stay at
        /// least one radius inside the canvas. TrackPressed builds its hit regions from one and two
        /// radii.
        /// </summary>
        private readonly double _thumbRadius = 6;

        /// <summary>
        /// ArrangeOverride first sets these from the control's own arranged size. ArrangeCore then
        /// replaces them with the canvas part's bounds when that part exists.
        /// </summary>
        private double _canvasHeight;
        private double _canvasWidth;

        /// <summary>
        /// This guards against re-entry: a RenderDecartesPlot call that arrives while a render is
        /// running returns at once.
        /// </summary>
        private bool _isRendering;

        /// <summary>
        /// SetAndRaise raises a change only when the value actually differs. That change reaches
        /// OnPropertyChanged for slider sync and WhenAnyValue for redraws.
        /// </summary>
        public double MinimumX { get { return _minimumX; } set { SetAndRaise(MinimumXProperty, ref _minimumX, value); } }

        public double MinimumY { get { return _minimumY; } set { SetAndRaise(MinimumYProperty, ref _minimumY, value); } }

        public double MaximumX { get { return _maximumX; } set { SetAndRaise(MaximumXProperty, ref _maximumX, value); } }

        public double MaximumY { get { return _maximumY; } set { SetAndRaise(MaximumYProperty, ref _maximumY, value); } }

        public double LowX { get { return _lowX; } set { SetAndRaise(LowXProperty, ref _lowX, value); } }

        public double HiX { get { return _hiX; } set { SetAndRaise(HiXProperty, ref _hiX, value); } }

        public double LowY { get { return _lowY; } set { SetAndRaise(LowYProperty, ref _lowY, value); } }

        public double HiY { get { return _hiY; } set { SetAndRaise(HiYProperty, ref _hiY, value); } }

        public Brush? ThumbBackground
        {
            get => GetValue(ThumbBackgroundProperty);
            set => SetValue(ThumbBackgroundProperty, value);
        }

        public IBrush? SegmentColor
        {
            get => GetValue(SegmentColorProperty);
            set => SetValue(SegmentColorProperty, value);
        }

        public string? ValuesFormatString
        {
            get => GetValue(ValuesFormatStringProperty);
            set => SetValue(ValuesFormatStringProperty, value);
        }

        //
        // MIDI

        public string? MidiHeaderText
        {
            get => GetValue(MidiHeaderTextProperty);
            set => SetValue(MidiHeaderTextProperty, value);
        }

        public string? ResetTiltToolTipText
        {
            get => GetValue(ResetTiltToolTipTextProperty);
            set => SetValue(ResetTiltToolTipTextProperty, value);
        }

        public string? ResetPanToolTipText
        {
            get => GetValue(ResetPanToolTipTextProperty);
            set => SetValue(ResetPanToolTipTextProperty, value);
        }

        public string? ResetHomeToolTipText
        {
            get => GetValue(ResetHomeToolTipTextProperty);
            set => SetValue(ResetHomeToolTipTextProperty, value);
        }

        public bool IsMidiLearn
        {
            get => GetValue(IsMidiLearnProperty);
            set => SetValue(IsMidiLearnProperty, value);
        }

        #region Y MIDI Properties

        public bool IsYMidiMaximumSelected
        {
            get => GetValue(IsYMidiMaximumSelectedProperty);
            set => SetValue(IsYMidiMaximumSelectedProperty, value);
        }

        public bool IsYMidiMediumSelected
        {
            get => GetValue(IsYMidiMediumSelectedProperty);
            set => SetValue(IsYMidiMediumSelectedProperty, value);
        }

        public bool IsYMidiMinimumSelected
        {
            get => GetValue(IsYMidiMinimumSelectedProperty);
            set => SetValue(IsYMidiMinimumSelectedProperty, value);
        }

        public string? YMidiMinimumText
        {
            get => GetValue(YMidiMinimumTextProperty);
            set => SetValue(YMidiMinimumTextProperty, value);
        }

        public string? YMidiMediumText
        {
            get => GetValue(YMidiMediumTextProperty);
            set => SetValue(YMidiMediumTextProperty, value);
        }

        public string? YMidiMaximumText
        {
            get => GetValue(YMidiMaximumTextProperty);
            set => SetValue(YMidiMaximumTextProperty, value);
        }

        #endregion

        #region X MIDI Properties

        public bool IsXMidiMaximumSelected
        {
            get => GetValue(IsXMidiMaximumSelectedProperty);
            set => SetValue(IsXMidiMaximumSelectedProperty, value);
        }

        public bool IsXMidiMediumSelected
        {
            get => GetValue(IsXMidiMediumSelectedProperty);
            set => SetValue(IsXMidiMediumSelectedProperty, value);
        }

        public bool IsXMidiMinimumSelected
        {
            get => GetValue(IsXMidiMinimumSelectedProperty);
            set => SetValue(IsXMidiMinimumSelectedProperty, value);
        }

        public string? XMidiMinimumText
        {
            get => GetValue(XMidiMinimumTextProperty);
            set => SetValue(XMidiMinimumTextProperty, value);
        }

        public string? XMidiMediumText
        {
            get => GetValue(XMidiMediumTextProperty);
            set => SetValue(XMidiMediumTextProperty, value);
        }

        public string? XMidiMaximumText
        {
            get => GetValue(XMidiMaximumTextProperty);
            set => SetValue(XMidiMaximumTextProperty, value);
        }

        #endregion

        public bool FineMovementEnabled
        {
            get => GetValue(FineMovementEnabledProperty);
            set => SetValue(FineMovementEnabledProperty, value);
        }

        public bool IsXAvailable
        {
            get => GetValue(IsXAvailableProperty);
            set => SetValue(IsXAvailableProperty, value);
        }

        public bool IsYAvailable
        {
            get => GetValue(IsYAvailableProperty);
            set => SetValue(IsYAvailableProperty, value);
        }

        public bool ShowResetButtons
        {
            get => GetValue(ShowResetButtonsProperty);
            set => SetValue(ShowResetButtonsProperty, value);
        }

        public ICommand? ResetXCommand
        {
            get => GetValue(ResetXCommandProperty);
            set => SetValue(ResetXCommandProperty, value);
        }

        public ICommand? ResetYCommand
        {
            get => GetValue(ResetYCommandProperty);
            set => SetValue(ResetYCommandProperty, value);
        }

        public ICommand? ResetHomeCommand
        {
            get => GetValue(ResetHomeCommandProperty);
            set => SetValue(ResetHomeCommandProperty, value);
        }

        /// <summary>
        /// Find returns null for a part the template lacks, so every later use checks for null. The
        /// handlers are subscribed here, and OnAttachedToVisualTree removes them before adding them
        /// again, so whichever of the two runs first leaves one subscription.
        /// </summary>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _canvasPart = e.NameScope.Find<Canvas>("PART_Canvas");
            _lowXPart = e.NameScope.Find<TextBlock>("PART_LowXLabel");
            _hiXPart = e.NameScope.Find<TextBlock>("PART_HiXLabel");
            _lowYPart = e.NameScope.Find<TextBlock>("PART_LowYLabel");
            _hiYPart = e.NameScope.Find<TextBlock>("PART_HiYLabel");
            _xAxisPart = e.NameScope.Find<global::Avalonia.Controls.Shapes.Line>("PART_xAxis");
            _yAxisPart = e.NameScope.Find<global::Avalonia.Controls.Shapes.Line>("PART_yAxis");
            _lowEllipsePart = e.NameScope.Find<global::Avalonia.Controls.Shapes.Ellipse>("PART_LowEllipse");
            _hiEllipsePart = e.NameScope.Find<global::Avalonia.Controls.Shapes.Ellipse>("PART_HiEllipse");
            _lowXLine = e.NameScope.Find<global::Avalonia.Controls.Shapes.Line>("PART_xLowLine");
            _lowYLine = e.NameScope.Find<global::Avalonia.Controls.Shapes.Line>("PART_yLowLine");
            _hiXLine = e.NameScope.Find<global::Avalonia.Controls.Shapes.Line>("PART_xHiLine");
            _hiYLine = e.NameScope.Find<global::Avalonia.Controls.Shapes.Line>("PART_yHiLine");
            _rangeSliderX = e.NameScope.Find<RalbenorRangeSlider>("PART_RangeSliderX");
            _rangeSliderY = e.NameScope.Find<RalbenorRangeSlider>("PART_RangeSliderY");

            if (_rangeSliderX != null)
            {
                _rangeSliderX.PropertyChanged += OnRangeSliderXPropertyChanged;
            }

            if (_rangeSliderY != null)
            {
                _rangeSliderY.PropertyChanged += OnRangeSliderYPropertyChanged;
            }
        }

        /// <summary>
        /// This copies the Y slider's upper or lower selected value into HiY or LowY. The
        /// four-digit comparison ends the feedback loop: setting HiY makes OnPropertyChanged push
        /// the value to the slider, the slider raises PropertyChanged again, the values now match,
        /// and nothing more is set.
        /// </summary>
        private void OnRangeSliderYPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            var rangeSlider = sender as RalbenorRangeSlider;
            if (rangeSlider != null)
            {
                // The property is matched either by its registered name or by its identity.
                if (e.Property.Name.Equals("UpperSelectedValue") || e.Property.Equals(RalbenorRangeSlider.UpperSelectedValueProperty))
                {
                    if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(HiY, rangeSlider.UpperSelectedValue))
                    {
                        HiY = rangeSlider.UpperSelectedValue;
                        // Each change event carries a single property, so returning here only
                        // skips a check that could not match.
                        return;
                    }
                }

                if (e.Property.Name.Equals("LowerSelectedValue") || e.Property.Equals(RalbenorRangeSlider.LowerSelectedValueProperty))
                {
                    if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(LowY, rangeSlider.LowerSelectedValue))
                    {
                        LowY = rangeSlider.LowerSelectedValue;
                    }
                }
            }
        }

        /// <summary>
        /// This mirrors the Y handler for the X slider, with HiX and LowX as targets.
        /// </summary>
        private void OnRangeSliderXPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            var rangeSlider = sender as RalbenorRangeSlider;
            if (rangeSlider != null)
            {
                if (e.Property.Name.Equals("UpperSelectedValue") || e.Property.Equals(RalbenorRangeSlider.UpperSelectedValueProperty))
                {
                    if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(HiX, rangeSlider.UpperSelectedValue))
                    {
                        HiX = rangeSlider.UpperSelectedValue;
                        return;
                    }
                }

                if (e.Property.Name.Equals("LowerSelectedValue") || e.Property.Equals(RalbenorRangeSlider.LowerSelectedValueProperty))
                {
                    if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(LowX, rangeSlider.LowerSelectedValue))
                    {
                        LowX = rangeSlider.LowerSelectedValue;
                    }
                }
            }
        }

        /// <summary>
        /// Only the four Low/Hi values are pushed to the sliders; Minimum and Maximum are not
        /// synced here. SetCurrentValue changes the slider's value without replacing a binding set
        /// on that slider property.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property.Equals(LowYProperty))
            {
                _rangeSliderY?.SetCurrentValue(RalbenorRangeSlider.LowerSelectedValueProperty, LowY);
            }
            else
            if (change.Property.Equals(LowXProperty))
            {
                _rangeSliderX?.SetCurrentValue(RalbenorRangeSlider.LowerSelectedValueProperty, LowX);
            }
            else
            if (change.Property.Equals(HiYProperty))
            {
                _rangeSliderY?.SetCurrentValue(RalbenorRangeSlider.UpperSelectedValueProperty, HiY);
            }
            else
            if (change.Property.Equals(HiXProperty))
            {
                _rangeSliderX?.SetCurrentValue(RalbenorRangeSlider.UpperSelectedValueProperty, HiX);
            }
        }

        /// <summary>
        /// Class handlers run for presses, releases and moves that target this control directly or
        /// bubble up from its template children. With the default handledEventsToo of false, events
        /// already marked handled by a child do not arrive. A control whose template has no canvas
        /// part ignores the pointer.
        /// </summary>
        static DecartesPlotPoint()
        {
            PointerPressedEvent.AddClassHandler<DecartesPlotPoint>((x, e) => { if (x._canvasPart != null) { x.TrackPressed(x, e); } }, global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble);
            PointerReleasedEvent.AddClassHandler<DecartesPlotPoint>((x, e) => { if (x._canvasPart != null) { x.TrackReleased(x, e); } }, global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble);
            PointerMovedEvent.AddClassHandler<DecartesPlotPoint>((x, e) => { if (x._canvasPart != null) { x.TrackMoved(x, e); } }, global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble);

        }

        /// <summary>
        /// Hit regions use canvas pixels, where Y grows downward, so the high point has the smaller
        /// Y. Take a 212x212 canvas, ranges 0..100, Low (25,25) and Hi (75,75): lowPoint is
        /// (56,156) and highPoint is (156,56). A press at (60,150) has Y ≥ 144 and X ≤ 68, so it
        /// picks the lower thumb. A press at (100,100) fails that test, has 62 ≤ Y &lt; 150 and 62
        /// &lt; X ≤ 150, and so picks the middle block.
        /// </summary>
        private void TrackPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                Point point = e.GetPosition(_canvasPart);
                _lastCanvasPoint = point;

                double width = _canvasWidth;
                double height = _canvasHeight;

                Point lowPoint = GetPointForValues(width, height, LowX, LowY);
                Point highPoint = GetPointForValues(width, height, HiX, HiY);

                // When both corners coincide to four digits, a press on either thumb region
                // becomes MiddlePart. Dragging then moves the two corners together instead of
                // splitting them.
                bool lowAndHiPointsDifferent = !RALBENOR.Utils.Utils.Equals4DigitPrecision(LowX, HiX) || !RALBENOR.Utils.Utils.Equals4DigitPrecision(LowY, HiY);

                // Detect clicking in a very specific region since the thumb has a Circle shape
                if (point.Y >= (lowPoint.Y - (2 * _thumbRadius))
                    && point.X <= (lowPoint.X + (2 * _thumbRadius)))
                {
                    // The lower region covers everything at or below a band two radii above the
                    // low point and left of two radii past it, not just the circle. Because it is
                    // tested first, it wins where it overlaps the other regions.
                    _movingType = lowAndHiPointsDifferent ? MovingType.LowerThumb : MovingType.MiddlePart;
                }
                else
                if (point.Y < (lowPoint.Y - (_thumbRadius))
                    && point.Y >= (highPoint.Y + (_thumbRadius))
                    && point.X > (lowPoint.X + (_thumbRadius))
                    && point.X <= (highPoint.X - _thumbRadius)
                )
                {
                    _movingType = MovingType.MiddlePart;
                }
                else
                // Detect clicking in a very specific region since the thumb has a Circle shape
                if (point.Y <= (highPoint.Y + (2 * _thumbRadius))
                    && point.X > (highPoint.X - (2 * _thumbRadius)))
                {
                    _movingType = lowAndHiPointsDifferent ? MovingType.UpperThumb : MovingType.MiddlePart;
                }
                else
                {
                    _movingType = MovingType.None;
                }

                // The event is marked handled only when something was grabbed, so other presses
                // keep routing.
                if (_movingType != MovingType.None)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Releasing any button ends the drag.
        /// </summary>
        private void TrackReleased(object? sender, PointerReleasedEventArgs e)
        {
            _movingType = MovingType.None;
        }

        /// <summary>
        /// This runs on every pointer move, with or without a pressed button. With no drag target,
        /// no values change, but the last point is still updated. The pixel delta is divided by the
        /// full canvas size and scaled by the span. For example, on a 212-pixel-wide canvas with
        /// span 100, a move of 21.2 px to the right gives an X offset of 10.
        /// </summary>
        private void TrackMoved(object? sender, PointerEventArgs e)
        {
            double width = _canvasWidth;
            double height = _canvasHeight;
            Point point = e.GetPosition(_canvasPart);

            double relativeCanvasXOffset = (point.X - _lastCanvasPoint.X) / width;
            double totalDimensionX = MaximumX - MinimumX;
            double xValueOffset = relativeCanvasXOffset * totalDimensionX;

            // The operands are reversed compared with X because screen Y grows downward: moving
            // the pointer up gives a positive value offset.
            double relativeCanvasYOffset = (_lastCanvasPoint.Y - point.Y) / height;
            double totalDimensionY = MaximumY - MinimumY;
            double yValueOffset = relativeCanvasYOffset * totalDimensionY;
            if (!IsXAvailable)
            {
                xValueOffset = 0;
            }

            if (!IsYAvailable)
            {
                yValueOffset = 0;
            }

            if (FineMovementEnabled)
            {
                xValueOffset *= FineMovementScale;
                yValueOffset *= FineMovementScale;
            }

            // All four candidates are computed and clamped before the branch. Each thumb mode then
            // uses only the pair it needs.
            double newHiX = HiX + xValueOffset;
            // Clamping each candidate keeps a single dragged thumb inside its axis range even when
            // the pointer leaves the canvas.
            newHiX = Math.Clamp(newHiX, MinimumX, MaximumX);

            double newHiY = HiY + yValueOffset;
            newHiY = Math.Clamp(newHiY, MinimumY, MaximumY);

            double newLowX = LowX + xValueOffset;
            newLowX = Math.Clamp(newLowX, MinimumX, MaximumX);

            double newLowY = LowY + yValueOffset;
            newLowY = Math.Clamp(newLowY, MinimumY, MaximumY);

            // If the new low value passes the high value on an axis, the high value is pushed to
            // the same value, so Low ≤ Hi holds on each axis. With HiX 50, LowX 48 and an offset
            // of +5, newLowX is 53, and both HiX and LowX become 53.
            if (_movingType == MovingType.LowerThumb)
            {
                if (newLowX > HiX)
                {
                    HiX = newLowX;
                }

                LowX = newLowX;

                if (newLowY > HiY)
                {
                    HiY = newLowY;
                }

                LowY = newLowY;
            }
            else if (_movingType == MovingType.MiddlePart)
            {
                // This uses the raw offsets, not the clamped candidates, so the block keeps its
                // size. Each offset is limited so that LowX cannot go below MinimumX and HiX
                // cannot go above MaximumX. With LowX 10, HiX 90, range 0..100 and an offset of
                // +15, the result is min(max(15,-10),10), which is 10, so the block moves to
                // 20..100.
                double blockXOffset = Math.Min(Math.Max(xValueOffset, MinimumX - LowX), MaximumX - HiX);
                double blockYOffset = Math.Min(Math.Max(yValueOffset, MinimumY - LowY), MaximumY - HiY);
                HiX += blockXOffset;
                HiY += blockYOffset;
                LowX += blockXOffset;
                LowY += blockYOffset;
            }
            else
            if (_movingType == MovingType.UpperThumb)
            {
                // This mirrors the lower thumb case: a high value dragged below the low value
                // pulls the low value down to it.
                if (LowX > newHiX)
                {
                    LowX = newHiX;
                }

                HiX = newHiX;

                if (LowY > newHiY)
                {
                    LowY = newHiY;
                }

                HiY = newHiY;
            }

            // Storing the point here makes the next move apply only the new delta.
            _lastCanvasPoint = point;
        }

        /// <summary>
        /// The stored size is provisional: the ArrangeCore override calls this through
        /// base.ArrangeCore and then replaces it with the canvas bounds.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            _canvasHeight = finalSize.Height;
            _canvasWidth = finalSize.Width;
            return base.ArrangeOverride(finalSize);
        }

        protected override void OnMeasureInvalidated()
        {
            base.OnMeasureInvalidated();
        }

        /// <summary>
        /// After the base arrange the canvas has its new bounds. Reading them and rendering here
        /// makes the geometry follow every resize.
        /// </summary>
        protected override void ArrangeCore(Rect finalRect)
        {
            base.ArrangeCore(finalRect);

            if (_canvasPart is Canvas canvasPart)
            {
                Rect bounds = canvasPart.Bounds;
                _canvasWidth = bounds.Width;
                _canvasHeight = bounds.Height;
                RenderDecartesPlot();
            }
        }

        /// <summary>
        /// WhenAnyValue emits the current values as soon as it is subscribed, so attaching starts a
        /// render at once. That render returns early if the template parts have not been found yet.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Disposing the previous set first ends any subscriptions left from an earlier attach
            // before new ones are made.
            _disposables.Dispose();
            _disposables = new CompositeDisposable();

            if (_rangeSliderX != null)
            {
                _rangeSliderX.PropertyChanged -= OnRangeSliderXPropertyChanged;
                _rangeSliderX.PropertyChanged += OnRangeSliderXPropertyChanged;
            }

            if (_rangeSliderY != null)
            {
                _rangeSliderY.PropertyChanged -= OnRangeSliderYPropertyChanged;
                _rangeSliderY.PropertyChanged += OnRangeSliderYPropertyChanged;
            }

            // Any change to a corner value redraws the plot. Inside RenderDecartesPlot, the
            // _isRendering guard blocks nested redraws.
            this.WhenAnyValue(o => o.LowX, o => o.LowY, o => o.HiX, o => o.HiY)
                .Subscribe(_ => RenderDecartesPlot())
                .DisposeWith(_disposables);

            // A change to any axis bound also redraws, because GetPointForValues maps pixels using
            // the span.
            this.WhenAnyValue(o => o.MaximumX, o => o.MaximumY, o => o.MinimumX, o => o.MinimumY)
                .Subscribe(_ => RenderDecartesPlot())
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// All four labels are refreshed on each render, and any label missing from the template is
        /// skipped.
        /// </summary>
        private void FillValuesTextBlocks()
        {
            SetValueText(_lowYPart, LowY);
            SetValueText(_hiYPart, HiY);
            SetValueText(_lowXPart, LowX);
            SetValueText(_hiXPart, HiX);
        }

        private void SetValueText(TextBlock? textBlock, double value)
        {
            if (textBlock != null)
            {
                // string.Format throws ArgumentNullException when the format is null. Because
                // RenderDecartesPlot calls this inside its try block, the finally block still
                // clears _isRendering.
                textBlock.Text = string.Format(ValuesFormatString, value);
            }
        }

        /// <summary>
        /// The slider handlers added in OnApplyTemplate are removed here. Re-attaching adds them
        /// back.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // Disposing ends both WhenAnyValue subscriptions, so property changes while detached
            // do not redraw. The next attach recreates the set.
            base.OnDetachedFromVisualTree(e);
            _disposables.Dispose();
            if (_rangeSliderX != null)
            {
                _rangeSliderX.PropertyChanged -= OnRangeSliderXPropertyChanged;
            }

            if (_rangeSliderY != null)
            {
                _rangeSliderY.PropertyChanged -= OnRangeSliderYPropertyChanged;
            }
        }

        /// <summary>
        /// The parts are copied to locals so that the null checks and the drawing use the same
        /// references.
        /// </summary>
        private void RenderDecartesPlot()
        {
            global::Avalonia.Controls.Shapes.Line? xAxisPart = _xAxisPart;
            global::Avalonia.Controls.Shapes.Line? yAxisPart = _yAxisPart;
            global::Avalonia.Controls.Shapes.Ellipse? lowEllipsePart = _lowEllipsePart;
            global::Avalonia.Controls.Shapes.Ellipse? hiEllipsePart = _hiEllipsePart;
            global::Avalonia.Controls.Shapes.Line? lowXLine = _lowXLine;
            global::Avalonia.Controls.Shapes.Line? lowYLine = _lowYLine;
            global::Avalonia.Controls.Shapes.Line? hiXLine = _hiXLine;
            global::Avalonia.Controls.Shapes.Line? hiYLine = _hiYLine;

            if (_isRendering
                || xAxisPart == null
                || yAxisPart == null
                || lowEllipsePart == null
                || hiEllipsePart == null
                || lowXLine == null
                || lowYLine == null
                || hiXLine == null
                || hiYLine == null
            )
                return;

            // The finally block resets the guard even if formatting or layout calls throw. Without
            // it, a single failure would stop every later render.
            try
            {
                _isRendering = true;
                FillValuesTextBlocks();

                double width = _canvasWidth;
                double height = _canvasHeight;

                // The axes cross at the canvas centre. GetPointForValues maps that centre to the
                // midpoint of each range, for example 50 on 0..100.
                xAxisPart.StartPoint = new Point(0, height / 2);
                xAxisPart.EndPoint = new Point(width, height / 2);

                yAxisPart.StartPoint = new Point(width / 2, 0);
                yAxisPart.EndPoint = new Point(width / 2, height);

                Point lowPoint = GetPointForValues(width, height, LowX, LowY);

                lowXLine.StartPoint = new Point(0, lowPoint.Y);
                lowXLine.EndPoint = new Point(width, lowPoint.Y);

                lowYLine.StartPoint = new Point(lowPoint.X, 0);
                lowYLine.EndPoint = new Point(lowPoint.X, height);

                // Canvas.SetLeft and SetTop position the ellipse's top-left corner, so subtracting
                // the radius centres the ellipse on the point.
                Canvas.SetLeft(lowEllipsePart, lowPoint.X - _thumbRadius);
                Canvas.SetTop(lowEllipsePart, lowPoint.Y - _thumbRadius);

                Point hiPoint = GetPointForValues(width, height, HiX, HiY);

                hiXLine.StartPoint = new Point(0, hiPoint.Y);
                hiXLine.EndPoint = new Point(width, hiPoint.Y);

                hiYLine.StartPoint = new Point(hiPoint.X, 0);
                hiYLine.EndPoint = new Point(hiPoint.X, height);

                Canvas.SetLeft(hiEllipsePart, hiPoint.X - _thumbRadius);
                Canvas.SetTop(hiEllipsePart, hiPoint.Y - _thumbRadius);
            }
            finally
            {
                _isRendering = false;
            }
        }

        /// <summary>
        /// This maps values to canvas pixels inside an area inset by one thumb radius on each side,
        /// with Y flipped so that larger values sit higher. If Maximum equals Minimum, the division
        /// gives NaN when the value equals Minimum, and infinity otherwise.
        /// </summary>
        private Point GetPointForValues(double width, double height, double xValue, double yValue)
        {
            double adjWidth = width - (2 * _thumbRadius);
            double adjHeight = height - (2 * _thumbRadius);

            double xDimension = MaximumX - MinimumX;
            double yDimension = MaximumY - MinimumY;

            // The value's distance from MinimumX is divided by the full span. With MinimumX 0,
            // MaximumX 100, xValue 25 and width 212, adjWidth is 200 and the offset is 50 before
            // the radius shift.
            double xPixelOffset = ((xValue - MinimumX) / xDimension) * adjWidth;

            // With MinimumY 0, MaximumY 100, yValue 25 and height 212, adjHeight is 200 and the
            // fraction is 0.25. That gives 200 − 50 = 150, and adding the radius gives 156.
            double yPercentOfHeight = (yValue - MinimumY) / yDimension;
            double yPixelOffset = adjHeight - (yPercentOfHeight * adjHeight);
            xPixelOffset += _thumbRadius;
            yPixelOffset += _thumbRadius;
            return new Point(xPixelOffset, yPixelOffset);
        }
    }
}
