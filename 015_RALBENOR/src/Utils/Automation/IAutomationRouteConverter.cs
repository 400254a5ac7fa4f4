/*
 * Converts between route forms: a live event and action into a full description, saved
 * AutomationRouteState into a description, a route into state, and description sequences to and
 * from a string. The Find methods resolve a description against live faders, MIDI controls or
 * named controls. FindMidiControl returns a nullable key-value pair, so callers must handle a null
 * result.
 */
using RALBENOR.Avalonia;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils.Automation.Events;
using RALBENOR.ViewModels.Show;
using System.Collections.Generic;

namespace RALBENOR.Utils.Automation;

public interface IAutomationRouteConverter
{
    IAutomationRouteFullDescription GetFullDescription(IAutomationEvent automationEvent, IAutomationAction automationAction);

    IAutomationRouteDescription GetDescription(AutomationRouteState routeState);

    AutomationRouteState GetState(IAutomationRoute route);

    IFaderViewModel FindFader(IAutomationRouteDescription automationRouteDescription, IEnumerable<IFaderViewModel> faders);

    KeyValuePair<string, IMidiControl>? FindMidiControl(IAutomationRouteDescription automationRouteDescription, IReadOnlyDictionary<string, IMidiControl> midiControls);

    IMidiNamedControl FindMidiNamedControl(IAutomationRouteDescription automationRouteDescription, IEnumerable<IMidiNamedControl> namedControls);

    IAutomationEvent GetAutomationEvent(IAutomationRouteDescription route);

    MidiEventRalbenor GetMidiEventRalbenor(IMidiControl midiControl);

    string Serialize(IEnumerable<IAutomationRouteDescription> routes);

    IEnumerable<IAutomationRouteDescription> Deserialize(string routes);
}
