/*
 * Exposes the colour wheel as a writable text value. Reading formats the wheel's picked pair as
 * one or two hex colours. Writing parses a single six-digit hex colour and hands it, fully opaque,
 * to the wheel's PickFromUser.
 */
using System;
using System.Drawing;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using RALBENOR.Avalonia.Views.Controls;
using RalbenorColorWheel = RALBENOR.Avalonia.Views.Controls.ColorTools.ColorWheel;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// The colour wheel, exposed as a value provider whose value is <c>#RRGGBB</c> — or
/// <c>#RRGGBB..#RRGGBB</c> while two targets hold different colours — so a macro sets the picked
/// colour by name.
/// </summary>
internal sealed class RalbenorColorWheelAutomationPeer : ControlAutomationPeer, IValueProvider
{
    private const string Separator = "..";

    public RalbenorColorWheelAutomationPeer(RalbenorColorWheel owner) : base(owner)
    {
    }

    private RalbenorColorWheel Wheel => (RalbenorColorWheel)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;
    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;

    public bool IsReadOnly => false;

    public string Value
    {
        get
        {
            var (first, second) = Wheel.PickedColors;
            // Equality compares ToArgb, so alpha counts too, while Hex writes only red, green and
            // blue.
            return first.ToArgb() == second.ToArgb() ? Hex(first) : Hex(first) + Separator + Hex(second);
        }
    }

    public void SetValue(string? value)
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();

        // "  #ff8000 " becomes "ff8000"; a null value becomes empty and fails the length check.
        var text = (value ?? "").Trim().TrimStart('#');
        // Exactly six digits are required, so "#F80" is rejected, and so is the two-colour form
        // that Value can return.
        if (text.Length != 6 || !int.TryParse(text, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var bits))
            throw new ArgumentException($"'{value}' is not a colour like '#FF8000'.", nameof(value));

        // For 0xFF8000 the shifts give red 255, green 128 and blue 0.
        Wheel.PickFromUser(Color.FromArgb(255, (bits >> 16) & 0xFF, (bits >> 8) & 0xFF, bits & 0xFF));
    }

    private static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}
