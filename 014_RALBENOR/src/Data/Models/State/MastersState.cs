namespace RALBENOR.Data.Models.State;

/// <summary>
/// The show's master level and speed (BPM) and the switches of the automation sources, as saved in
/// masters.xml. The default matches a new <see cref="ShowState"/>: full level, 120 BPM, every
/// source on.
/// </summary>
public sealed record MastersState(double Level, double Speed)
{
    public static MastersState Default { get; } = new(1.0, 120);

    public AutomationSwitches Automation { get; init; } = AutomationSwitches.AllOn;
}
