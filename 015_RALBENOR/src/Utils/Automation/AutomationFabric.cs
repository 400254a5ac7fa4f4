/*
 * Central factory for the automation layer: it hands out shared select, unselect and
 * selection-change events, wraps MIDI messages as automation events, and picks the action class
 * that fits each control. Events, the manager and the router are created once, on first request,
 * and then reused. The route converter is new on every call. Named-control sequences are built
 * lazily from faders, dictionary pairs or fixture groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia;
using RALBENOR.Data;
using RALBENOR.Utils.Automation.Events;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Automation;

public sealed class AutomationFabric : IAutomationFabric
{
    /// <summary>
    /// The private constructor leaves Instance as the only way to reach the factory.
    /// </summary>
    private AutomationFabric() { }

    private static readonly Lazy<IAutomationFabric> LazyInstance
        = new(static () => new AutomationFabric());

    public static IAutomationFabric Instance
        => LazyInstance.Value;

    /// <summary>
    /// Both results are shared objects, so callers get the same instance on every call.
    /// </summary>
    public IAutomationEvent GetSelectEvent(bool isSelected)
        => isSelected ? SelectEventLazy.Value : UnSelectEventLazy.Value;

    public IAutomationEvent GetChangeSelectionEvent()
        => ChangeSelectionEventLazy.Value;

    public IAutomationEvent GetAutomationEvent(MidiEventRalbenor midiEventRalbenor)
    {
        // The `not` pattern binds tighter than `or`, so every type except NoteOn ends up as
        // ControlChange; NoteOn keeps its type.
        if (midiEventRalbenor.Type is not MidiEventType.NoteOn or MidiEventType.ControlChange)
        {
            midiEventRalbenor.Type = MidiEventType.ControlChange;
        }

        // This changes the caller's object, so the caller's Value is also 127 after the call.
        midiEventRalbenor.Value = 127;
        return new MidiEvent(midiEventRalbenor);
    }

    public IAutomationEvent GetMidiClearMappingEvent()
        => this.GetAutomationEvent(new MidiEventRalbenor
        {
            Type = MidiEventType.NoteOn,
            Value = 0,
            Channel = 1,
            Id = 127
        });

    /// <summary>
    /// Fader actions need no name, unlike the other overloads.
    /// </summary>
    public IAutomationAction GetAutomationAction(IFaderViewModel fader)
    {
        Guard.IsNotNull(fader);

        return new MidiToFaderAction(fader);
    }

    public IAutomationAction GetAutomationAction(string name, RalbenorButton midiControl)
    {
        Guard.IsNotNull(midiControl);

        return new MidiToMidiButtonAction(name, midiControl);
    }

    public IAutomationAction GetAutomationAction(string name, RalbenorKnob ralbenorKnob)
    {
        Guard.IsNotNull(ralbenorKnob);

        return new MidiToMidiKnobAction(name, ralbenorKnob);
    }

    public IAutomationAction GetAutomationAction(string name, IMidiControl midiControl)
    {
        Guard.IsNotNull(midiControl);

        IAutomationAction automationAction;

        // Faders are tested first, so a control that is a fader gets a fader action and the name
        // is not used.
        if (midiControl is IFaderViewModel faderViewModel)
        {
            automationAction = this.GetAutomationAction(faderViewModel);
        }
        else if (midiControl is RalbenorKnob ralbenorKnob)
        {
            automationAction = this.GetAutomationAction(name, ralbenorKnob);
        }
        else if (midiControl is RalbenorButton ralbenorButton)
        {
            automationAction = this.GetAutomationAction(name, ralbenorButton);
        }
        else if (midiControl is not null)
        {
            automationAction = new MidiToMidiControlAction(name, midiControl);
        }
        else
        {
            throw new NotSupportedException();
        }

        return automationAction;
    }

    public IAutomationManager GetAutomationManager()
        => AutomationManagerLazy.Value;

    public IAutomationRouter GetAutomationRouter()
        => AutomationRouterLazy.Value;

    public IAutomationRouteConverter GetAutomationRouteConverter()
        => new MidiRouteConverter();

    /// <summary>
    /// The sequence is lazy, so a null or changing fader collection only has an effect when the
    /// result is enumerated.
    /// </summary>
    public IEnumerable<IMidiNamedControl> GetMidiNamedControls(IEnumerable<IFaderViewModel> faders)
    {
        foreach (IFaderViewModel faderViewModel in faders)
        {
            yield return new MidiNamedControl(faderViewModel);
        }
    }

    public IEnumerable<IMidiNamedControl> GetMidiNamedControls(IEnumerable<KeyValuePair<string, IMidiControl>> midiControls)
    {
        // Because this is an iterator, the guard runs on the first enumeration, not when the
        // method is called.
        Guard.IsNotNull(midiControls);

        foreach (KeyValuePair<string, IMidiControl> namedIMidiControl in midiControls)
        {
            yield return new MidiNamedControl(namedIMidiControl.Key, namedIMidiControl.Value);
        }
    }

    public IEnumerable<IMidiNamedControl> GetMidiNamedControls(IEnumerable<IFaderViewModel> faders, IEnumerable<KeyValuePair<string, IMidiControl>> midiControls)
    {
        IEnumerable<IMidiNamedControl> midiNamedControlFaders = this.GetMidiNamedControls(faders);
        IEnumerable<IMidiNamedControl> midiNamedControls = this.GetMidiNamedControls(midiControls);

        // The result is lazy too: faders come first, then the named controls, each wrapped again
        // on every enumeration.
        return midiNamedControlFaders.Concat(midiNamedControls);
    }

    public IEnumerable<IMidiNamedControl> GetMidiNamedControls(IEnumerable<IFixturesLogicalGroupViewModel> groups)
    {
        Guard.IsNotNull(groups);

        foreach (IFixturesLogicalGroupViewModel group in groups)
        {
            yield return new MidiNamedControl(group.Name, group.MidiControl);
        }
    }

    public bool NoteOffEvent(IAutomationEvent automationEvent)
    {
        Guard.IsNotNull(automationEvent);

        // Any event that is not a MIDI event counts as not being a note-off.
        return automationEvent is MidiEvent midiEvent && MidiNoteOff(midiEvent.MidiEventRalbenor);
    }

    private static bool MidiNoteOff(MidiEventRalbenor event_)
        => event_.Type == MidiEventType.NoteOff;

    private static readonly Lazy<IAutomationEvent> SelectEventLazy
        = new(static () => new SelectEvent());

    private static readonly Lazy<IAutomationEvent> UnSelectEventLazy
        = new(static () => new UnSelectEvent());

    private static readonly Lazy<IAutomationEvent> ChangeSelectionEventLazy
        = new(static () => new ChangeSelectionEvent());

    /// <summary>
    /// The manager gets its own Fabric rather than this factory.
    /// </summary>
    private static readonly Lazy<IAutomationManager> AutomationManagerLazy
        = new(static () => new AutomationManager(new Fabric()));

    /// <summary>
    /// The router is given the singleton, so creating it calls Instance the first time the router
    /// is requested.
    /// </summary>
    private static readonly Lazy<IAutomationRouter> AutomationRouterLazy
        = new(static () => new MidiRouter(Instance));
}
