using System;
using System.Globalization;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Presents the range slider to UI Automation as an <see cref="IValueProvider"/> whose value is
/// <c>"{lower}..{upper}"</c> — just <c>"{value}"</c> while both bounds are equal: the one shape
/// that can say "50" and "60..200" alike.
/// </summary>
internal sealed class RalbenorRangeSliderAutomationPeer : ControlAutomationPeer, IValueProvider
{
    private const string Separator = "..";

    public RalbenorRangeSliderAutomationPeer(RalbenorRangeSlider owner) : base(owner)
    {
    }

    private RalbenorRangeSlider Slider => (RalbenorRangeSlider)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;
    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;

    // While MIDI learn is active, an automation write is refused like a drag.
    public bool IsReadOnly => Slider.IsMidiLearnActive;

    /// <summary>
    /// Bounds are compared exactly; 60 and 200 read "60..200", and 50 and 50 read "50".
    /// </summary>
    public string Value => Slider.LowerValue != Slider.UpperValue
        ? Format(Slider.LowerValue) + Separator + Format(Slider.UpperValue)
        : Format(Slider.LowerValue);

    public void SetValue(string? value)
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();
        if (IsReadOnly)
            throw new InvalidOperationException("The slider is in MIDI learn; moving it is blocked, as for a drag.");

        // Either form — "50" or "20..80"; the bounds are ordered before they are set.
        var parts = (value ?? "").Split(Separator, StringSplitOptions.None);
        // A string with two separators splits into three parts and is refused, as is an empty or
        // non-numeric bound.
        if (parts.Length is < 1 or > 2 ||
            !TryParse(parts[0], out var lower) ||
            !TryParse(parts[^1], out var upper))
            throw new ArgumentException($"'{value}' is not a value ('50') or a range ('20{Separator}80').", nameof(value));
        // Bounds are swapped if given high first: "80..20" sets 20 to 80.
        Slider.SetRangeFromUser(Math.Min(lower, upper), Math.Max(lower, upper));
    }

    private static bool TryParse(string text, out double number) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);

    /// <summary>
    /// At most two decimals, invariant culture: 12.345 reads "12.35" and 60 reads "60".
    /// </summary>
    private static string Format(double number) => number.ToString("0.##", CultureInfo.InvariantCulture);
}
