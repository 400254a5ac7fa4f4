/*
 * Routes automation events to the actions they trigger by keeping one list of actions per event,
 * and builds route objects that pair an event with an action. Add and the two Remove methods edit
 * that map, Find and GetCurrentRoutes read it, and Clear empties it. The CreateRoute overloads use
 * a converter to find a fader or MIDI control for a route description, then ask the automation
 * fabric for the matching action. The route they return is not stored in the map. Events are
 * matched through their Equals and GetHashCode, and actions through their Equals.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Utils.Automation.Events;
using RALBENOR.ViewModels.Show;
using System.Collections.Generic;
using System.Linq;


namespace RALBENOR.Utils.Automation;

public sealed class MidiRouter : IAutomationRouter
{
    #region Private members

    private readonly IAutomationFabric automationFabric;
    /// <summary>
    /// Each event maps to its actions in insertion order. Add keeps each list free of equal
    /// actions, while Remove(event, action) can leave an empty list behind.
    /// </summary>
    private readonly IDictionary<IAutomationEvent, List<IAutomationAction>> eventActionMap = new Dictionary<IAutomationEvent, List<IAutomationAction>>();

    public MidiRouter(IAutomationFabric automationFabric)
    {
        Guard.IsNotNull(automationFabric, nameof(automationFabric));

        this.automationFabric = automationFabric;
    }

    private IAutomationFabric AutomationFabric => automationFabric;

    #endregion

    #region Implementation of IAutomationRouter

    public void Add(IAutomationEvent automationEvent, IAutomationAction automationAction)
    {
        Guard.IsNotNull(automationEvent, nameof(automationEvent));
        Guard.IsNotNull(automationAction, nameof(automationAction));

        if (!eventActionMap.TryGetValue(automationEvent, out var actionList))
        {
            actionList = new List<IAutomationAction>();
            eventActionMap.Add(automationEvent, actionList);
        }

        // An action equal to one already in the list is skipped, so adding the same pair twice
        // leaves a single entry.
        if (actionList.Contains(automationAction))
            return;

        actionList.Add(automationAction);
    }

    public void Remove(IAutomationEvent automationEvent, IAutomationAction automationAction)
    {
        Guard.IsNotNull(automationEvent, nameof(automationEvent));
        Guard.IsNotNull(automationAction, nameof(automationAction));

        if (!eventActionMap.TryGetValue(automationEvent, out var actionList))
            return;

        // Only the first equal action is removed, and the event's row stays in the map even if its
        // list becomes empty.
        actionList.Remove(automationAction);
    }

    public void Remove(IAutomationAction automationAction)
    {
        Guard.IsNotNull(automationAction, nameof(automationAction));

        foreach (var e in eventActionMap)
        {
            var action = e.Value;

            // remove all matching action(s)
            var duplicates = action.Where(a => a.Equals(automationAction)).ToArray();
            // Matches are copied to an array first because removing from the list while the Where
            // query is still enumerating it would throw.
            for (var i = 0; i < duplicates.Length; i++)
            {
                var duplicate = duplicates[i];
                action.Remove(duplicate);
            }
        }

        // remove empty event-action map rows
        var empties = eventActionMap.Where(a => !a.Value.Any()).ToArray();
        // This pass also drops rows that Remove(event, action) emptied earlier. The rows are
        // copied to an array first so the dictionary is not changed while it is being enumerated.
        for (var i = 0; i < empties.Length; i++)
        {
            var empty = empties[i];
            eventActionMap.Remove(empty.Key);
        }
    }

    public IEnumerable<IAutomationAction> Find(IAutomationEvent automationEvent)
    {
        Guard.IsNotNull(automationEvent, nameof(automationEvent));

        var list = new List<IAutomationAction>();
        if (eventActionMap.ContainsKey(automationEvent))
        {
            // The stored list itself is returned, so the caller sees later changes to it. An
            // unknown event gets a new empty list.
            list = eventActionMap[automationEvent];
        }

        return list;
    }

    public void Clear()
    {
        eventActionMap.Clear();
    }

    /// <summary>
    /// Returns null when no faders are given or the converter finds none for the route. Otherwise
    /// the event comes from the route description and the action comes from the fabric for the
    /// found fader.
    /// </summary>
    public IAutomationRoute? CreateRoute(IAutomationRouteConverter converter, IAutomationRouteDescription route, IEnumerable<IFaderViewModel>? faders)
    {
        Guard.IsNotNull(converter, nameof(converter));
        Guard.IsNotNull(route, nameof(route));

        if (faders == null)
            return null;

        var fader = converter.FindFader(route, faders);

        if (fader != null)
        {
            var automationEvent = converter.GetAutomationEvent(route);
            var automationAction = AutomationFabric.GetAutomationAction(fader);

            var automationRoute = new AutomationRoute(automationEvent, automationAction);

            return automationRoute;
        }

        return null;
    }

    public IAutomationRoute? CreateRoute(IAutomationRouteConverter converter, IAutomationRouteDescription route, IReadOnlyDictionary<string, IMidiControl>? midiControls)
    {
        Guard.IsNotNull(converter, nameof(converter));
        Guard.IsNotNull(route, nameof(route));
        // Unlike the fader overload, a null collection here throws instead of returning null.
        Guard.IsNotNull(midiControls, nameof(midiControls));

        var nullableFoundMidiControl = converter.FindMidiControl(route, midiControls);

        if (nullableFoundMidiControl != null)
        {
            var automationEvent = converter.GetAutomationEvent(route);
            // FindMidiControl yields a nullable key-value pair, whose key and control are handed
            // to the fabric.
            var midiControl = nullableFoundMidiControl.Value;
            var automationAction = AutomationFabric.GetAutomationAction(midiControl.Key, midiControl.Value);

            var automationRoute = new AutomationRoute(automationEvent, automationAction);

            return automationRoute;
        }

        return null;
    }

    public IAutomationRoute? CreateRoute(IAutomationRouteConverter converter, IAutomationRouteDescription route, IEnumerable<IMidiNamedControl>? midiControls)
    {
        Guard.IsNotNull(converter, nameof(converter));
        Guard.IsNotNull(route, nameof(route));
        Guard.IsNotNull(midiControls, nameof(midiControls));

        var foundMidiControl = converter.FindMidiNamedControl(route, midiControls);

        if (foundMidiControl != null)
        {
            var automationEvent = converter.GetAutomationEvent(route);
            var midiControl = foundMidiControl;
            var automationAction = AutomationFabric.GetAutomationAction(midiControl.Name, midiControl.MidiControl);

            var automationRoute = new AutomationRoute(automationEvent, automationAction);

            return automationRoute;
        }

        return null;
    }

    /// <summary>
    /// Flattens the map into one route per event-action pair. An event with two actions gives two
    /// routes, and a row with an empty list gives none.
    /// </summary>
    public IEnumerable<IAutomationRoute> GetCurrentRoutes()
    {
        var list = new List<IAutomationRoute>();
        foreach (var item in eventActionMap)
        {
            var key = item.Key;
            var value = item.Value;
            var automationEvent = key;
            foreach (var automationAction in value)
            {
                var automationRoute = new AutomationRoute(automationEvent, automationAction);
                list.Add(automationRoute);
            }
        }

        return list;
    }

    #endregion
}
