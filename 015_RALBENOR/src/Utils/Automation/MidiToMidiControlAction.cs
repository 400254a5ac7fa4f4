/*
 * Applies automation events to one IMidiControl. Selection events set, clear or toggle its
 * IsSelected. A MidiEvent copies the message's channel, id and type onto the control and passes
 * the value to OnMidiEvent. SetAutomationInfo copies the same three fields without a value, then
 * asks the control to refresh. Actions compare equal by name alone.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Utils.Automation.Events;

namespace RALBENOR.Utils.Automation;

/// <summary>
/// Maps a midi command to a specified automationControl.
/// </summary>
public class MidiToMidiControlAction : ValueObject, IAutomationAction
{
    private readonly string _name;
    private readonly IMidiControl _automationControl;

    public MidiToMidiControlAction(string name, IMidiControl automationControl)
    {
        // Guard.IsNotNull throws ArgumentNullException, so a null name or control stops
        // construction.
        Guard.IsNotNull(name);
        _name = name;
        Guard.IsNotNull(automationControl);
        _automationControl = automationControl;
    }

    public string Name { get => _name; }
    public IMidiControl AutomationControl { get => _automationControl; }

    public virtual void DoAction(IAutomationEvent automationEvent)
    {
        Guard.IsNotNull(automationEvent);

        switch (automationEvent)
        {
            case SelectEvent _:
                this.AutomationControl.IsSelected = true;
                break;
            case UnSelectEvent _:
                this.AutomationControl.IsSelected = false;
                break;
            case ChangeSelectionEvent _:
                this.AutomationControl.IsSelected = !this.AutomationControl.IsSelected;
                break;
            // Channel is set before OnMidiEvent, but id and type only after it, so OnMidiEvent
            // still sees the previous id and type.
            case MidiEvent midiEvent:
                var midiEventRalbenor = midiEvent.MidiEventRalbenor;
                this.AutomationControl.MidiEventChannel = midiEventRalbenor.Channel;
                this.AutomationControl.OnMidiEvent(midiEventRalbenor.Value);
                this.AutomationControl.MidiEventId = midiEventRalbenor.Id;
                this.AutomationControl.MidiEventType = midiEventRalbenor.Type;
                break;
            default:
                // Any event type not matched above throws, including new IAutomationEvent
                // implementations.
                throw new NotSupportedException($"Type of {automationEvent} is not supported.");
        }
    }

    public void SetAutomationInfo(IAutomationEvent automationEvent)
    {
        Guard.IsNotNull(automationEvent);

        // Events other than MidiEvent pass through here with no effect and no error.
        if (automationEvent is MidiEvent midiEvent)
        {
            var midiEventRalbenor = midiEvent.MidiEventRalbenor;
            this.AutomationControl.MidiEventType = midiEventRalbenor.Type;
            this.AutomationControl.MidiEventChannel = midiEventRalbenor.Channel;
            this.AutomationControl.MidiEventId = midiEventRalbenor.Id;
            this.AutomationControl.UpdateAutomationInfo();
        }
    }

    /// <summary>
    /// Two actions with the same name but different controls are equal.
    /// </summary>
    protected override IEnumerable<object> GetEqualityComponents()
    {
        yield return Name;
    }

    public bool Equals(IAutomationAction? other)
    {
        return base.Equals(other);
    }
}
