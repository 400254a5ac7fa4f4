/*
 * Declares how automation events are paired with actions and how routes are built from their
 * descriptions. Pairs are added and removed per event and action, or by action alone, and Find
 * returns the actions paired with one event. Routes can be created against three kinds of targets.
 */
using RALBENOR.Data;
using RALBENOR.ViewModels.Show;
using System.Collections.Generic;

namespace RALBENOR.Utils.Automation;

/// <summary>Routes automation events to their actions and builds routes from their descriptions.</summary>
public interface IAutomationRouter
{
    void Add(IAutomationEvent automationEvent, IAutomationAction automationAction);

    void Remove(IAutomationEvent automationEvent, IAutomationAction automationAction);

    void Remove(IAutomationAction automationAction);

    IEnumerable<IAutomationAction> Find(IAutomationEvent automationEvent);

    void Clear();

    /// <summary>
    /// In all three overloads the target collection may be null, and so may the returned route.
    /// </summary>
    IAutomationRoute? CreateRoute(IAutomationRouteConverter converter, IAutomationRouteDescription route, IEnumerable<IFaderViewModel>? faders);

    IAutomationRoute? CreateRoute(IAutomationRouteConverter converter, IAutomationRouteDescription route, IReadOnlyDictionary<string, IMidiControl>? midiControls);

    IAutomationRoute? CreateRoute(IAutomationRouteConverter converter, IAutomationRouteDescription route, IEnumerable<IMidiNamedControl>? midiControls);

    IEnumerable<IAutomationRoute> GetCurrentRoutes();
}
