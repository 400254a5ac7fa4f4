/*
 * Range fader contract in which each fader holds a settable low and high percent and read-only
 * PercentMin and PercentMax limits. Values can be set as a pair or per zone. Fixed-step commands
 * are provided at 0, 25, 50, 75 and 100 percent.
 */
using System.Windows.Input;
using RALBENOR.Data.Fixtures;
using RALBENOR.Models;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// Numeric values follow declaration order, so Low is 0, Hi is 1 and Medium is 2, which is not
/// their spatial order.
/// </summary>
public enum RangeZone
{
    Low,
    Hi,
    Medium
}

public interface IFaderRangeAttributeViewModel : IFaderAttributeBase
{
    double PercentLow { get; set; }
    double PercentHi { get; set; }
    RALBENOR.Avalonia.Views.Controls.SliderRange PercentRange { get; set; }
    double PercentMax { get; }
    double PercentMin { get; }

    void SetPercentRange(double low, double hi);
    void SetPercentFromZone(double percent, RangeZone zone);
    string Name { get; }
    ChannelType ChannelType { get; }
    bool IsDimmer { get; }
    MidiZoneState MidiLow { get; }
    MidiZoneState MidiMedium { get; }
    MidiZoneState MidiHi { get; }

    ICommand SetPercent0Command { get; }
    ICommand SetPercent25Command { get; }
    ICommand SetPercent50Command { get; }
    ICommand SetPercent75Command { get; }
    ICommand SetPercent100Command { get; }
}
