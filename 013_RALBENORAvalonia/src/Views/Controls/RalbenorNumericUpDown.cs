using System;
using System.Globalization;
using System.Windows.Input;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// A custom numeric up-down control with increment/decrement buttons and in-field click-to-edit typing.
///
/// <para>
/// The value is exposed as a <see cref="double"/>. Bind <c>Value="{Binding SomeValue, Mode=TwoWay}"</c>
/// to a writable <c>double</c> property (a property with <c>INotifyPropertyChanged</c>); user changes
/// also raise <see cref="UserValueChanged"/> and execute <see cref="Command"/>.
/// </para>
/// </summary>
[PseudoClasses(":default", ":outline", ":action", ":borderless", ":editing", ":midi", ":selected")]
public class RalbenorNumericUpDown : TemplatedControl
{
    /// <summary>Defines the <see cref="IsMixed"/> property.</summary>
    public static readonly StyledProperty<bool> IsMixedProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, bool>(nameof(IsMixed));

    /// <summary>
    /// Gets or sets whether the bound value is diverging — several elements are selected
    /// and their values differ.
    /// </summary>
    /// <remarks>
    /// When true the box shows a mixed-state glyph instead of a number; stepping it raises the
    /// changed event and executes the command even when the value itself is unchanged.
    /// This takes precedence over <see cref="AutoText"/>.
    /// </remarks>
    public bool IsMixed
    {
        get => GetValue(IsMixedProperty);
        set => SetValue(IsMixedProperty, value);
    }

    /// <summary>
    /// The glyph shown for the <see cref="IsMixed"/> state.
    /// </summary>
    public const string MixedText = "–";

    /// <summary>Defines the <see cref="AutoText"/> property.</summary>
    public static readonly StyledProperty<string?> AutoTextProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, string?>(nameof(AutoText));

    /// <summary>
    /// Gets or sets the text to show instead of a number when the value is automatic.
    /// </summary>
    /// <remarks>
    /// Exactly one of these decides what the box reads, in order: the <see cref="IsMixed"/> glyph,
    /// then this text, then the formatted number.
    /// </remarks>
    public string? AutoText
    {
        get => GetValue(AutoTextProperty);
        set => SetValue(AutoTextProperty, value);
    }

    /// <summary>Defines the <see cref="ClearCommand"/> property.</summary>
    public static readonly DirectProperty<RalbenorNumericUpDown, ICommand?> ClearCommandProperty =
        AvaloniaProperty.RegisterDirect<RalbenorNumericUpDown, ICommand?>(
            nameof(ClearCommand),
            o => o.ClearCommand,
            (o, v) => o.ClearCommand = v);

    private ICommand? _clearCommand;

    /// <summary>
    /// Gets or sets the command executed when the field is cleared while in edit mode.
    /// </summary>
    /// <remarks>
    /// Emptying the field is how <see cref="AutoText"/> values are entered. The command runs
    /// when the box is committed with no text in it; this control does not know which value
    /// "automatic" stands for, so without this the clear is refused and nothing happens.
    ///
    /// The command is executed with a null parameter.
    /// </remarks>
    public ICommand? ClearCommand
    {
        get => _clearCommand;
        set => SetAndRaise(ClearCommandProperty, ref _clearCommand, value);
    }

    /// <summary>Defines the <see cref="Value"/> property.</summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, double>(
            nameof(Value),
            defaultValue: 0,
            coerce: CoerceValue);

    /// <summary>
    /// Gets or sets the current numeric value. Intended to be bound two-way.
    /// </summary>
    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Defines the <see cref="Minimum"/> property.</summary>
    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, double>(nameof(Minimum), defaultValue: 0);

    /// <summary>
    /// Gets or sets the minimum allowed value.
    /// </summary>
    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    /// <summary>Defines the <see cref="Maximum"/> property.</summary>
    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, double>(nameof(Maximum), defaultValue: 100);

    /// <summary>
    /// Gets or sets the maximum allowed value.
    /// </summary>
    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>Defines the <see cref="Step"/> property.</summary>
    public static readonly StyledProperty<double> StepProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, double>(nameof(Step), defaultValue: 1);

    /// <summary>
    /// Gets or sets the increment/decrement step amount.
    /// </summary>
    public double Step
    {
        get => GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    /// <summary>Defines the <see cref="DecimalPlaces"/> property.</summary>
    public static readonly StyledProperty<int> DecimalPlacesProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, int>(nameof(DecimalPlaces), defaultValue: 0);

    /// <summary>
    /// Gets or sets the number of decimal places used for formatting the displayed value.
    /// </summary>
    public int DecimalPlaces
    {
        get => GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    /// <summary>Defines the <see cref="StringFormat"/> property.</summary>
    public static readonly StyledProperty<string?> StringFormatProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, string?>(nameof(StringFormat), defaultValue: null);

    /// <summary>
    /// Gets or sets the format string (e.g. <c>"F2"</c>, <c>"N0"</c>) used for display and edit text.
    /// </summary>
    public string? StringFormat
    {
        get => GetValue(StringFormatProperty);
        set => SetValue(StringFormatProperty, value);
    }

    /// <summary>Defines the <see cref="Wrap"/> property.</summary>
    public static readonly StyledProperty<bool> WrapProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, bool>(nameof(Wrap), defaultValue: false);

    /// <summary>
    /// Gets or sets whether stepping past Maximum wraps to Minimum (and vice versa).
    /// </summary>
    public bool Wrap
    {
        get => GetValue(WrapProperty);
        set => SetValue(WrapProperty, value);
    }

    /// <summary>Defines the <see cref="Unit"/> property.</summary>
    public static readonly StyledProperty<string?> UnitProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, string?>(nameof(Unit), defaultValue: null);

    /// <summary>
    /// Gets or sets an optional unit suffix shown in the display (e.g. "ms", "dB").
    /// </summary>
    public string? Unit
    {
        get => GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    private static double CoerceValue(AvaloniaObject sender, double value)
    {
        // The coerce callback is registered only for this type, so the sender is always this
        // control.
        var control = (RalbenorNumericUpDown)sender;

        // Defer coercion during DataContext batch update since Minimum/Maximum
        // may not be set yet. The re-coercion at OnDataContextEndUpdate will
        // apply the correct clamping once bounds are available.
        if (control._isDataContextUpdating)
        {
            return value;
        }

        var min = control.Minimum;
        var max = control.Maximum;
        // Math.Clamp throws when min exceeds max. Inverted bounds, which can occur briefly while
        // both are being rebound, leave the value unclamped instead.
        if (min > max)
        {
            return value;
        }

        return Math.Clamp(value, min, max);
    }

    /// <summary>Defines the <see cref="DisplayText"/> property.</summary>
    public static readonly DirectProperty<RalbenorNumericUpDown, string> DisplayTextProperty =
        AvaloniaProperty.RegisterDirect<RalbenorNumericUpDown, string>(
            nameof(DisplayText),
            o => o.DisplayText);

    private string _displayText = "0";

    /// <summary>
    /// Gets the formatted display text (value + optional unit).
    /// </summary>
    public string DisplayText
    {
        get => _displayText;
        private set => SetAndRaise(DisplayTextProperty, ref _displayText, value);
    }

    private void UpdateDisplayText()
    {
        // The order here decides what is shown: the mixed glyph, then AutoText, then the number.
        // An empty AutoText is non-null and still hides the number.
        if (IsMixed)
        {
            DisplayText = MixedText;
            return;
        }

        var auto = AutoText;
        if (auto is not null)
        {
            DisplayText = auto;
            return;
        }

        // StringFormat wins over DecimalPlaces. For example, with no StringFormat, DecimalPlaces
        // 2, Value 3.14159 and Unit "ms", the text is "3.14 ms".
        var format = StringFormat ?? $"F{DecimalPlaces}";
        var numberText = Value.ToString(format, CultureInfo.InvariantCulture);
        DisplayText = Unit is not null ? $"{numberText} {Unit}" : numberText;
    }

    /// <summary>Defines the <see cref="Style"/> property.</summary>
    public static readonly StyledProperty<RalbenorNumericUpDownStyle> StyleProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, RalbenorNumericUpDownStyle>(
            nameof(Style),
            defaultValue: RalbenorNumericUpDownStyle.Default);

    /// <summary>
    /// Gets or sets the visual style applied to the control.
    /// </summary>
    public RalbenorNumericUpDownStyle Style
    {
        get => GetValue(StyleProperty);
        set => SetValue(StyleProperty, value);
    }

    /// <summary>Defines the <see cref="IsReadOnly"/> property.</summary>
    public static readonly StyledProperty<bool> IsReadOnlyProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, bool>(
            nameof(IsReadOnly),
            defaultValue: false);

    /// <summary>
    /// Gets or sets whether the control is read-only. When true, the control cannot be modified by the user.
    /// </summary>
    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>Defines the <see cref="CornerRadius"/> property.</summary>
    public new static readonly StyledProperty<CornerRadius> CornerRadiusProperty =
        Border.CornerRadiusProperty.AddOwner<RalbenorNumericUpDown>();

    /// <summary>
    /// Gets or sets the corner radius of the control.
    /// </summary>
    public new CornerRadius CornerRadius
    {
        get => GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>Defines the <see cref="Spacing"/> property.</summary>
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, double>(nameof(Spacing), defaultValue: 4);

    /// <summary>
    /// Gets or sets the spacing between the text and the action button when both are visible.
    /// </summary>
    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>Defines the <see cref="IconSize"/> property.</summary>
    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, double>(nameof(IconSize), defaultValue: 10);

    /// <summary>
    /// Gets or sets the size of the action button icon (increment/decrement arrows).
    /// </summary>
    /// <remarks>
    /// Defaults to 10.
    /// </remarks>
    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    /// <summary>Defines the <see cref="Command"/> property.</summary>
    public static readonly DirectProperty<RalbenorNumericUpDown, ICommand?> CommandProperty =
        AvaloniaProperty.RegisterDirect<RalbenorNumericUpDown, ICommand?>(
            nameof(Command),
            o => o.Command,
            (o, v) => o.Command = v);

    private ICommand? _command;

    /// <summary>
    /// Gets or sets the command to invoke when the value changes.
    ///
    /// <para>
    /// The command's parameter is the new value (a <see cref="double"/>) unless
    /// <see cref="CommandParameter"/> is set, in which case that value is used instead.
    /// </para>
    /// </summary>
    public ICommand? Command
    {
        get => _command;
        set => SetAndRaise(CommandProperty, ref _command, value);
    }

    /// <summary>Defines the <see cref="CommandParameter"/> property.</summary>
    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, object?>(nameof(CommandParameter));

    /// <summary>
    /// Gets or sets the parameter passed to <see cref="Command"/> when the value changes.
    /// </summary>
    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    private bool _midiLearn;

    /// <summary>Defines the <see cref="MidiLearn"/> property.</summary>
    public static readonly DirectProperty<RalbenorNumericUpDown, bool> MidiLearnProperty =
        AvaloniaProperty.RegisterDirect<RalbenorNumericUpDown, bool>(
            nameof(MidiLearn),
            o => o.MidiLearn,
            (o, v) => o.MidiLearn = v);

    /// <summary>
    /// Gets or sets whether MIDI learn mode is enabled.
    ///
    /// <para>
    /// When true and <see cref="CanMidiLearn"/> is true, the control participates in MIDI learn:
    /// clicking the control selects it instead of entering edit mode, and MIDI CC values
    /// can be applied via <see cref="SetValueFromMidi"/>.
    /// </para>
    /// </summary>
    public bool MidiLearn
    {
        get => _midiLearn;
        set => SetAndRaise(MidiLearnProperty, ref _midiLearn, value);
    }

    /// <summary>Defines the <see cref="CanMidiLearn"/> property.</summary>
    public static readonly StyledProperty<bool> CanMidiLearnProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, bool>(
            nameof(CanMidiLearn),
            defaultValue: false);

    /// <summary>
    /// Gets or sets whether this control can participate in MIDI learn.
    ///
    /// <para>
    /// When false, the control ignores MidiLearn state and behaves normally.
    /// </para>
    /// </summary>
    public bool CanMidiLearn
    {
        get => GetValue(CanMidiLearnProperty);
        set => SetValue(CanMidiLearnProperty, value);
    }

    /// <summary>Defines the <see cref="TargetName"/> property.</summary>
    public static readonly StyledProperty<string> TargetNameProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, string>(nameof(TargetName), defaultValue: string.Empty);

    /// <summary>
    /// Gets or sets the friendly name for this control, used as the MIDI learn target label.
    /// </summary>
    public string TargetName
    {
        get => GetValue(TargetNameProperty);
        set => SetValue(TargetNameProperty, value);
    }

    /// <summary>Defines the <see cref="AutomationScope"/> property.</summary>
    public static readonly StyledProperty<AutomationScope> AutomationScopeProperty =
        AvaloniaProperty.Register<RalbenorNumericUpDown, AutomationScope>(
            nameof(AutomationScope), defaultValue: AutomationScope.Global);

    /// <summary>
    /// Gets or sets whether automation for this control is shared (<see cref="AutomationScope.Global"/>)
    /// or belongs to a single channel (<see cref="AutomationScope.Channel"/>).
    ///
    /// Defaults to Global.
    /// </summary>
    public AutomationScope AutomationScope
    {
        get => GetValue(AutomationScopeProperty);
        set => SetValue(AutomationScopeProperty, value);
    }

    private bool _isSelected;

    /// <summary>Defines the <see cref="IsSelected"/> property.</summary>
    public static readonly DirectProperty<RalbenorNumericUpDown, bool> IsSelectedProperty =
        AvaloniaProperty.RegisterDirect<RalbenorNumericUpDown, bool>(
            nameof(IsSelected),
            o => o.IsSelected,
            (o, v) => o.IsSelected = v);

    /// <summary>
    /// Gets or sets whether this control is currently selected as a MIDI learn target.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetAndRaise(IsSelectedProperty, ref _isSelected, value);
    }

    private string _midiControlName = string.Empty;

    /// <summary>Defines the <see cref="MidiControlName"/> property.</summary>
    public static readonly DirectProperty<RalbenorNumericUpDown, string> MidiControlNameProperty =
        AvaloniaProperty.RegisterDirect<RalbenorNumericUpDown, string>(
            nameof(MidiControlName),
            o => o.MidiControlName);

    /// <summary>
    /// Gets the current MIDI control name (e.g., "CC7", "PB", "---", or "" when not learning).
    /// </summary>
    public string MidiControlName
    {
        get => _midiControlName;
        private set => SetAndRaise(MidiControlNameProperty, ref _midiControlName, value);
    }

    private bool _isMidiTooltipVisible;

    /// <summary>Defines the <see cref="IsMidiTooltipVisible"/> property.</summary>
    public static readonly DirectProperty<RalbenorNumericUpDown, bool> IsMidiTooltipVisibleProperty =
        AvaloniaProperty.RegisterDirect<RalbenorNumericUpDown, bool>(
            nameof(IsMidiTooltipVisible),
            o => o.IsMidiTooltipVisible);

    /// <summary>
    /// Gets whether the MIDI control name tooltip should be visible.
    ///
    /// <para>
    /// True when <c>MidiLearn</c> is true and <c>CanMidiLearn</c> is true.
    /// </para>
    /// </summary>
    public bool IsMidiTooltipVisible
    {
        get => _isMidiTooltipVisible;
        private set => SetAndRaise(IsMidiTooltipVisibleProperty, ref _isMidiTooltipVisible, value);
    }

    /// <summary>Gets whether this control is actively participating in MIDI learn.</summary>
    public bool IsInMidiLearnMode => MidiLearn && CanMidiLearn;

    private void UpdateMidiTooltipState()
    {
        IsMidiTooltipVisible = IsInMidiLearnMode;

        // While in learn mode an already assigned name (e.g. "CC7") is kept;
        // otherwise show the placeholder in learn mode and nothing outside it.
        if (string.IsNullOrEmpty(MidiControlName) || !IsInMidiLearnMode)
        {
            // Outside learn mode the name is always cleared. Inside learn mode an empty name
            // becomes the "---" placeholder.
            MidiControlName = IsInMidiLearnMode ? "---" : string.Empty;
        }
    }

    /// <summary>
    /// Updates the <see cref="MidiControlName"/> display from the given MIDI mapping data.
    /// </summary>
    public void RefreshMidiControlName(MidiMappingData midiMapping)
    {
        MidiControlName = MidiUtils.GetMidiControlName(midiMapping, true);
    }

    /// <summary>
    /// Raised when the value changes due to user interaction (increment/decrement/text commit),
    /// as opposed to being set via the <see cref="Value"/> property.
    /// </summary>
    public event EventHandler<NumericValueChangedEventArgs>? UserValueChanged;

    private bool _isEditing;

    /// <summary>Defines the <see cref="IsEditing"/> property.</summary>
    public static readonly DirectProperty<RalbenorNumericUpDown, bool> IsEditingProperty =
        AvaloniaProperty.RegisterDirect<RalbenorNumericUpDown, bool>(
            nameof(IsEditing),
            o => o.IsEditing);

    /// <summary>
    /// Gets whether the control is currently in numeric edit mode.
    /// </summary>
    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            if (SetAndRaise(IsEditingProperty, ref _isEditing, value))
            {
                PseudoClasses.Set(":editing", value);
            }
        }
    }

    private Border? _rootBorder;
    private TextBlock? _displayTextBlock;
    private TextBox? _editTextBox;
    private RepeatButton? _upButton;
    private RepeatButton? _downButton;
    private TopLevel? _editTopLevel;

    private bool _isUserInteraction;

    static RalbenorNumericUpDown()
    {
        AffectsRender<RalbenorNumericUpDown>(
            BackgroundProperty,
            BorderBrushProperty,
            BorderThicknessProperty,
            ForegroundProperty,
            CornerRadiusProperty,
            StyleProperty,
            IsReadOnlyProperty,
            MidiLearnProperty,
            CanMidiLearnProperty,
            IsSelectedProperty);

        AffectsMeasure<RalbenorNumericUpDown>(
            BorderThicknessProperty,
            PaddingProperty,
            SpacingProperty);

        // Changing the bounds re-clamps the current value.
        MinimumProperty.Changed.AddClassHandler<RalbenorNumericUpDown>((c, _) => c.CoerceValue(ValueProperty));
        // A bound change re-runs coercion on the current value. Lowering Maximum below Value
        // therefore lowers Value, and because this is not a user change, the user event is not
        // raised and the command is not run.
        MaximumProperty.Changed.AddClassHandler<RalbenorNumericUpDown>((c, _) => c.CoerceValue(ValueProperty));
    }

    /// <summary>
    /// Creates a new <see cref="RalbenorNumericUpDown"/>.
    /// </summary>
    public RalbenorNumericUpDown()
    {
        // The initial Style value raises no property change, so its pseudo-class has to be set
        // here.
        SetStylePseudoClasses(Style);
        UpdateDisplayText();
    }

    private void SetStylePseudoClasses(RalbenorNumericUpDownStyle style)
    {
        PseudoClasses.Set(":default", style == RalbenorNumericUpDownStyle.Default);
        PseudoClasses.Set(":outline", style == RalbenorNumericUpDownStyle.Outline);
        PseudoClasses.Set(":action", style == RalbenorNumericUpDownStyle.Action);
        PseudoClasses.Set(":borderless", style == RalbenorNumericUpDownStyle.Borderless);
    }

    private void SetMidiLearnPseudoClasses()
    {
        PseudoClasses.Set(":midi", IsInMidiLearnMode);
    }

    private bool _isDataContextUpdating;

    protected override void OnDataContextBeginUpdate()
    {
        base.OnDataContextBeginUpdate();
        _isDataContextUpdating = true;
    }

    protected override void OnDataContextEndUpdate()
    {
        base.OnDataContextEndUpdate();
        _isDataContextUpdating = false;
        // Coercion runs again once all bindings from the new DataContext have been applied, so the
        // value is clamped against the final bounds.
        CoerceValue(ValueProperty);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        _rootBorder = e.NameScope.Find<Border>("PART_RootBorder");
        _displayTextBlock = e.NameScope.Find<TextBlock>("PART_DisplayText");
        _editTextBox = e.NameScope.Find<TextBox>("PART_EditTextBox");
        _upButton = e.NameScope.Find<RepeatButton>("PART_UpButton");
        _downButton = e.NameScope.Find<RepeatButton>("PART_DownButton");

        if (_upButton is not null)
        {
            _upButton.Click += OnUpButtonClick;
        }

        if (_downButton is not null)
        {
            _downButton.Click += OnDownButtonClick;
        }

        if (_editTextBox is not null)
        {
            // Enter commits and Escape cancels the edit.
            _editTextBox.KeyDown += OnEditTextBoxKeyDown;
            // The tunnel handler only observes Delete/Back (for the clear-commit decision);
            // everything else passes through.
            _editTextBox.AddHandler(InputElement.KeyDownEvent, OnEditTextBoxKeyDownTunnel, RoutingStrategies.Tunnel);
            _editTextBox.LostFocus += OnEditTextBoxLostFocus;
        }

        // The display is refreshed once template parts exist, because values set earlier had no
        // text block to show them.
        UpdateDisplayText();
    }

    private void OnUpButtonClick(object? sender, RoutedEventArgs e)
    {
        if (IsReadOnly)
        {
            return;
        }

        Increment();
    }

    private void OnDownButtonClick(object? sender, RoutedEventArgs e)
    {
        if (IsReadOnly)
        {
            return;
        }

        Decrement();
    }

    /// <summary>
    /// Increments <see cref="Value"/> by <see cref="Step"/>, wrapping if <see cref="Wrap"/> is true.
    /// </summary>
    public void Increment()
    {
        var newValue = Value + Step;
        // Wrapping jumps straight to the other bound without carrying the remainder. For example,
        // with 0..10, Step 3 and Value 9, Increment gives 0, not 2. Without Wrap it stops at 10.
        if (newValue > Maximum)
        {
            newValue = Wrap ? Minimum : Maximum;
        }
        SetValueFromUser(newValue);
    }

    /// <summary>
    /// Decrements <see cref="Value"/> by <see cref="Step"/>, wrapping if <see cref="Wrap"/> is true.
    /// </summary>
    public void Decrement()
    {
        var newValue = Value - Step;
        // Likewise, stepping down with Wrap jumps straight to Maximum, whatever the overshoot.
        if (newValue < Minimum)
        {
            newValue = Wrap ? Maximum : Minimum;
        }
        SetValueFromUser(newValue);
    }

    internal void SetValueFromUser(double newValue)
    {
        // Without a StringFormat the value is rounded to DecimalPlaces before comparing, so a step
        // that changes only hidden digits counts as no change. For example, 1.004 becomes 1.00 at
        // two places. A StringFormat decides its own precision, so no rounding is applied then.
        newValue = StringFormat is null ? Math.Round(newValue, DecimalPlaces) : newValue;

        var oldValue = Value;
        // This amounts to an exact equality test. The epsilon guard does not widen the match.
        if (Math.Abs(oldValue - newValue) < double.Epsilon)
        {
            if (IsMixed || AutoText is not null)
            {
                // Stepping from a mixed or automatic state is a real gesture with no real
                // old value. Raising is the whole point: the Value is unchanged, so the
                // property changed notification never fires, and a mixed or automatic box
                // is exactly where stepping is most important.
                UserValueChanged?.Invoke(this, new NumericValueChangedEventArgs(oldValue, newValue));
                // With no CommandParameter, the command receives the new value boxed as a double.
                Command?.Execute(CommandParameter ?? newValue);
            }
            return;
        }

        // The flag is set only around this one assignment. OnPropertyChanged runs synchronously
        // inside the setter, so it can tell a user change from a binding or code update. It must
        // be reset afterwards, or later external updates would also raise the user event and run
        // Command.
        _isUserInteraction = true;
        // Coercion may clamp the value, and the changed notification then reports the clamped
        // number, not the requested one.
        Value = newValue;
        _isUserInteraction = false;
    }

    internal void ClearFromUser()
    {
        // CommitEdit checks ClearCommand before calling, so this exception is only reached by
        // other callers.
        if (ClearCommand is not { } command)
        {
            // Without a ClearCommand there is no automatic value for the field to go back to.
            throw new InvalidOperationException("This number box can't be emptied: it has no automatic value to go back to.");
        }

        // ClearCommand is expected to restore the automatic state itself. This control changes
        // neither Value nor AutoText here.
        command.Execute(null);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Automation.RalbenorNumericUpDownAutomationPeer(this);

    #region Edit mode

    public void BeginEdit()
    {
        if (IsReadOnly || IsEditing)
        {
            return;
        }

        IsEditing = true;

        if (_editTextBox is not null)
        {
            var format = StringFormat ?? $"F{DecimalPlaces}";
            // The edit text starts empty for mixed or automatic values, so no stale number is
            // offered for editing.
            _editTextBox.Text = IsMixed || AutoText is not null
                ? string.Empty
                : Value.ToString(format, CultureInfo.InvariantCulture);

            // The field opens empty for mixed or automatic values. This records that, so an
            // untouched commit of an empty field is not read as a request to clear.
            _editOpenedEmpty = _editTextBox.Text.Length == 0;
            // This is reset on every edit session, so a delete from an earlier edit cannot turn a
            // later commit into a clear.
            _editDeleted = false;

            _editTextBox.IsVisible = true;
            _editTextBox.Focus();
            _editTextBox.SelectAll();
        }

        _editTopLevel = TopLevel.GetTopLevel(this);
        // handledEventsToo makes a press anywhere in the window end the edit, even when another
        // control handles that press. The handler is tunnel-routed, so it runs before the target
        // sees the press.
        _editTopLevel?.AddHandler(
            InputElement.PointerPressedEvent,
            OnTopLevelPointerPressedWhileEditing,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);

        if (_displayTextBlock is not null)
        {
            _displayTextBlock.IsVisible = false;
        }
    }

    public void CommitEdit()
    {
        // This guard makes CommitEdit safe to call repeatedly. Losing focus, an outside press and
        // detaching can each trigger it for the same edit.
        if (!IsEditing)
        {
            return;
        }

        // Parsing uses the invariant culture to match the invariant formatting used for display. A
        // comma decimal separator, as in "1,5", is therefore not read as one and a half.
        if (_editTextBox is not null && double.TryParse(
                _editTextBox.Text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed))
        {
            // Typed numbers are clamped here as well as by coercion. This keeps out-of-range input
            // at the nearest bound instead of rejecting it. For example, typing 500 with Maximum
            // 100 commits 100.
            var clamped = Math.Clamp(parsed, Minimum, Maximum);
            // A typed value equal to the current one still reaches the mixed/automatic path, so
            // typing into a mixed box applies the number to every selected element.
            SetValueFromUser(clamped);
        }
        else if (_editTextBox is not null && string.IsNullOrWhiteSpace(_editTextBox.Text))
        {
            // The value was deleted and the field left blank — go back to automatic,
            // but only when an automatic value exists.
            if (!_editOpenedEmpty || _editDeleted)
            {
                // The box opens empty for mixed or automatic values; committing that untouched
                // must not be mistaken for a clear, so only a delete counts there.
                if (ClearCommand is not null)
                {
                    ClearFromUser();
                }
                // No ClearCommand: there is no automatic value to fall back to, so the value stands.
            }
        }

        // The edit always closes, whether the text parsed, was cleared or was unreadable.
        // Unreadable text is discarded and the previous value remains.
        EndEdit();
    }

    public void CancelEdit()
    {
        EndEdit();
    }

    private void EndEdit()
    {
        // The handler is removed from the same TopLevel it was added to. That TopLevel is kept
        // because the control may have left the tree by the time the edit ends.
        _editTopLevel?.RemoveHandler(
            InputElement.PointerPressedEvent,
            OnTopLevelPointerPressedWhileEditing);

        _editTopLevel = null;

        IsEditing = false;

        if (_editTextBox is not null)
        {
            _editTextBox.IsVisible = false;
        }

        if (_displayTextBlock is not null)
        {
            _displayTextBlock.IsVisible = true;
        }
    }

    private void OnEditTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            CommitEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CancelEdit();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Observes editing key presses before the text box handles them. Only deletion
    /// is recorded; everything else is left to pass through.
    /// </summary>
    private void OnEditTextBoxKeyDownTunnel(object? sender, KeyEventArgs e)
    {
        // Tunnel routing lets this see Back and Delete before the TextBox consumes them. A press
        // on an already empty field still counts as a clear.
        if (e.Key is Key.Back or Key.Delete)
        {
            // A delete marks the clear even when nothing remains to delete.
            _editDeleted = true;
        }
    }

    private bool _editOpenedEmpty;
    private bool _editDeleted;

    private void OnEditTextBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        // Losing focus commits the edit.
        if (IsEditing)
        {
            CommitEdit();
        }
    }

    private void OnTopLevelPointerPressedWhileEditing(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is Visual source)
        {
            // Presses on the control itself, or on anything inside it, including the text box and
            // the step buttons, leave the edit open.
            if ((object)source == this)
            {
                return;
            }

            if (this.IsVisualAncestorOf(source))
            {
                return;
            }
        }

        // A press with a non-visual source, or no source at all, also commits.
        CommitEdit();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Detaching commits any open edit, so typed text is not lost and the window-level press
        // handler is released. When no edit is open this does nothing.
        CommitEdit();
        base.OnDetachedFromVisualTree(e);
    }

    #endregion

    #region Keyboard/mouse interaction

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (!IsEnabled || IsReadOnly)
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (IsInMidiLearnMode)
        {
            // In learn mode a click toggles selection and never starts editing. The press is
            // marked handled so it does not reach other handlers.
            IsSelected = !IsSelected;
            e.Handled = true;
            return;
        }

        // Presses over the step buttons are left to the buttons, so a click there steps the value
        // instead of opening the editor.
        if (!IsEditing && IsPointerOverDisplayArea(e))
        {
            BeginEdit();
            e.Handled = true;
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        // Wheel and arrow keys are ignored while editing, so the text box keeps those inputs.
        if (!IsEnabled || IsReadOnly || IsEditing)
        {
            return;
        }

        // A purely horizontal wheel delta changes nothing but is still marked handled, so it does
        // not scroll a parent.
        if (e.Delta.Y > 0)
        {
            Increment();
        }
        else if (e.Delta.Y < 0)
        {
            Decrement();
        }

        e.Handled = true;
    }

    private bool IsPointerOverDisplayArea(PointerPressedEventArgs e)
    {
        if (_upButton is not null)
        {
            var upPoint = e.GetPosition(_upButton);
            if (_upButton.Bounds.Contains(upPoint))
            {
                return false;
            }
        }

        if (_downButton is not null)
        {
            var downPoint = e.GetPosition(_downButton);
            if (_downButton.Bounds.Contains(downPoint))
            {
                return false;
            }
        }

        return true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (!IsEnabled || IsReadOnly || IsEditing)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Up:
                Increment();
                e.Handled = true;
                break;
            case Key.Down:
                Decrement();
                e.Handled = true;
                break;
        }
    }

    #endregion

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == StyleProperty)
        {
            SetStylePseudoClasses(change.GetNewValue<RalbenorNumericUpDownStyle>());
        }
        else if (change.Property == ValueProperty)
        {
            UpdateDisplayText();

            if (_isUserInteraction)
            {
                // The old and new values come from the change itself, so the event reports the
                // coerced value that was actually stored.
                var oldValue = change.GetOldValue<double>();
                var newValue = change.GetNewValue<double>();
                UserValueChanged?.Invoke(this, new NumericValueChangedEventArgs(oldValue, newValue));

                // This mirrors the mixed/automatic path in SetValueFromUser, so the command sees
                // the same parameter either way.
                Command?.Execute(CommandParameter ?? newValue);
            }
        }
        else if (change.Property == DecimalPlacesProperty
                 || change.Property == StringFormatProperty
                 || change.Property == UnitProperty
                 || change.Property == IsMixedProperty
                 || change.Property == AutoTextProperty)
        {
            UpdateDisplayText();
        }
        else if (change.Property == MidiLearnProperty
                 || change.Property == CanMidiLearnProperty)
        {
            // Leaving learn mode always drops the selection, so no control stays selected as a
            // learn target outside learn mode.
            if (!IsInMidiLearnMode)
            {
                IsSelected = false;
            }

            SetMidiLearnPseudoClasses();
            UpdateMidiTooltipState();
        }
        else if (change.Property == IsSelectedProperty)
        {
            PseudoClasses.Set(":selected", IsSelected);
        }
    }

    #region Midi Learn

    /// <summary>
    /// Sets the value from a MIDI CC controller message, mapping CC value (0-127) to the control's Min/Max range.
    /// </summary>
    public void SetValueFromMidi(int ccValue)
    {
        if (!IsEnabled)
        {
            return;
        }

        // A CC value is scaled linearly from 0..127 onto Minimum..Maximum. For example, with
        // Minimum 0, Maximum 100 and CC 64, the value is 64 / 127 ≈ 0.504, which maps to ≈ 50.39
        // and rounds to 50 at zero decimal places. CC 0 always gives Minimum and CC 127 gives
        // Maximum.
        var normalized = ccValue / AppConstraints.MaxMidiValue;
        var newValue = Minimum + (normalized * (Maximum - Minimum));

        // This goes through the user path, so a MIDI move raises UserValueChanged and runs Command
        // exactly as a click or keystroke would.
        SetValueFromUser(Math.Round(newValue, DecimalPlaces));
    }

    #endregion
}
