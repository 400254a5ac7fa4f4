/*
 * Holds MIDI automation routes as a read-only observable collection, a mutable collection of
 * selected routes and a command that deletes the selected ones, and handles incoming MIDI events,
 * with a learn flag and an oscillation manager passed on each call. Routes can be added from named
 * controls or ready routes, removed per control or cleared. CreateRoutes rebuilds routes from
 * saved AutomationRouteState against live faders and controls, returning them in the form the
 * IAutomationRoute overload of AddRoutes accepts, and CreateCurrentRoutesState goes back to state.
 */
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.ViewModels.Show;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace RALBENOR.Utils.Automation;

public interface IAutomationManager
{
    void SetAutomationElements(IEnumerable<IMidiNamedControl> automationElements);

    void OnMidiEvent(bool learn, MidiEventRalbenor midiEventRalbenor, IOscillationManagerViewModel oscillationManager);

    ReadOnlyObservableCollection<IAutomationRouteFullDescription> Routes { get; }

    ObservableCollection<IAutomationRouteFullDescription> SelectedRoutes { get; }

    ICommand DeleteSelectedRoutesCommand { get; }
    
    void ClearRoutes();

    void AddRoutes(IEnumerable<IMidiNamedControl> midiControls);

    void RemoveRoutes(IEnumerable<IMidiNamedControl> midiControls);

    void AddRoutes(IEnumerable<IAutomationRoute> routes);

    IEnumerable<IAutomationRoute> CreateRoutes(IEnumerable<AutomationRouteState> routes, IEnumerable<IFaderViewModel> faders, IReadOnlyDictionary<string, IMidiControl> midiControls, IEnumerable<IMidiNamedControl> midiNamedControls);

    void SelectRouteDescriptions(IEnumerable<IMidiNamedControl> midiControls);

    IEnumerable<AutomationRouteState> CreateCurrentRoutesState();

    IEnumerable<IAutomationRouteFullDescription> GetRoutesToSelect(IEnumerable<IMidiNamedControl> midiControls);
}
