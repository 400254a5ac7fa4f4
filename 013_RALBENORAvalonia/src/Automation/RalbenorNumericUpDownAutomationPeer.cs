using System;
using System.Globalization;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Presents a number box to UI Automation as an <see cref="IRangeValueProvider"/> (minimum,
/// maximum, step) plus an <see cref="IValueProvider"/> for the empty state: clearing the
/// box is <c>SetValue("")</c>, and what it shows is <see cref="RalbenorNumericUpDown.DisplayText"/>.
/// </summary>
internal sealed class RalbenorNumericUpDownAutomationPeer : ControlAutomationPeer, IRangeValueProvider, IValueProvider
{
    public RalbenorNumericUpDownAutomationPeer(RalbenorNumericUpDown owner) : base(owner)
    {
    }

    private RalbenorNumericUpDown Box => (RalbenorNumericUpDown)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Spinner;
    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;

    public bool IsReadOnly => Box.IsReadOnly;
    public double Minimum => Box.Minimum;
    public double Maximum => Box.Maximum;
    public double Value => Box.Value;
    public double SmallChange => Box.Step;
    public double LargeChange => Box.Step;

    public void SetValue(double value)
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();
        if (IsReadOnly)
            throw new InvalidOperationException("The number box is read-only.");
        // Clamped into range first: with Minimum 0 and Maximum 10, a write of -3 sets 0.
        Box.SetValueFromUser(Math.Clamp(value, Minimum, Maximum));
    }

    // The value provider is the empty state's gateway: "" clears the box (SetValue(double)
    // cannot say it); the display text is what a caller reads back.
    string IValueProvider.Value => Box.DisplayText;

    public void SetValue(string? value)
    {
        // A non-blank string is parsed with the invariant culture, so "2.5" is read the same on
        // every machine; "2,5" is rejected.
        if (!string.IsNullOrWhiteSpace(value))
        {
            // Anything but blank must be a number.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                throw new InvalidOperationException($"The number box takes a number; '{value}' is not one.");
            // The numeric overload does its own enabled, read-only and clamping checks, so they
            // are not repeated here.
            SetValue(parsed);
            return;
        }

        // Only the clearing path checks enabled and read-only itself, because it doesn't go
        // through SetValue(double).
        if (!IsEnabled())
            throw new ElementNotEnabledException();
        if (IsReadOnly)
            throw new InvalidOperationException("The number box is read-only.");
        // Blank, whitespace or null clears the box rather than setting zero.
        Box.ClearFromUser();
    }
}
