/*
 * Creates automation actions for faders and MIDI controls, automation events from MIDI input,
 * selection changes or clearing a mapping, and the automation manager, router and route converter.
 * GetMidiNamedControls builds IMidiNamedControl sequences from faders, MIDI controls, both, or
 * fixture groups, which is the element type that IAutomationManager takes in
 * SetAutomationElements, AddRoutes and RemoveRoutes.
 */
using RALBENOR.Avalonia;
using RALBENOR.Data;
using RALBENOR.Utils.Automation.Events;
using RALBENOR.ViewModels.Show;
using System.Collections.Generic;

namespace RALBENOR.Utils.Automation;

public interface IAutomationFabric
{
    IAutomationAction GetAutomationAction(IFaderViewModel fader);

    /// <summary>
    /// These overloads differ only in control type, so the compiler picks one by the static type of
    /// the argument, not by the object's runtime type.
    /// </summary>
    IAutomationAction GetAutomationAction(string name, RalbenorButton midiControl);

    IAutomationAction GetAutomationAction(string name, RalbenorKnob ralbenorKnob);

    IAutomationAction GetAutomationAction(string name, IMidiControl midiControl);

    IAutomationEvent GetAutomationEvent(MidiEventRalbenor midiEventRalbenor);

    IAutomationEvent GetChangeSelectionEvent();

    IAutomationEvent GetSelectEvent(bool isSelected);

    IAutomationEvent GetMidiClearMappingEvent();

    IAutomationManager GetAutomationManager();

    IAutomationRouter GetAutomationRouter();

    IAutomationRouteConverter GetAutomationRouteConverter();

    IEnumerable<IMidiNamedControl> GetMidiNamedControls(IEnumerable<IFaderViewModel> faders);

    IEnumerable<IMidiNamedControl> GetMidiNamedControls(IEnumerable<KeyValuePair<string, IMidiControl>> midiControls);

    IEnumerable<IMidiNamedControl> GetMidiNamedControls(IEnumerable<IFaderViewModel> faders, IEnumerable<KeyValuePair<string, IMidiControl>> midiControls);

    IEnumerable<IMidiNamedControl> GetMidiNamedControls(IEnumerable<IFixturesLogicalGroupViewModel> groups);

    bool NoteOffEvent(IAutomationEvent automationEvent);
}
