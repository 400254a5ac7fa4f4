/*
 * Implements a templated control for picking a low and a high RGB color, with each channel held as
 * a value inside its own minimum–maximum range. Three range sliders from the template stay in step
 * with the six Low/Hi properties in both directions: slider changes write the properties, and
 * property changes write back to the sliders. Any change to those six values refreshes the value
 * texts, redraws a diagonal gradient and pushes both colors to the color wheel through a
 * ColorManager that the control owns and is registered with. Colors coming back through that
 * manager arrive in ColorsUpdated and are scaled into the channel ranges.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Views.Controls.ColorTools;
using RALBENOR.Utils;
using ReactiveUI;
using System;
using System.Reactive.Disposables;

namespace RALBENOR.Avalonia.Views.Controls
{
    /// <summary>
    /// Implements IColorClient so the ColorManager built in the constructor can call ColorsUpdated
    /// on this control.
    /// </summary>
    public class ColorPicker : TemplatedControl, IColorClient
    {
        /// <summary>
        /// Range bounds per channel. The span Maximum minus Minimum is the channel length that
        /// scales normalized values in ColorsUpdated and maps a value to a 0–255 byte in GetColor.
        /// </summary>
        private double _minimumRed;
        private double _maximumRed;
        /// <summary>
        /// Selected lower and upper values per channel, mirrored to the matching slider's
        /// LowerSelectedValue and UpperSelectedValue.
        /// </summary>
        private double _lowRed;
        private double _hiRed;
        private double _minimumGreen;
        private double _maximumGreen;
        private double _lowGreen;
        private double _hiGreen;
        private double _minimumBlue;
        private double _maximumBlue;
        private double _lowBlue;
        private double _hiBlue;
        private Brush _textColor;
        /// <summary>
        /// Template parts are null until OnApplyTemplate runs. Only the color wheel is required
        /// there; every use of the other parts checks for null.
        /// </summary>
        private ColorWheel? _colorWheelPart;
        private Canvas? _gradientPart;
        private TextBlock? _lowRedTextBlock;
        private TextBlock? _hiRedTextBlock;
        private TextBlock? _lowGreenTextBlock;
        private TextBlock? _hiGreenTextBlock;
        private TextBlock? _lowBlueTextBlock;
        private TextBlock? _hiBlueTextBlock;
        private RalbenorRangeSlider? _rangeSliderRed;
        private RalbenorRangeSlider? _rangeSliderGreen;
        private RalbenorRangeSlider? _rangeSliderBlue;
        /// <summary>
        /// Set only while UpdateGradient pushes colors into the wheel, so ColorsUpdated ignores any
        /// update that arrives during that call instead of writing the values back.
        /// </summary>
        private bool _isUpdatingColors;
        /// <summary>
        /// Holds the gradient subscription made on attach, which is disposed on detach. It starts
        /// as an empty CompositeDisposable so the field is never null before the first attach.
        /// </summary>
        private IDisposable _subscriptionDisposables;

        /// <summary>
        /// Direct properties keep their values in the fields above; the CLR setters raise changes
        /// through SetAndRaise.
        /// </summary>
        public static readonly DirectProperty<ColorPicker, double> MinimumRedProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(MinimumRed), o => o.MinimumRed, (o, v) => o.MinimumRed = v);
        public static readonly DirectProperty<ColorPicker, double> MaximumRedProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(MaximumRed), o => o.MaximumRed, (o, v) => o.MaximumRed = v);
        public static readonly DirectProperty<ColorPicker, double> LowRedProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(LowRed), o => o.LowRed, (o, v) => o.LowRed = v);
        public static readonly DirectProperty<ColorPicker, double> HiRedProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(HiRed), o => o.HiRed, (o, v) => o.HiRed = v);
        public static readonly DirectProperty<ColorPicker, double> MinimumGreenProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(MinimumGreen), o => o.MinimumGreen, (o, v) => o.MinimumGreen = v);
        public static readonly DirectProperty<ColorPicker, double> MaximumGreenProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(MaximumGreen), o => o.MaximumGreen, (o, v) => o.MaximumGreen = v);
        public static readonly DirectProperty<ColorPicker, double> LowGreenProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(LowGreen), o => o.LowGreen, (o, v) => o.LowGreen = v);
        public static readonly DirectProperty<ColorPicker, double> HiGreenProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(HiGreen), o => o.HiGreen, (o, v) => o.HiGreen = v);
        public static readonly DirectProperty<ColorPicker, double> MinimumBlueProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(MinimumBlue), o => o.MinimumBlue, (o, v) => o.MinimumBlue = v);
        public static readonly DirectProperty<ColorPicker, double> MaximumBlueProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(MaximumBlue), o => o.MaximumBlue, (o, v) => o.MaximumBlue = v);
        public static readonly DirectProperty<ColorPicker, double> LowBlueProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(LowBlue), o => o.LowBlue, (o, v) => o.LowBlue = v);
        public static readonly DirectProperty<ColorPicker, double> HiBlueProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, double>(nameof(HiBlue), o => o.HiBlue, (o, v) => o.HiBlue = v);
        /// <summary>
        /// Shares the slider's ThumbBackground property object, so one property identity covers
        /// both controls.
        /// </summary>
        public static readonly StyledProperty<Brush?> ThumbBackgroundProperty =
            RalbenorRangeSlider.ThumbBackgroundProperty.AddOwner<ColorPicker>();
        /// <summary>
        /// Defaults to a white brush; the constructor sets the backing field to white as well, so
        /// the getter returns that value before anything is assigned.
        /// </summary>
        public static readonly DirectProperty<ColorPicker, Brush> TextColorProperty =
            AvaloniaProperty.RegisterDirect<ColorPicker, Brush>(nameof(TextColor), o => o.TextColor, (o, v) => o.TextColor = v, new SolidColorBrush(Colors.White));
        /// <summary>
        /// Reuses the plot point's format property; SetValueText passes it to string.Format as the
        /// composite format for every value text.
        /// </summary>
        public static readonly StyledProperty<string> ValuesFormatStringProperty =
            DecartesPlotPoint.ValuesFormatStringProperty.AddOwner<ColorPicker>();
        /// <summary>
        /// 255, the largest byte channel value. GetColor multiplies a value's fraction of its range
        /// by it.
        /// </summary>
        private static readonly byte _colorLength = byte.MaxValue;

        /// <summary>
        /// Reuses the plot point's MIDI header property under this owner.
        /// </summary>
        public static readonly StyledProperty<string> MidiHeaderTextProperty =
            DecartesPlotPoint.MidiHeaderTextProperty.AddOwner<ColorPicker>();
        /// <summary>
        /// The MIDI flag and the selection and text properties below are styled properties whose
        /// default binding mode is OneWay, with defaults false or an empty string; no code in this
        /// class reads them.
        /// </summary>
        public static readonly StyledProperty<bool> IsMidiLearnProperty =
            AvaloniaProperty.Register<ColorPicker, bool>(nameof(IsMidiLearn), defaultValue: default, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<bool> IsRedMidiMinimumSelectedProperty =
            AvaloniaProperty.Register<ColorPicker, bool>(nameof(IsRedMidiMinimumSelected), defaultValue: default, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<string> RedMidiMinimumTextProperty =
            AvaloniaProperty.Register<ColorPicker, string>(nameof(RedMidiMinimumText), defaultValue: string.Empty, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<bool> IsRedMidiMediumSelectedProperty =
            AvaloniaProperty.Register<ColorPicker, bool>(nameof(IsRedMidiMediumSelected), defaultValue: default, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<string> RedMidiMediumTextProperty =
            AvaloniaProperty.Register<ColorPicker, string>(nameof(RedMidiMediumText), defaultValue: string.Empty, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<bool> IsRedMidiMaximumSelectedProperty =
            AvaloniaProperty.Register<ColorPicker, bool>(nameof(IsRedMidiMaximumSelected), defaultValue: default, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<string> RedMidiMaximumTextProperty =
            AvaloniaProperty.Register<ColorPicker, string>(nameof(RedMidiMaximumText), defaultValue: string.Empty, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<bool> IsGreenMidiMinimumSelectedProperty =
            AvaloniaProperty.Register<ColorPicker, bool>(nameof(IsGreenMidiMinimumSelected), defaultValue: default, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<string> GreenMidiMinimumTextProperty =
            AvaloniaProperty.Register<ColorPicker, string>(nameof(GreenMidiMinimumText), defaultValue: string.Empty, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<bool> IsGreenMidiMediumSelectedProperty =
            AvaloniaProperty.Register<ColorPicker, bool>(nameof(IsGreenMidiMediumSelected), defaultValue: default, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<string> GreenMidiMediumTextProperty =
            AvaloniaProperty.Register<ColorPicker, string>(nameof(GreenMidiMediumText), defaultValue: string.Empty, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<bool> IsGreenMidiMaximumSelectedProperty =
            AvaloniaProperty.Register<ColorPicker, bool>(nameof(IsGreenMidiMaximumSelected), defaultValue: default, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<string> GreenMidiMaximumTextProperty =
            AvaloniaProperty.Register<ColorPicker, string>(nameof(GreenMidiMaximumText), defaultValue: string.Empty, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<bool> IsBlueMidiMinimumSelectedProperty =
            AvaloniaProperty.Register<ColorPicker, bool>(nameof(IsBlueMidiMinimumSelected), defaultValue: default, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<string> BlueMidiMinimumTextProperty =
            AvaloniaProperty.Register<ColorPicker, string>(nameof(BlueMidiMinimumText), defaultValue: string.Empty, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<bool> IsBlueMidiMediumSelectedProperty =
            AvaloniaProperty.Register<ColorPicker, bool>(nameof(IsBlueMidiMediumSelected), defaultValue: default, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<string> BlueMidiMediumTextProperty =
            AvaloniaProperty.Register<ColorPicker, string>(nameof(BlueMidiMediumText), defaultValue: string.Empty, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<bool> IsBlueMidiMaximumSelectedProperty =
            AvaloniaProperty.Register<ColorPicker, bool>(nameof(IsBlueMidiMaximumSelected), defaultValue: default, inherits: default, BindingMode.OneWay);
        public static readonly StyledProperty<string> BlueMidiMaximumTextProperty =
            AvaloniaProperty.Register<ColorPicker, string>(nameof(BlueMidiMaximumText), defaultValue: string.Empty, inherits: default, BindingMode.OneWay);

        public double MinimumRed
        {
            get => _minimumRed;
            // SetAndRaise stores the value and raises a change only when it differs. That
            // notification drives slider syncing in OnPropertyChanged and the gradient
            // subscription made on attach.
            set => SetAndRaise(MinimumRedProperty, ref _minimumRed, value);
        }

        public double MaximumRed
        {
            get => _maximumRed;
            set => SetAndRaise(MaximumRedProperty, ref _maximumRed, value);
        }

        public double LowRed
        {
            get => _lowRed;
            set => SetAndRaise(LowRedProperty, ref _lowRed, value);
        }

        public double HiRed
        {
            get => _hiRed;
            set => SetAndRaise(HiRedProperty, ref _hiRed, value);
        }

        public double MinimumGreen
        {
            get => _minimumGreen;
            set => SetAndRaise(MinimumGreenProperty, ref _minimumGreen, value);
        }

        public double MaximumGreen
        {
            get => _maximumGreen;
            set => SetAndRaise(MaximumGreenProperty, ref _maximumGreen, value);
        }

        public double LowGreen
        {
            get => _lowGreen;
            set => SetAndRaise(LowGreenProperty, ref _lowGreen, value);
        }

        public double HiGreen
        {
            get => _hiGreen;
            set => SetAndRaise(HiGreenProperty, ref _hiGreen, value);
        }

        public double MinimumBlue
        {
            get => _minimumBlue;
            set => SetAndRaise(MinimumBlueProperty, ref _minimumBlue, value);
        }

        public double MaximumBlue
        {
            get => _maximumBlue;
            set => SetAndRaise(MaximumBlueProperty, ref _maximumBlue, value);
        }

        public double LowBlue
        {
            get => _lowBlue;
            set => SetAndRaise(LowBlueProperty, ref _lowBlue, value);
        }

        public double HiBlue
        {
            get => _hiBlue;
            set => SetAndRaise(HiBlueProperty, ref _hiBlue, value);
        }

        public Brush? ThumbBackground
        {
            // Styled value, so styles and inheritance can supply it, unlike the direct properties
            // above.
            get => GetValue(ThumbBackgroundProperty);
            set => SetValue(ThumbBackgroundProperty, value);
        }

        public Brush TextColor
        {
            get => _textColor;
            set => SetAndRaise(TextColorProperty, ref _textColor, value);
        }

        public string ValuesFormatString
        {
            get => GetValue(ValuesFormatStringProperty);
            set => SetValue(ValuesFormatStringProperty, value);
        }

        public string MidiHeaderText
        {
            get => GetValue(MidiHeaderTextProperty);
            set => SetValue(MidiHeaderTextProperty, value);
        }

        public bool IsMidiLearn
        {
            get => GetValue(IsMidiLearnProperty);
            set => SetValue(IsMidiLearnProperty, value);
        }

        public bool IsRedMidiMinimumSelected
        {
            get => GetValue(IsRedMidiMinimumSelectedProperty);
            set => SetValue(IsRedMidiMinimumSelectedProperty, value);
        }

        public string RedMidiMinimumText
        {
            get => GetValue(RedMidiMinimumTextProperty);
            set => SetValue(RedMidiMinimumTextProperty, value);
        }

        public bool IsRedMidiMediumSelected
        {
            get => GetValue(IsRedMidiMediumSelectedProperty);
            set => SetValue(IsRedMidiMediumSelectedProperty, value);
        }

        public string RedMidiMediumText
        {
            get => GetValue(RedMidiMediumTextProperty);
            set => SetValue(RedMidiMediumTextProperty, value);
        }

        public bool IsRedMidiMaximumSelected
        {
            get => GetValue(IsRedMidiMaximumSelectedProperty);
            set => SetValue(IsRedMidiMaximumSelectedProperty, value);
        }

        public string RedMidiMaximumText
        {
            get => GetValue(RedMidiMaximumTextProperty);
            set => SetValue(RedMidiMaximumTextProperty, value);
        }

        public bool IsGreenMidiMinimumSelected
        {
            get => GetValue(IsGreenMidiMinimumSelectedProperty);
            set => SetValue(IsGreenMidiMinimumSelectedProperty, value);
        }

        public string GreenMidiMinimumText
        {
            get => GetValue(GreenMidiMinimumTextProperty);
            set => SetValue(GreenMidiMinimumTextProperty, value);
        }

        public bool IsGreenMidiMediumSelected
        {
            get => GetValue(IsGreenMidiMediumSelectedProperty);
            set => SetValue(IsGreenMidiMediumSelectedProperty, value);
        }

        public string GreenMidiMediumText
        {
            get => GetValue(GreenMidiMediumTextProperty);
            set => SetValue(GreenMidiMediumTextProperty, value);
        }

        public bool IsGreenMidiMaximumSelected
        {
            get => GetValue(IsGreenMidiMaximumSelectedProperty);
            set => SetValue(IsGreenMidiMaximumSelectedProperty, value);
        }

        public string GreenMidiMaximumText
        {
            get => GetValue(GreenMidiMaximumTextProperty);
            set => SetValue(GreenMidiMaximumTextProperty, value);
        }

        public bool IsBlueMidiMinimumSelected
        {
            get => GetValue(IsBlueMidiMinimumSelectedProperty);
            set => SetValue(IsBlueMidiMinimumSelectedProperty, value);
        }

        public string BlueMidiMinimumText
        {
            get => GetValue(BlueMidiMinimumTextProperty);
            set => SetValue(BlueMidiMinimumTextProperty, value);
        }

        public bool IsBlueMidiMediumSelected
        {
            get => GetValue(IsBlueMidiMediumSelectedProperty);
            set => SetValue(IsBlueMidiMediumSelectedProperty, value);
        }

        public string BlueMidiMediumText
        {
            get => GetValue(BlueMidiMediumTextProperty);
            set => SetValue(BlueMidiMediumTextProperty, value);
        }

        public bool IsBlueMidiMaximumSelected
        {
            get => GetValue(IsBlueMidiMaximumSelectedProperty);
            set => SetValue(IsBlueMidiMaximumSelectedProperty, value);
        }

        public string BlueMidiMaximumText
        {
            get => GetValue(BlueMidiMaximumTextProperty);
            set => SetValue(BlueMidiMaximumTextProperty, value);
        }

        /// <summary>
        /// Distributes color updates between the registered clients.
        /// </summary>
        private IColorManager ColorManager { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ColorPicker"/> class.
        /// </summary>
        public ColorPicker()
        {
            // Empty placeholder until OnAttachedToVisualTree replaces it with the real
            // subscription.
            _subscriptionDisposables = new CompositeDisposable();
            _textColor = new SolidColorBrush(Colors.White);
            // The manager is created per control and this control registers as its client before
            // the wheel is given the same manager in OnApplyTemplate.
            ColorManager = new ColorManager();
            ColorManager.AddClient(this);
        }

        /// <inheritdoc/>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            // Part lookups below depend on the name scope of the template that was just applied.
            base.OnApplyTemplate(e);

            _colorWheelPart = e.NameScope.Find<ColorWheel>("PART_ColorWheel");
            // Throws if the template has no PART_ColorWheel; every other part may be missing
            // without error.
            Guard.IsNotNull(_colorWheelPart, nameof(_colorWheelPart));
            // Hands the shared manager to the wheel, connecting the wheel and this control as
            // clients of one manager.
            _colorWheelPart.Init(ColorManager);
            _gradientPart = e.NameScope.Find<Canvas>("PART_Gradient");
            // Each value text block may be null; SetValueText then skips it.
            _lowRedTextBlock = e.NameScope.Find<TextBlock>("PART_LowRedValueText");
            _hiRedTextBlock = e.NameScope.Find<TextBlock>("PART_HiRedValueText");
            _lowGreenTextBlock = e.NameScope.Find<TextBlock>("PART_LowGreenValueText");
            _hiGreenTextBlock = e.NameScope.Find<TextBlock>("PART_HiGreenValueText");
            _lowBlueTextBlock = e.NameScope.Find<TextBlock>("PART_LowBlueValueText");
            _hiBlueTextBlock = e.NameScope.Find<TextBlock>("PART_HiBlueValueText");
            _rangeSliderRed = e.NameScope.Find<RalbenorRangeSlider>("PART_RangeSliderRed");
            _rangeSliderGreen = e.NameScope.Find<RalbenorRangeSlider>("PART_RangeSliderGreen");
            _rangeSliderBlue = e.NameScope.Find<RalbenorRangeSlider>("PART_RangeSliderBlue");

            // Slider events flow into the Low/Hi properties through these handlers.
            // OnAttachedToVisualTree and OnDetachedFromVisualTree re-add and remove them.
            if (_rangeSliderRed is not null)
                _rangeSliderRed.PropertyChanged += OnRangeSliderRedPropertyChanged;
            if (_rangeSliderGreen is not null)
                _rangeSliderGreen.PropertyChanged += OnRangeSliderGreenPropertyChanged;
            if (_rangeSliderBlue is not null)
                _rangeSliderBlue.PropertyChanged += OnRangeSliderBluePropertyChanged;

            // Draws once with the current values now that the parts exist, because earlier
            // gradient updates ran while the parts were still null.
            UpdateGradient((LowRed, HiRed, LowGreen, HiGreen, LowBlue, HiBlue));
        }

        /// <summary>
        /// Copies a red slider change into HiRed or LowRed. Writing the property raises
        /// OnPropertyChanged, which sets the slider again; the precision check stops that echo from
        /// writing back a near-equal value.
        /// </summary>
        private void OnRangeSliderRedPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (sender is RalbenorRangeSlider rangeSlider)
            {
                // Matches the changed property either by name or by the registered property
                // object.
                if (e.Property.Name.Equals(nameof(RalbenorRangeSlider.UpperSelectedValue)) || e.Property.Equals(RalbenorRangeSlider.UpperSelectedValueProperty))
                {
                    if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(HiRed, rangeSlider.UpperSelectedValue))
                    {
                        // One event reports one property, so once the upper value is written the
                        // lower check is skipped.
                        HiRed = rangeSlider.UpperSelectedValue;
                        return;
                    }
                }

                // Reached when the upper value did not change or already matched HiRed within the
                // precision check.
                if (e.Property.Name.Equals(nameof(RalbenorRangeSlider.LowerSelectedValue)) || e.Property.Equals(RalbenorRangeSlider.LowerSelectedValueProperty))
                {
                    // Skips the write when the helper treats the two values as equal, so rounding
                    // noise from the slider does not start another change cycle.
                    if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(LowRed, rangeSlider.LowerSelectedValue))
                        LowRed = rangeSlider.LowerSelectedValue;
                }
            }
        }

        /// <summary>
        /// Same flow as the red handler, applied to the green slider and LowGreen/HiGreen.
        /// </summary>
        private void OnRangeSliderGreenPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (sender is RalbenorRangeSlider rangeSlider)
            {
                if (e.Property.Name.Equals(nameof(RalbenorRangeSlider.UpperSelectedValue)) || e.Property.Equals(RalbenorRangeSlider.UpperSelectedValueProperty))
                {
                    if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(HiGreen, rangeSlider.UpperSelectedValue))
                    {
                        HiGreen = rangeSlider.UpperSelectedValue;
                        return;
                    }
                }

                if (e.Property.Name.Equals(nameof(RalbenorRangeSlider.LowerSelectedValue)) || e.Property.Equals(RalbenorRangeSlider.LowerSelectedValueProperty))
                {
                    if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(LowGreen, rangeSlider.LowerSelectedValue))
                        LowGreen = rangeSlider.LowerSelectedValue;
                }
            }
        }

        /// <summary>
        /// Same flow as the red handler, applied to the blue slider and LowBlue/HiBlue.
        /// </summary>
        private void OnRangeSliderBluePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (sender is RalbenorRangeSlider rangeSlider)
            {
                if (e.Property.Name.Equals(nameof(RalbenorRangeSlider.UpperSelectedValue)) || e.Property.Equals(RalbenorRangeSlider.UpperSelectedValueProperty))
                {
                    if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(HiBlue, rangeSlider.UpperSelectedValue))
                    {
                        HiBlue = rangeSlider.UpperSelectedValue;
                        return;
                    }
                }

                if (e.Property.Name.Equals(nameof(RalbenorRangeSlider.LowerSelectedValue)) || e.Property.Equals(RalbenorRangeSlider.LowerSelectedValueProperty))
                {
                    if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(LowBlue, rangeSlider.LowerSelectedValue))
                        LowBlue = rangeSlider.LowerSelectedValue;
                }
            }
        }

        /// <inheritdoc/>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            // Base handling runs first so the direct property change is fully processed before the
            // slider is updated.
            base.OnPropertyChanged(change);

            // One change carries one property, so at most one branch runs. A branch is also
            // skipped when its slider part is missing, and minimum and maximum changes are not
            // pushed here.
            if (change.Property.Equals(LowRedProperty) && _rangeSliderRed is not null)
            {
                _rangeSliderRed.LowerSelectedValue = LowRed;
            }
            else if (change.Property.Equals(LowGreenProperty) && _rangeSliderGreen is not null)
            {
                _rangeSliderGreen.LowerSelectedValue = LowGreen;
            }
            else if (change.Property.Equals(LowBlueProperty) && _rangeSliderBlue is not null)
            {
                _rangeSliderBlue.LowerSelectedValue = LowBlue;
            }
            else if (change.Property.Equals(HiRedProperty) && _rangeSliderRed is not null)
            {
                _rangeSliderRed.UpperSelectedValue = HiRed;
            }
            else if (change.Property.Equals(HiGreenProperty) && _rangeSliderGreen is not null)
            {
                _rangeSliderGreen.UpperSelectedValue = HiGreen;
            }
            else if (change.Property.Equals(HiBlueProperty) && _rangeSliderBlue is not null)
            {
                _rangeSliderBlue.UpperSelectedValue = HiBlue;
            }
        }

        /// <inheritdoc/>
        public void ColorsUpdated(System.Drawing.Color lowColor, System.Drawing.Color hiColor, (double red, double green, double blue) lowNormalized, (double red, double green, double blue) hiNormalized)
        {
            // Ignored while UpdateGradient is pushing colors into the wheel, so an update caused
            // by this control's own push is not applied back to it.
            if (!_isUpdatingColors)
            {
                // The out arguments follow the method's order: red, blue, then green.
                GetColorsValuesLength(out var redValuesLength, out var blueValuesLength, out var greenValuesLength);
                // Writing a property can make a slider push a different value back through its
                // handler. The pass repeats, up to three times, until every property reads back
                // exactly what was computed.
                for (var i = 0; i < 3; i++)
                {
                    // A normalized channel is multiplied by the channel's range length. For
                    // example, with a red range from 0 to 200 and lowNormalized.red 0.25, LowRed
                    // becomes 0.25 × 200 = 50.
                    var tempLowRed = lowNormalized.red * redValuesLength;
                    var tempLowGreen = lowNormalized.green * greenValuesLength;
                    var tempLowBlue = lowNormalized.blue * blueValuesLength;

                    // All three low values are written before the high values, and each write
                    // triggers its own property change and slider update.
                    LowRed = tempLowRed;
                    LowGreen = tempLowGreen;
                    LowBlue = tempLowBlue;

                    var tempHiRed = hiNormalized.red * redValuesLength;
                    var tempHiGreen = hiNormalized.green * greenValuesLength;
                    var tempHiBlue = hiNormalized.blue * blueValuesLength;

                    HiRed = tempHiRed;
                    HiGreen = tempHiGreen;
                    HiBlue = tempHiBlue;

                    // Exact comparison, with no precision tolerance. If a slider changed any
                    // value, the next pass recomputes and writes all six again.
                    if (LowRed == tempLowRed && LowGreen == tempLowGreen && LowBlue == tempLowBlue && HiRed == tempHiRed && HiGreen == tempHiGreen && HiBlue == tempHiBlue)
                        break;
                }
            }
        }

        /// <summary>
        /// Returns Maximum minus Minimum for each channel. A zero or negative result makes GetColor
        /// produce 0 for that channel.
        /// </summary>
        private void GetColorsValuesLength(out double redLength, out double blueLength, out double greenLength)
        {
            redLength = MaximumRed - MinimumRed;
            blueLength = MaximumBlue - MinimumBlue;
            greenLength = MaximumGreen - MinimumGreen;
        }

        /// <inheritdoc/>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // The WhenAnyValue subscription below exists only between attach and detach.
            base.OnAttachedToVisualTree(e);

            // Fires UpdateGradient with all six values whenever any one of them changes, and
            // replaces the placeholder or the subscription disposed at the previous detach.
            _subscriptionDisposables = this.WhenAnyValue(o => o.LowRed, o => o.HiRed, o => o.LowGreen, o => o.HiGreen, o => o.LowBlue, o => o.HiBlue)
                .Subscribe(UpdateGradient);

            // Slider handlers removed on detach are added again here, since the template is not
            // reapplied when the control is attached again.
            if (_rangeSliderRed is not null)
            {
                // Removing before adding keeps one handler per slider even when OnApplyTemplate
                // has already added it.
                _rangeSliderRed.PropertyChanged -= OnRangeSliderRedPropertyChanged;
                _rangeSliderRed.PropertyChanged += OnRangeSliderRedPropertyChanged;
            }
            if (_rangeSliderGreen is not null)
            {
                _rangeSliderGreen.PropertyChanged -= OnRangeSliderGreenPropertyChanged;
                _rangeSliderGreen.PropertyChanged += OnRangeSliderGreenPropertyChanged;
            }
            if (_rangeSliderBlue is not null)
            {
                _rangeSliderBlue.PropertyChanged -= OnRangeSliderBluePropertyChanged;
                _rangeSliderBlue.PropertyChanged += OnRangeSliderBluePropertyChanged;
            }

            // Redraws with the current values so the gradient and texts are current right after
            // attach.
            UpdateGradient((LowRed, HiRed, LowGreen, HiGreen, LowBlue, HiBlue));
        }

        /// <summary>
        /// Maps each channel value to its fraction of the channel length times 255. For example,
        /// with a range from 0 to 100, a value of 50 gives 50 / 100 × 255 = 127.5.
        /// </summary>
        private Color GetColor(double redValue, double greenValue, double blueValue)
        {
            GetColorsValuesLength(out var redValuesLength, out var blueValuesLength, out var greenValuesLength);
            // A zero or negative length yields 0 for that channel, which keeps the division from
            // running with a zero divisor.
            var calculatedRedValue = redValuesLength > 0 ? redValue / redValuesLength * _colorLength : 0;
            var calculatedGreenValue = greenValuesLength > 0 ? greenValue / greenValuesLength * _colorLength : 0;
            var calculatedBlueValue = blueValuesLength > 0 ? blueValue / blueValuesLength * _colorLength : 0;
            // Clamping keeps the result in 0–255, and the cast then drops the fraction, so 127.5
            // becomes 127 and 300 becomes 255.
            var r = (byte)Math.Clamp(calculatedRedValue, byte.MinValue, byte.MaxValue);
            var g = (byte)Math.Clamp(calculatedGreenValue, byte.MinValue, byte.MaxValue);
            var b = (byte)Math.Clamp(calculatedBlueValue, byte.MinValue, byte.MaxValue);
            // Alpha is always 255, so both gradient colors are opaque.
            return new Color(byte.MaxValue, r, g, b);
        }

        /// <summary>
        /// The tuple fields are read in the order low red, high red, low green, high green, low
        /// blue, high blue, matching both WhenAnyValue and the direct calls.
        /// </summary>
        private void UpdateGradient((double minR, double maxR, double minG, double maxG, double minB, double maxB) tuple)
        {
            // Text refresh runs first and reads the current properties, not the tuple.
            FillValuesTextBlocks();
            var lowColor = GetColor(tuple.minR, tuple.minG, tuple.minB);
            var hiColor = GetColor(tuple.maxR, tuple.maxG, tuple.maxB);
            // The wheel takes System.Drawing colors, so the opaque Avalonia colors are rebuilt
            // from their RGB bytes.
            var lowDrawingColor = System.Drawing.Color.FromArgb(lowColor.R, lowColor.G, lowColor.B);
            var hiDrawingColor = System.Drawing.Color.FromArgb(hiColor.R, hiColor.G, hiColor.B);
            // The flag is raised only around the wheel call; ColorsUpdated skips its work while it
            // is set.
            _isUpdatingColors = true;
            _colorWheelPart?.UpdateColors(lowDrawingColor, hiDrawingColor);
            _isUpdatingColors = false;

            // Goes diagonally from the top-left corner (low color) to the bottom-right corner
            // (high color), using coordinates relative to the canvas size.
            var brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = [new GradientStop(lowColor, 0), new GradientStop(hiColor, 1)]
            };

            // Without a gradient canvas in the template, only the texts and the wheel are updated.
            if (_gradientPart is not null)
                _gradientPart.Background = brush;
        }

        /// <inheritdoc/>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Ends the gradient subscription; a later attach creates a new one.
            _subscriptionDisposables.Dispose();

            // Slider handlers are removed here and added back in OnAttachedToVisualTree, since the
            // template is not applied again on reattach.
            if (_rangeSliderRed is not null)
                _rangeSliderRed.PropertyChanged -= OnRangeSliderRedPropertyChanged;
            if (_rangeSliderGreen is not null)
                _rangeSliderGreen.PropertyChanged -= OnRangeSliderGreenPropertyChanged;
            if (_rangeSliderBlue is not null)
                _rangeSliderBlue.PropertyChanged -= OnRangeSliderBluePropertyChanged;
        }

        /// <summary>
        /// Writes all six current Low/Hi values through the shared format string to their text
        /// blocks.
        /// </summary>
        private void FillValuesTextBlocks()
        {
            SetValueText(_lowRedTextBlock, LowRed);
            SetValueText(_hiRedTextBlock, HiRed);
            SetValueText(_lowGreenTextBlock, LowGreen);
            SetValueText(_hiGreenTextBlock, HiGreen);
            SetValueText(_lowBlueTextBlock, LowBlue);
            SetValueText(_hiBlueTextBlock, HiBlue);
        }

        /// <summary>
        /// A missing text block is skipped without error.
        /// </summary>
        private void SetValueText(TextBlock? textBlock, double value)
        {
            // The value is the only format argument, so a format such as "{0:F2}" turns 12.345
            // into "12.35".
            if (textBlock is not null)
                textBlock.Text = string.Format(ValuesFormatString!, value);
        }
    }
}
