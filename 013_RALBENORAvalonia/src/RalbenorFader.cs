/*
 * A vertical fader control that turns a numeric thumb position into a vertical translation of its
 * thumb part and shows a mapped text value inside the thumb. Pointer presses anywhere on the
 * hosting top level go through ProcessClick. While the left button is down, the vertical distance
 * since the last recorded Y becomes an exponential value step, clamped to the min/max range. When
 * IsOscillating is set, UI updates for ThumbPosition and MappedValue are throttled to one every 50
 * ms while attached, and skipped while detached. The template must be applied before thumb and
 * text updates have any visible effect. The top-level listener lives between visual-tree attach
 * and detach, or until Dispose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Diagnostics;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Reactive;
using RALBENOR.Data.Fixtures;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;

namespace RALBENOR.Avalonia
{
    /// <summary>
    /// Draws a fader style slider
    /// </summary>
    public class RalbenorFader : TemplatedControl, IRalbenorFaderControl, IDisposable
    {
        public const float HeaderWidthScaleFactor = 0.205f;

        public static readonly StyledProperty<string> MappingNameProperty = AvaloniaProperty.Register<RalbenorFader, string>(
            nameof(MappingName), string.Empty);
        public string MappingName
        {
            get => GetValue(MappingNameProperty);
            set => SetValue(MappingNameProperty, value);
        }

        /// <summary>
        /// Bindings reach the private MappedValue property only through this direct property, whose
        /// accessors go through the null-checking static methods below.
        /// </summary>
        public static readonly DirectProperty<RalbenorFader, string> MappedValueProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, string>(
            nameof(MappedValue), GetMappedValue, SetMappedValue);

        
        private static string GetMappedValue(RalbenorFader ralbenorFader)
            => ralbenorFader?.MappedValue ?? string.Empty;

        private static void SetMappedValue(RalbenorFader ralbenorFader, string mappedValue)
        {
            if (ralbenorFader is not null)
                ralbenorFader.MappedValue = mappedValue;
        }

        /// <summary>
        /// Starts at MinValue so the first change always counts as long past the throttle interval
        /// and reaches the UI at once.
        /// </summary>
        private DateTimeOffset _mappedValueLastChangedAt = DateTimeOffset.MinValue;

        private string _mappedValue;

        private string MappedValue
        {
            get => _mappedValue;

            // The new text is always stored and raised; only the push into the thumb is throttled,
            // and the timestamp moves only when that push actually happens.
            set
            {
                SetAndRaise(MappedValueProperty, ref _mappedValue, value);
                _mappedValueLastChangedAt = UpdateOscillatingProperty(_mappedValueLastChangedAt, 
                    SetMappedValueToUIControl);
            }
        }

        /// <summary>
        /// Until TemplateAppliedActions has created the cache this does nothing. After that it
        /// swaps the thumb's whole child for the cached text block that matches the current text.
        /// </summary>
        private void SetMappedValueToUIControl()
        {
            if (_faderTextBlocksCache is null)
                return;

            _thumb.Child = _faderTextBlocksCache.GetOrAddFromCache(MappedValue);
        }

        /// <summary>
        /// The min and max bounds serve both for clamping dragged values and for scaling the value
        /// into a pixel offset.
        /// </summary>
        public static readonly DirectProperty<RalbenorFader, double> ThumbPositionMinProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, double>(
            nameof(ThumbPositionMin), o => o.ThumbPositionMin, (o, v) => o.ThumbPositionMin = v);


        private double _thumbPositionMin;
        public double ThumbPositionMin
        {
            get => _thumbPositionMin; 
            set => SetAndRaise(ThumbPositionMinProperty, ref _thumbPositionMin, value);
        }

        public static readonly DirectProperty<RalbenorFader, double> ThumbPositionMaxProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, double>(
            nameof(ThumbPositionMax), o => o.ThumbPositionMax, (o, v) => o.ThumbPositionMax = v);

        private double _thumbPositionMax;
        public double ThumbPositionMax
        {
            get => _thumbPositionMax;
            set => SetAndRaise(ThumbPositionMaxProperty, ref _thumbPositionMax, value);
        }

        public static readonly DirectProperty<RalbenorFader, double> ThumbPositionProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, double>(
            nameof(ThumbPosition), GetThumbPosition, SetThumbPosition);

        private static double GetThumbPosition(RalbenorFader ralbenorFader)
        {
            return ralbenorFader is null ? 0 : ralbenorFader.ThumbPosition;
        }

        private static void SetThumbPosition(RalbenorFader ralbenorFader, double position)
        {
            if (ralbenorFader is null)
                return;

            ralbenorFader.ThumbPosition = position;
        }

        /// <summary>
        /// Time of the last thumb transform update, used the same way as the mapped-value
        /// timestamp.
        /// </summary>
        private DateTimeOffset _thumbPositionLastChangedAt = DateTimeOffset.MinValue;

        private double _thumbPosition;
        public double ThumbPosition
        {
            get => _thumbPosition;
            // The value is stored and raised on every set, while the transform update may be
            // skipped by the throttle. A skipped position is shown on the next update that passes,
            // or when the thumb's bounds change.
            set
            {
                SetAndRaise(ThumbPositionProperty, ref _thumbPosition, value);
                _thumbPositionLastChangedAt = UpdateOscillatingProperty(_thumbPositionLastChangedAt,
                    UpdateThumbYPosition);
            }
        }

        public static readonly StyledProperty<DmxSliderSettings> SettingsProperty =
            AvaloniaProperty.Register<RalbenorFader, DmxSliderSettings>(
            nameof(Settings), null);
        public DmxSliderSettings Settings
        {
            get => GetValue(SettingsProperty);
            set => SetValue(SettingsProperty,value);
        }

        /// <summary>
        /// Runs the update and returns the current time, or returns lastChangedAt unchanged when
        /// the update is skipped. The interval therefore counts from the last UI update and not
        /// from the last value change. Example while oscillating and attached: changes at 0, 20, 40
        /// and 60 ms update the UI at 0 and 60 only.
        /// </summary>
        private DateTimeOffset UpdateOscillatingProperty(
            DateTimeOffset lastChangedAt, Action updateProperty)
        {
            var result = lastChangedAt;

            var now = DateTimeOffset.Now;
            var timeSinceLastThumbChange = now - lastChangedAt;

            if (ShouldPropertyBeUpdated(timeSinceLastThumbChange))
            {
                updateProperty.Invoke();
                result = now;
            }
            return result;
        }

        private readonly TimeSpan _oscillatingPropertyUiUpdateInterval = TimeSpan.FromMilliseconds(50);
        /// <summary>
        /// Without oscillation every change updates at once. With oscillation an update needs the
        /// control to be attached and more than 50 ms to have passed, so while detached an
        /// oscillating value never reaches the UI.
        /// </summary>
        private bool ShouldPropertyBeUpdated(TimeSpan timeSinceLastThumbChange)
        {
            var hasToBeUpdated = false;
            if(IsOscillating is false)
            {
                hasToBeUpdated = true;
            }
            else if(DoesFaderRenderOnTheScreen() && timeSinceLastThumbChange > _oscillatingPropertyUiUpdateInterval)
            {
                hasToBeUpdated = true;
            }

            return hasToBeUpdated;
        }

        /// <summary>
        /// The cast relies on TemplateAppliedActions having put a TranslateTransform on the thumb.
        /// Before the template is applied, _thumb is null and the call returns. The Y value is
        /// written only when it differs from the current one.
        /// </summary>
        public void UpdateThumbYPosition()
        {
            if (_thumb is null)
                return;

            var yOffset = GetThumbOffsetY(in _thumb);
            var actualRenderTransform = (TranslateTransform)_thumb.RenderTransform;
            var oldYOffset = actualRenderTransform.Y;
            if(yOffset != oldYOffset)
                actualRenderTransform.Y = yOffset;
        }

        /// <summary>
        /// Set by visual-tree attach and detach. It is the only input to
        /// DoesFaderRenderOnTheScreen.
        /// </summary>
        private bool _faderVisibleOnScreen;

        private bool DoesFaderRenderOnTheScreen()
        {
            return _faderVisibleOnScreen;
        }

        /// <summary>
        /// The handler is added for both routing phases, so it can run twice for one press. The
        /// returned disposable is kept so that detach and Dispose can remove it.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _faderVisibleOnScreen = true;
            // Handle clicks outside of the control, on the top level it now sits in
            NonClientListener = TopLevel.GetTopLevel(this)!.AddDisposableHandler(PointerPressedEvent, ListenForNonClientClick,
                RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        }

        /// <summary>
        /// Removes the top-level press handler, so ProcessClick no longer runs for this control
        /// while it is out of the tree.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            _faderVisibleOnScreen = false;
            NonClientListener?.Dispose();
        }

        public static readonly StyledProperty<bool> IsInvertedProperty = 
            AvaloniaProperty.Register<RalbenorFader, bool>(nameof(IsInverted));
        public bool IsInverted
        {
            get => GetValue(IsInvertedProperty);
            set => SetValue(IsInvertedProperty, value);
        }

        /// <summary>
        /// Besides changing the look, ProcessClick acts only while this is true.
        /// </summary>
        public static readonly StyledProperty<bool> IsSelectedProperty = 
            AvaloniaProperty.Register<RalbenorFader, bool>(nameof(IsSelected));
        public bool IsSelected
        {
            get => GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public static readonly DirectProperty<RalbenorFader, bool> IsMovedProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, bool>(
            nameof(IsMoved), o => o.IsMoved, (o, v) => o.IsMoved = v);

        private bool _isMoved;
        /// <summary>
        /// Set true by every ProcessMouseMove call. It goes false only when a press without the
        /// left button lands outside FixturesRegion.
        /// </summary>
        public bool IsMoved
        {
            get => _isMoved; 
            set => SetAndRaise(IsMovedProperty, ref _isMoved, value);
        }

        public static readonly DirectProperty<RalbenorFader, Rect> FixturesRegionProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, Rect>(
            nameof(FixturesRegion), o => o.FixturesRegion, (o, v) => o.FixturesRegion = v);

        private Rect _fixturesRegion;
        /// <summary>
        /// The region is compared with positions relative to the top level (GetCurrentPoint(null)),
        /// so it has to be given in those coordinates.
        /// </summary>
        public Rect FixturesRegion
        {
            get => _fixturesRegion;
            set
            {
                // The region is stored as given. Hit tests in ProcessClick use this stored value.
                var newFixturesRegion = new Rect(value.X, value.Y,
                    value.Width, value.Height);
                SetAndRaise(FixturesRegionProperty, ref _fixturesRegion, newFixturesRegion);
            }
        }

        public static readonly StyledProperty<bool> EnabledProperty = 
            AvaloniaProperty.Register<RalbenorFader, bool>(nameof(Enabled));
        /// <summary>
        /// ProcessClick ignores presses while this is false.
        /// </summary>
        public bool Enabled
        {
            get => GetValue(EnabledProperty);
            set => SetValue(EnabledProperty, value);
        }

        public static readonly StyledProperty<bool> IsOscillatingProperty = 
            AvaloniaProperty.Register<RalbenorFader, bool>(nameof(IsOscillating));
        /// <summary>
        /// Turns on throttling of the thumb and text updates, and disables MenuBindToVstCommand
        /// through the observable built in Initialize.
        /// </summary>
        public bool IsOscillating
        {
            get => GetValue(IsOscillatingProperty);
            set => SetValue(IsOscillatingProperty, value);
        }

        public static readonly StyledProperty<bool> ShowPercentProperty = 
            AvaloniaProperty.Register<RalbenorFader, bool>(nameof(ShowPercent));
        public bool ShowPercent
        {
            get => GetValue(ShowPercentProperty);
            set => SetValue(ShowPercentProperty, value);
        }

        public static readonly StyledProperty<double> TransparencyProperty = 
            AvaloniaProperty.Register<RalbenorFader, double>(nameof(Transparency), 1);
        public double Transparency
        {
            get => GetValue(TransparencyProperty);
            set => SetValue(TransparencyProperty, value);
        }

        public static readonly StyledProperty<double> VstIdProperty = 
            AvaloniaProperty.Register<RalbenorFader, double>(nameof(VstId), 0);
        public double VstId
        {
            get => GetValue(VstIdProperty);
            set => SetValue(VstIdProperty,value);
        }

        /// <summary>
        /// Its Height is subtracted from the control height in the thumb offset calculation.
        /// </summary>
        private TextBlock _name;

        private FaderTextBlocksCache? _faderTextBlocksCache;
        /// <summary>
        /// Assigned from PART_content when the template is applied. Its press and release events
        /// feed OnClick.
        /// </summary>
        public Border Content;

        private Border _thumb;

        public static readonly DirectProperty<RalbenorFader, ICommand> ClickCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, ICommand>(nameof(ClickCommand),
                fader => fader.ClickCommand,
                (button, command) => button.ClickCommand = command,
                enableDataValidation: true);

        private ICommand? _clickCommand;

        public ICommand? ClickCommand
        {
            get => _clickCommand; 
            set => SetAndRaise(ClickCommandProperty, ref _clickCommand, value);
        }

        public static readonly DirectProperty<RalbenorFader, ICommand> DoubleClickCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, ICommand>(nameof(DoubleClickCommand),
                fader => fader.DoubleClickCommand,
                (button, command) => button.DoubleClickCommand = command,
                enableDataValidation: true);

        private ICommand? _doubleClickCommand;

        public ICommand? DoubleClickCommand
        {
            get => _doubleClickCommand;
            set => SetAndRaise(DoubleClickCommandProperty, ref _doubleClickCommand, value);
        }

        /// <summary>
        /// A left press with ClickCount 1 runs ClickCommand with the press args. Two or more clicks
        /// run DoubleClickCommand with null. A release always runs ClickCommand with the release
        /// args, whatever the button.
        /// </summary>
        public virtual void OnClick(object? sender, PointerEventArgs e)
        {
            if(e is PointerPressedEventArgs pointerPressedEventArgs)
            {
                if (pointerPressedEventArgs.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    if (pointerPressedEventArgs.ClickCount < 2)
                    {
                        ClickCommand?.Execute(pointerPressedEventArgs);
                    }
                    else
                    {
                        DoubleClickCommand?.Execute(null);
                    }
                }
            }
            
            else if(e is PointerReleasedEventArgs pointerReleasedEventArgs)
            {
                ClickCommand?.Execute(pointerReleasedEventArgs);
            }
        }
       
        /// <summary>
        /// Border, selection and mapped-text changes trigger a redraw, and inversion triggers a
        /// re-arrange.
        /// </summary>
        static RalbenorFader()
        {
            AffectsRender<RalbenorFader>(BorderBrushProperty, IsSelectedProperty, MappedValueProperty);
            AffectsArrange<RalbenorFader>(IsInvertedProperty);
        }

        public RalbenorFader()
        {
            Initialize();
        }

        /// <summary>
        /// The menu commands read the bound command only when they execute, so a command bound
        /// later is still the one used. At construction Content is still null, so the click
        /// handlers are attached only in TemplateAppliedActions.
        /// </summary>
        public void Initialize()
        {
            MenuSetCommand = 
                ReactiveCommand.Create(() => { SetCommand?.Execute(null); });
            MenuSelectSameCommand =
                ReactiveCommand.Create(() => { SelectSameCommand?.Execute(null); });
            var canBindToVst = this.WhenAnyValue(o => o.IsOscillating).Select(o => !o);
            MenuBindToVstCommand =
                ReactiveCommand.Create(() => { 
                    BindToVstCommand?.Execute(null); }, canBindToVst);
            
            if(Content is not null)
            {
                Content.PointerPressed += OnClick;
                Content.PointerReleased += OnClick;
            }
        }
        /// <summary>
        /// Passes the control itself as the IRalbenorFaderControl, so the static drag logic works
        /// on this instance's properties.
        /// </summary>
        private void ListenForNonClientClick(object? sender, PointerEventArgs e)
        {
            ProcessClick(sender, e, this);
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            TemplateAppliedActions(e);
        }

        /// <summary>
        /// PART_content, PART_name and PART_thumb must all exist. Find returns null for a missing
        /// part, and the member access that follows would then throw. A new text-block cache is
        /// created here and the current mapped value is shown at once.
        /// </summary>
        public void TemplateAppliedActions(TemplateAppliedEventArgs e)
        {
            Content = e.NameScope.Find<Border>("PART_content")!;
            _name = e.NameScope.Find<TextBlock>("PART_name")!;
            _name.FontFamily = FaderTextBlocksCache.FontFamilyPath;

            Content.PointerPressed += OnClick;
            Content.PointerReleased += OnClick;

            _thumb = e.NameScope.Find<Border>("PART_thumb")!;
            // Ensures the transform that UpdateThumbYPosition casts to.
            if (_thumb.RenderTransform is not TranslateTransform)
            {
                _thumb.RenderTransform = new TranslateTransform();
            }
            UpdateThumbYPosition();
            // The offset depends on the thumb's rendered height, so it is recomputed each time the
            // thumb's bounds change.
            _thumb.PropertyChanged += _thumb_PropertyChanged;

            _faderTextBlocksCache = new FaderTextBlocksCache();
            SetMappedValueToUIControl();
        }

        private void _thumb_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property.Equals(Visual.BoundsProperty))
            {
                UpdateThumbYPosition();
            }
        }

        /// <summary>
        /// Uses the control's Height property, not its arranged bounds, as the space the thumb
        /// moves in.
        /// </summary>
        private double GetThumbOffsetY(in Border thumb)
        {
            return GetThumbOffsetY(in thumb, in _name, Height, ThumbPositionMin, 
                ThumbPositionMax, ThumbPosition, IsInverted);
        }

        /// <summary>
        /// Returns the pixel offset from the top. Without inversion the maximum value maps to 0
        /// (top) and the minimum to heightDelta (bottom); inversion flips this. Example with
        /// heightDelta 146 and range 0..255: value 255 gives 0 normally and 146 inverted.
        /// </summary>
        public static double GetThumbOffsetY(in Border thumb, in TextBlock namePart, 
            double thumbMoveSpaceHeight, double thumbValueMin, double thumbValueMax, 
            double thumbValue, bool isInverted)
        {
            // With either part missing the thumb stays at offset 0.
            if (thumb is null || namePart is null)
                return 0;

            var thumbValueDeltaMax = thumbValueMax - thumbValueMin;

            var thumbHeight = thumb.Bounds.Height;
            // The name part's Height property is used, not its measured bounds.
            var availableHeight = thumbMoveSpaceHeight - namePart.Height;
            int desiredMargin = 4;
            var heightDelta = availableHeight - thumbHeight - desiredMargin;
            // Maps the value linearly onto the free height. Example: Height 200, name 20, thumb 30
            // gives heightDelta 200-20-30-4 = 146; with range 0..255 and value 127.5 the offset is
            // 73. The value is taken from thumbValueMin, so the minimum maps to 0 whatever it is.
            // Equal min and max divide by zero and yield an infinite or NaN offset.
            var currentThumbValuePositionInHeight = heightDelta / thumbValueDeltaMax * (thumbValue - thumbValueMin);

            if (isInverted)
                return currentThumbValuePositionInHeight;

            return heightDelta - currentThumbValuePositionInHeight;
        }

        #region Old fader parts
        /// <summary>
        /// Acts only on a selected, enabled control with a non-default region. A press without the
        /// left button outside the region ends the drag. The same press inside the region does
        /// nothing. A left press steps the value whatever the pointer position.
        /// </summary>
        public static void ProcessClick(object sender, PointerEventArgs e, IRalbenorFaderControl faderControl)
        {
            
            if (faderControl is null || faderControl.IsSelected is false || faderControl.Enabled is false)
                return;

            var fixturesRegion = faderControl.FixturesRegion;
            if (fixturesRegion == default)
                return;

            // Passing null gives the position relative to the top level, matching how
            // FixturesRegion is compared.
            var pointerPoint = e.GetCurrentPoint(null);
            var mousePosition = pointerPoint.Position;
            var isLeftMouseButtonPressed = pointerPoint.Properties.IsLeftButtonPressed;

            if(isLeftMouseButtonPressed is false)
            {
                if(faderControl.FixturesRegion.Contains(mousePosition) is false)
                {
                    ResetFaderPosition(faderControl);
                    return;
                }
            }

            if(isLeftMouseButtonPressed)
                ProcessMouseMove(faderControl, mousePosition.Y);
        }

        /// <summary>
        /// A stored 0 means no reference point yet. The first call records yPosition and returns 0,
        /// and later calls return the step without updating the reference. A pointer at exactly Y 0
        /// is treated as no reference.
        /// </summary>
        public static double CalculateDifferenceToNewValue(IRalbenorFaderControl faderControl, double yPosition)
        {
            var lastMousePositionY = faderControl.MousePressedY;
            if(lastMousePositionY == 0)
            {
                faderControl.MousePressedY = yPosition;
                return 0;
            }
            return CalculateDifferenceToNewValue(lastMousePositionY, yPosition);
        }

        /// <summary>
        /// The first call after a reset only records the Y position. Later calls apply the step,
        /// move the reference to the new Y and refresh the thumb transform directly, so the UI
        /// update happens apart from the throttle in the ThumbPosition setter.
        /// </summary>
        public static void ProcessMouseMove(IRalbenorFaderControl faderControl, double yPosition)
        {
            faderControl.IsMoved = true;

            var lastMousePositionY = faderControl.MousePressedY;
            if (lastMousePositionY == 0)
            {
                faderControl.MousePressedY = yPosition;
                return;
            }
            
            var nextValue = CalculateNextThumbPositionValue(lastMousePositionY,
                yPosition, faderControl.ThumbPosition, faderControl.ThumbPositionMin,
                faderControl.ThumbPositionMax, faderControl.IsInverted);

            faderControl.ThumbPosition = nextValue;
            // The reference moves on every step, so each step measures only the distance since the
            // previous event.
            faderControl.MousePressedY = yPosition;
            faderControl.UpdateThumbYPosition();
        }

        /// <summary>
        /// Clears the drag state so that the next left press starts with a new reference point.
        /// </summary>
        private static void ResetFaderPosition(IRalbenorFaderControl faderControl)
        {
            faderControl.IsMoved = false;
            faderControl.MousePressedY = 0;
        }

        /// <summary>
        /// Without inversion, moving the pointer up (smaller Y) raises the value. The result always
        /// stays within minimum..maximum.
        /// </summary>
        private static double CalculateNextThumbPositionValue(double lastMousePositionY, double currentMousePositionY, 
            double currentThumbPosition, double minimum, double maximum, bool faderInverted)
        {
            var difference = CalculateDifferenceToNewValue(lastMousePositionY, currentMousePositionY);
            difference *= faderInverted ? -1 : 1;
            return Math.Clamp(currentThumbPosition + difference, minimum, maximum);
        }

        /// <summary>
        /// Grows exponentially with distance: a 1 px move gives 1.25, 2 px gives 1.5625 and 10 px
        /// about 9.31. A zero move stays 0. The sign is positive when the pointer moved up.
        /// </summary>
        private static double CalculateDifferenceToNewValue(double lastMousePositionY, double currentMousePositionY)
        {
            var difference = lastMousePositionY - currentMousePositionY;
            var sign = difference >= 0 ? 1 : -1;
            difference = Math.Abs(difference);
            difference = difference == 0 ? difference : Math.Pow(1.25, difference);
            difference *= sign;
            return difference;
        }

        
        /// <summary>
        /// The Y of the last handled pointer event, used as the drag reference. It is shared with
        /// the static helpers through the interface.
        /// </summary>
        private double _mousePressedY = 0;
        public double MousePressedY
        {
            get => _mousePressedY; 
            set => _mousePressedY = value;
        }
        #endregion

        /// <summary>
        /// A left press on the control itself clears the drag reference, so the next
        /// ProcessMouseMove starts from the press position.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                _mousePressedY = 0;
            }
        }

        /// <summary>
        /// Wraps SetCommand so that a menu can bind to a ReactiveCommand.
        /// </summary>
        public ReactiveCommand<Unit, Unit> MenuSetCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> MenuSelectSameCommand { get; protected set; }
        /// <summary>
        /// Can execute only while IsOscillating is false.
        /// </summary>
        public ReactiveCommand<Unit, Unit> MenuBindToVstCommand { get; protected set; }

        public static readonly DirectProperty<RalbenorFader, ICommand> LearnCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, ICommand>(nameof(LearnCommand),
                fader => fader.LearnCommand,
                (fader, command) => fader.LearnCommand = command,
                enableDataValidation: true);

        private ICommand? _learnCommand;

        public ICommand LearnCommand
        {
            get => _learnCommand;
            set => SetAndRaise(LearnCommandProperty, ref _learnCommand, value);
        }

        public static readonly DirectProperty<RalbenorFader, ICommand> SetCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, ICommand>(nameof(SetCommand),
                fader => fader.SetCommand,
                (fader, command) => fader.SetCommand = command,
                enableDataValidation: true);

        private ICommand _setCommand;

        public ICommand SetCommand
        {
            get => _setCommand;
            set => SetAndRaise(SetCommandProperty, ref _setCommand, value);
        }

        public static readonly DirectProperty<RalbenorFader, ICommand> SelectSameCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, ICommand>(nameof(SelectSameCommand),
                fader => fader.SelectSameCommand,
                (fader, command) => fader.SelectSameCommand = command,
                enableDataValidation: true);

        private ICommand _selectSameCommand;

        public ICommand SelectSameCommand
        {
            get => _selectSameCommand;
            set => SetAndRaise(SelectSameCommandProperty, ref _selectSameCommand, value);
        }

        public static readonly DirectProperty<RalbenorFader, ICommand> BindToVstCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorFader, ICommand>(nameof(BindToVstCommand),
                fader => fader.BindToVstCommand,
                (fader, command) => fader.BindToVstCommand = command,
                enableDataValidation: true);

        private ICommand _bindToVstCommand;

        public ICommand BindToVstCommand
        {
            get => this._bindToVstCommand;
            set => SetAndRaise(BindToVstCommandProperty, ref _bindToVstCommand, value);
        }

        /// <summary>
        /// Holds the top-level press subscription made on attach. It is disposed on detach and
        /// again by Dispose.
        /// </summary>
        public IDisposable NonClientListener { get; set; }


        /// <summary>
        /// With no template applied, Content is null and only the listener is disposed.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);

            NonClientListener?.Dispose();

            if (Content is null)
                return;

            Content.PointerPressed -= OnClick;
            Content.PointerReleased -= OnClick;
        }
    }
}
