/*
 * Extends the Avalonia Button so that its style, mode, toggle state, MIDI-learn flag and selection
 * appear as pseudo-classes for styling. In Toggle mode each click flips ToggleState and IsToggled.
 * While MidiLearn is set, a left press flips IsSelected, and clicks do not reach the base Click
 * handling. A focused button also records the id, type and channel of incoming MIDI events as its
 * binding. Events that match the binding become Enter key down or key up when the value crosses
 * 64, and a click otherwise.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RALBENOR.Data;
using RALBENOR.ViewModels.Show;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Avalonia;

/// <summary>
/// Ralbenor button.
/// </summary>
public class RalbenorButton : Button, IMidiControl, INotifyPropertyChanged
{
    /// <summary>
    /// The colours are ARGB. WhiteBackground has zero alpha, so it paints a transparent background.
    /// </summary>
    public static readonly IBrush DarkBackground = new ImmutableSolidColorBrush(Color.Parse("#ff232527"));
    public static readonly IBrush BlueBackground = new ImmutableSolidColorBrush(Color.Parse("#ff30a7ec"));
    public static readonly IBrush WhiteBackground = new ImmutableSolidColorBrush(Color.Parse("#00000000"));
    public static readonly IBrush ActionBackground = new ImmutableSolidColorBrush(Color.Parse("#ffff6b35"));

    public static readonly StyledProperty<RalbenorButtonStyle> StyleProperty =
        AvaloniaProperty.Register<RalbenorButton, RalbenorButtonStyle>(nameof(Style), RalbenorButtonStyle.Dark);

    public static readonly StyledProperty<RalbenorButtonMode> ModeProperty =
        AvaloniaProperty.Register<RalbenorButton, RalbenorButtonMode>(nameof(Mode), RalbenorButtonMode.Button);

    public static readonly StyledProperty<RalbenorToggleState> ToggleStateProperty =
        AvaloniaProperty.Register<RalbenorButton, RalbenorToggleState>(nameof(ToggleState), RalbenorToggleState.Off);

    /// <summary>
    /// IsToggled is written only by OnClick in Toggle mode, so assigning ToggleState directly
    /// leaves it unchanged.
    /// </summary>
    public static readonly DirectProperty<RalbenorButton, bool> IsToggledProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, bool>(
            nameof(IsToggled),
            o => o.IsToggled,
            (o, v) => o.IsToggled = v);

    private bool _isToggled;

    public RalbenorButtonStyle Style
    {
        get => GetValue(StyleProperty);
        set => SetValue(StyleProperty, value);
    }

    public RalbenorButtonMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public RalbenorToggleState ToggleState
    {
        get => GetValue(ToggleStateProperty);
        set => SetValue(ToggleStateProperty, value);
    }

    public bool IsToggled
    {
        get => _isToggled;
        set => SetAndRaise(IsToggledProperty, ref _isToggled, value);
    }

    /// <summary>
    /// Entering MIDI learn replaces Background with FaderViewModel.MidiUnselectedColor. Leaving it
    /// restores a brush chosen by Style, and any style other than Blue, Dark or Action falls back
    /// to WhiteBackground. In both cases any Background set elsewhere is overwritten.
    /// </summary>
    static RalbenorButton()
    {
        MidiLearnProperty.Changed.AddClassHandler<RalbenorButton>((x, e) =>
        {
            if ((bool)e.NewValue)
            {
                x.Background = new ImmutableSolidColorBrush(FaderViewModel.MidiUnselectedColor);
                return;
            }

            x.Background = x.Style == RalbenorButtonStyle.Blue
                ? BlueBackground
                : (x.Style == RalbenorButtonStyle.Dark
                    ? DarkBackground
                    : x.Style == RalbenorButtonStyle.Action
                        ? ActionBackground
                        : WhiteBackground);
        });
    }

    /// <summary>
    /// OnPropertyChanged reacts only to changes, so the defaults (Dark, Button, Off and not
    /// selected) are turned into pseudo-classes here, giving :dark and :off from the start.
    /// </summary>
    public RalbenorButton()
    {
        var style = GetValue(StyleProperty);
        SetPseudoClasses(style);

        var mode = GetValue(ModeProperty);
        SetPseudoClasses(mode);

        var toggleState = GetValue(ToggleStateProperty);
        SetPseudoClasses(toggleState);
        
        var isSelected = GetValue(IsSelectedProperty);
        SetSelectedPseudoClasses(isSelected);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var point = e.GetCurrentPoint(this);
        // Only left presses during MIDI learn flip selection. The base handler has already run by
        // then.
        if (point.Properties.IsLeftButtonPressed && MidiLearn)
        {
            IsSelected = !IsSelected;
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == StyleProperty)
        {
            var style = change.GetNewValue<RalbenorButtonStyle>();
            SetPseudoClasses(style);
        }
        else if (change.Property == ModeProperty)
        {
            var mode = change.GetNewValue<RalbenorButtonMode>();
            SetPseudoClasses(mode);
        }
        else if (change.Property == ToggleStateProperty)
        {
            var state = change.GetNewValue<RalbenorToggleState>();
            SetPseudoClasses(state);
        }
        else if (change.Property == MidiLearnProperty)
        {
            var midiLearn = change.GetNewValue<bool>();
            // Leaving learn mode always clears the selection. The :yellow pseudo-class then
            // follows the flag.
            if (midiLearn == false)
            {
                IsSelected = false;
            }

            SetMidiLearnPseudoClasses(midiLearn);
        }
        else if (change.Property == IsFocusedProperty)
        {
            // Losing focus during learn drops the selection, so only the focused button stays
            // marked.
            if (MidiLearn && !IsFocused)
            {
                IsSelected = false;
            }
        }
        else if (change.Property == IsSelectedProperty)
        {
            var isSelected = IsSelected;
            SetSelectedPseudoClasses(isSelected);
        }
    }

    private void SetSelectedPseudoClasses(bool isSelected)
    {
        PseudoClasses.Set(":selected", isSelected);
    }

    private void SetMidiLearnPseudoClasses(bool midiLearn) 
    {
        PseudoClasses.Set(":yellow", midiLearn);
    }

    private void SetPseudoClasses(RalbenorToggleState toggleState)
    {
        PseudoClasses.Set(":on", toggleState == RalbenorToggleState.On);
        PseudoClasses.Set(":off", toggleState == RalbenorToggleState.Off);
    }

    private void SetPseudoClasses(RalbenorButtonMode mode)
    {
        PseudoClasses.Set(":toggle", mode == RalbenorButtonMode.Toggle);
    }

    private void SetPseudoClasses(RalbenorButtonStyle style)
    {
        PseudoClasses.Set(":dark", style == RalbenorButtonStyle.Dark);
        PseudoClasses.Set(":blue", style == RalbenorButtonStyle.Blue);
        PseudoClasses.Set(":white", style == RalbenorButtonStyle.White);
        PseudoClasses.Set(":action", style == RalbenorButtonStyle.Action);
        // Refreshes :selected together with the style classes.
        SetSelectedPseudoClasses(IsSelected);
    }

    protected override void OnClick()
    {
        if (Mode == RalbenorButtonMode.Toggle)
        {
            // The toggle flips even during MIDI learn, where the Click itself is suppressed below.
            ToggleState = ToggleState == RalbenorToggleState.Off ? RalbenorToggleState.On : RalbenorToggleState.Off;
            IsToggled = ToggleState == RalbenorToggleState.On;
        }

        if (!MidiLearn)
            base.OnClick();
    }

    public void UpdateAutomationInfo()
    {
    }
    
    /// <summary>
    /// During learn the captured event is matched against the binding straight away, so the
    /// triggering event is also acted on.
    /// </summary>
    public void OnMidiEvent(MidiEventRalbenor e)
    {
        if (MidiLearn)
        {
            // Works for all focused controls, no need to HasFocus

            if (IsFocused)
            {
                MidiEventId = e.Id;
                // Normalize Note
                MidiEventType = e.Type == MidiEventType.Note ? MidiEventType.Controller : e.Type;
                MidiEventChannel = e.Channel;
            }
        }

        var type = e.Type;
        var value = e.Value;

        // Normalize Note
        if (MidiEventType == MidiEventType.Controller && type == MidiEventType.Note)
        {
            type = MidiEventType.Controller;
            value = 0;
        }

        // Every one of id, channel and normalized type must match, or the event is ignored.
        if (
            MidiEventId != e.Id ||
            MidiEventChannel != e.Channel ||
            MidiEventType != type)
        {
            return;
        }
        
        OnMidiEvent(value);
    }

    public void OnMidiEvent(byte value)
    {
        var _keyEvent = new KeyEventArgs
        {
            Key = Key.Enter
        };

        // Values from 64 upwards count as pressed. For example, 0 then 127 sends key down, and 127
        // then 0 sends key up. Repeating a value on the same side, such as 127 after 127, calls
        // OnClick instead.
        if (value >= 64 && _prevMidiValue < 64)
        {
            OnKeyDown(_keyEvent);
        }
        else if (value < 64 && _prevMidiValue >= 64)
        {
            OnKeyUp(_keyEvent);
        }
        else
        {
            OnClick();
        }

        _prevMidiValue = value;
    }

    /// <summary>
    /// These hold the bound MIDI event. They start at their default values until learn mode
    /// captures one.
    /// </summary>
    public MidiEventType MidiEventType { get; set; }

    public byte MidiEventId { get; set; }

    public byte MidiEventChannel { get; set; }

    /// <summary>
    /// Starts at 0, so the first value of 64 or more is treated as a press.
    /// </summary>
    private byte _prevMidiValue = 0;

    private bool _midiLearn = false;

    public static readonly DirectProperty<RalbenorButton, bool> MidiLearnProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, bool>(
            nameof(MidiLearn),
            o => o.MidiLearn,
            (o, v) => o.MidiLearn = v);

    public bool MidiLearn
    {
        get => _midiLearn;
        set => SetAndRaise(MidiLearnProperty, ref _midiLearn, value);
    }
    
    private bool _isSelected = false;

    public static readonly DirectProperty<RalbenorButton, bool> IsSelectedProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, bool>(
            nameof(IsSelected),
            o => o.IsSelected,
            (o, v) => o.IsSelected = v);

    public bool IsSelected
    {
        get => _isSelected;
        set => SetAndRaise(IsSelectedProperty, ref _isSelected, value);
    }
}
