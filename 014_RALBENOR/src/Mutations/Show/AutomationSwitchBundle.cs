/*
 * Turns one of four global automation switches on or off as a single show mutation. SelectMember
 * maps the switch to its setter mutation. Inverse reads the matching flag from the working show
 * captured before the change, giving a bundle that restores that flag. An unknown switch value
 * throws ArgumentOutOfRangeException whenever either mapping runs.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Enable or disable one of the four global automation subsystems.
/// </summary>
public sealed record AutomationSwitchBundle(AutomationSwitch Which, bool Enabled) : IMutationBundle
{
    public string Description => $"Turn {Which} automation {(Enabled ? "on" : "off")}";

    /// <summary>
    /// A new member mutation is built on each read.
    /// </summary>
    public IEnumerable<IShowMutation> ShowMutations => [SelectMember()];

    public IEnumerable<IDevicePatchMutation> PatchMutations => [];
    public IEnumerable<IFixtureMutation> FixtureMutations => [];

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
    }

    /// <summary>
    /// If the flag already equalled Enabled, the inverse sets that same value again.
    /// </summary>
    public IMutationBundle Inverse(BundleStateContext stateBefore)
        => new AutomationSwitchBundle(Which, PreviousEnabled(stateBefore.ShowTreesBefore.Working));

    private IShowMutation SelectMember() => Which switch
    {
        AutomationSwitch.Oscillator => new SetOscillatorEnabled(Enabled),
        AutomationSwitch.Audio      => new SetAudioEnabled(Enabled),
        AutomationSwitch.Midi       => new SetMidiEnabled(Enabled),
        AutomationSwitch.Vst        => new SetVstEnabled(Enabled),
        _ => throw new ArgumentOutOfRangeException(nameof(Which))
    };

    /// <summary>
    /// Each case must read the flag that the same case in SelectMember writes; otherwise undo would
    /// restore a different subsystem.
    /// </summary>
    private bool PreviousEnabled(ShowState show) => Which switch
    {
        AutomationSwitch.Oscillator => show.IsOscillatorEnabled,
        AutomationSwitch.Audio      => show.IsAudioEnabled,
        AutomationSwitch.Midi       => show.IsMidiEnabled,
        AutomationSwitch.Vst        => show.IsVstEnabled,
        _ => throw new ArgumentOutOfRangeException(nameof(Which))
    };
}
