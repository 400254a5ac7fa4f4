/*
 * Drives a fader view model from MIDI automation: when run with a MidiEvent, it passes the event's
 * data to the fader and then runs the base action. Its equality, which the router's Add and Remove
 * rely on, is built from the object's string form and the fader's Id.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Utils.Automation.Events;
using RALBENOR.ViewModels.Show;
using System.Collections.Generic;


namespace RALBENOR.Utils.Automation;

public sealed class MidiToFaderAction : MidiToMidiControlAction
{
    private readonly IFaderViewModel faderViewModel;

    public MidiToFaderAction(IFaderViewModel faderViewModel) : base(faderViewModel.MappingName, faderViewModel)
    {
        Guard.IsNotNull(faderViewModel, nameof(faderViewModel));

        this.faderViewModel = faderViewModel;
    }

    public IFaderViewModel FaderViewModel => faderViewModel;

    public override void DoAction(IAutomationEvent automationEvent)
    {
        // Events that are not MIDI events skip the fader but still reach the base action.
        if (automationEvent is MidiEvent midiEvent)
        {
            FaderViewModel.SetAutomation(midiEvent.MidiEventRalbenor);
        }

        base.DoAction(automationEvent);
    }

    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return ToString();
        yield return FaderViewModel.Id;
    }

    public override bool Equals(object? obj)
    {
        return base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
}
