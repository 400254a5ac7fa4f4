using System;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Presents a rotary knob to UI Automation as an <see cref="IRangeValueProvider"/> driven
/// by <see cref="RalbenorKnob"/>'s own pipeline: <c>SetValue</c> is
/// <see cref="RalbenorKnob.SetValueFromUser(double)"/>; the read side is the knob's value.
/// </summary>
internal sealed class RalbenorKnobAutomationPeer : ControlAutomationPeer, IRangeValueProvider
{
    public RalbenorKnobAutomationPeer(RalbenorKnob owner) : base(owner)
    {
    }

    private RalbenorKnob Knob => (RalbenorKnob)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;
    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;

    // While the knob is in MIDI-learn mode, an automation write is refused like a drag.
    public bool IsReadOnly => Knob.IsInMidiLearnMode;

    public double Minimum => Knob.Minimum;
    public double Maximum => Knob.Maximum;
    /// <summary>
    /// The knob's value is reported as is; writes are not clamped here and rely on the knob's own
    /// handling.
    /// </summary>
    public double Value => Knob.Value;

    // "increment"/"decrement" single steps: a knob's natural step is its declared one.
    public double SmallChange => Knob.Step;
    /// <summary>
    /// Both change sizes are the knob's step, so a large change moves no further than a small one.
    /// </summary>
    public double LargeChange => Knob.Step;

    public void SetValue(double value)
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();
        // A knob in MIDI-learn mode is refused before SetValueFromUser is reached.
        if (IsReadOnly)
            throw new InvalidOperationException("The knob is a MIDI-learn target; turning it is blocked, as for a drag.");
        Knob.SetValueFromUser(value);
    }
}
