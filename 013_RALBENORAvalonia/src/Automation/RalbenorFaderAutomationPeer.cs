/*
 * Exposes a channel fader as a slider that can also be clicked. Range and value come from the
 * fader view model read through FaderProperty. Writes are clamped and sent to the control's
 * SetValueFromUser, and Invoke is a click without modifiers.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Input;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Presents a channel fader to UI Automation as an <see cref="IRangeValueProvider"/> driven
/// by the fader's own pipeline: <c>SetValue</c> is <see cref="RalbenorFaderPerformanceOptimized.SetValueFromUser(double)"/>;
/// the read side is the fader's user value.
/// </summary>
internal sealed class RalbenorFaderAutomationPeer : ControlAutomationPeer, IRangeValueProvider, IInvokeProvider
{
    public RalbenorFaderAutomationPeer(RalbenorFaderPerformanceOptimized owner) : base(owner)
    {
    }

    private RalbenorFaderPerformanceOptimized Control => (RalbenorFaderPerformanceOptimized)Owner;

    private IFaderViewModel? Fader => Control.GetValue(RalbenorFaderPerformanceOptimized.FaderProperty);

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;

    protected override string? GetNameCore()
    {
        var explicitName = base.GetNameCore();
        if (!string.IsNullOrEmpty(explicitName)) return explicitName;
        // A name set in the fader's settings wins; when it is null or empty the mapping name is
        // used, and with no fader there is no name.
        return Fader is not { } fader
            ? null
            : string.IsNullOrEmpty(fader.Settings?.Name) ? fader.MappingName : fader.Settings.Name;
    }

    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;

    /// <summary>
    /// Read-only when no fader is attached or when CanBeMovedByHand refuses it.
    /// </summary>
    public bool IsReadOnly => Fader is not { } fader || !RalbenorFaderPerformanceOptimized.CanBeMovedByHand(fader);
    /// <summary>
    /// With no fader, Minimum, Maximum and Value all read 0.
    /// </summary>
    public double Minimum => Fader?.Minimum ?? 0;
    public double Maximum => Fader?.Maximum ?? 0;
    public double Value => Fader?.UserValue ?? 0;

    public double SmallChange => 1;
    public double LargeChange => 1;

    public void SetValue(double value)
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();
        // Out-of-range writes are pinned to the edges: 300 on a 0 to 255 fader sends 255.
        Control.SetValueFromUser(Math.Clamp(value, Minimum, Maximum));
    }

    public void Invoke()
    {
        if (!IsEnabled())
            throw new ElementNotEnabledException();
        Control.ClickFromUser(KeyModifiers.None);
    }
}
