/*
 * Keeps a live list of route descriptions that bind automation events built from MIDI messages to
 * automation actions, and mirrors which of them are selected into the separate SelectedRoutes
 * collection. MIDI input arrives through OnMidiEvent. In learn mode, each element given to
 * SetAutomationElements loses its old descriptions and router entries and gets a newly registered
 * route; otherwise the router is asked for the actions bound to the event and each one runs it.
 * Selection flows both ways: a description's IsSelected change is delayed, sent to its action as a
 * select event and copied into SelectedRoutes by UpdateSelectedRoutesCommand, while edits to
 * SelectedRoutes are throttled and pushed back onto the descriptions by ApplyRouteSelection. Every
 * description added to the list gets HandleSelectionChange attached, and the removal paths in
 * DeleteExistButForAnotherElementRouteDescription, DeleteRoutes and ClearRoutes detach it before
 * removing.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Input;

using CommunityToolkit.Diagnostics;

using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils.Automation.Events;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

using ReactiveUI;

namespace RALBENOR.Utils.Automation;

/// <summary>
/// The suppressed rule concerns types that own disposable fields; here the disposable field is
/// _selectionDescriptionsSubscription, which is disposed only when it is replaced by a new
/// subscription.
/// </summary>
[SuppressMessage("Design", "CA1001:Типы, владеющие полями, удаляемыми, следует сделать удаляемыми")]
public sealed class AutomationManager : RalbenorBaseViewModel, IAutomationManager
{
    /// <summary>
    /// A second IAutomationManager, used only by SelectRouteDescriptions to obtain the descriptions
    /// to select.
    /// </summary>
    private readonly IAutomationManager _automationManagerImplementation;

    /// <summary>
    /// Subscription to CollectionChanged of the current selected-routes collection; each
    /// resubscribe disposes the old one first.
    /// </summary>
    private IDisposable? _selectionDescriptionsSubscription;

    /// <summary>
    /// Mutable backing list of all descriptions; Routes exposes it through the read-only wrapper
    /// built in the constructor, which reflects every change made here.
    /// </summary>
    private readonly ObservableCollection<IAutomationRouteFullDescription> _routes;
    private readonly ReadOnlyObservableCollection<IAutomationRouteFullDescription> _readOnlyRoutes;
    private readonly IAutomationRouteConverter _automationRouteConverter;
    private readonly IAutomationFabric _automationFabric;
    private readonly IAutomationRouter _automationRouter;

    /// <summary>
    /// Null until SetAutomationElements is called; OnMidiEvent treats null as no elements.
    /// </summary>
    private IEnumerable<IAutomationAction>? _automationElements;

    private readonly ICommand _updateSelectedRoutesCommand;
    private readonly ICommand _deleteSelectedRoutes;

    /// <summary>
    /// Starts false and first becomes true in the finally block of the ApplyRouteSelection call
    /// made from the constructor.
    /// </summary>
    private bool _isEnabled;

    private ObservableCollection<IAutomationRouteFullDescription> _selectedRoutes;

    public AutomationManager(
        IAutomationFabric automationFabric,
        IAutomationRouter automationRouter,
        IAutomationManager automationManagerImplementation)
    {
        _automationManagerImplementation = automationManagerImplementation;

        _routes = [];
        _automationRouteConverter = automationFabric.CreateAutomationRouteConverter();

        _automationFabric = automationFabric;
        _automationRouter = automationRouter;

        _readOnlyRoutes = new ReadOnlyObservableCollection<IAutomationRouteFullDescription>(_routes);

        _selectedRoutes = [];

        _updateSelectedRoutesCommand = ReactiveCommand.Create(UpdateSelectedRoutesExecute);
        _deleteSelectedRoutes = ReactiveCommand.Create(DeleteRoutes);

        // Routes is still empty here, so this only sets IsEnabled to true and attaches the
        // throttled CollectionChanged subscription to the initial empty collection.
        SubscribeRouteSelection(_selectedRoutes);
    }

    #region AutomationManagerImplementation

    private IAutomationManager AutomationManagerImplementation => _automationManagerImplementation;

    #endregion

    #region IsEnabled

    /// <summary>
    /// Acts as a re-entrancy gate: HandleSelectionChange, UpdateSelectedRoutesExecute and
    /// SelectRouteDescriptions do nothing while it is false.
    /// </summary>
    private bool IsEnabled
    {
        get => _isEnabled;
        set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
    }

    #endregion

    #region Route selection

    private void SubscribeRouteSelection(ObservableCollection<IAutomationRouteFullDescription> p)
    {
        ApplyRouteSelection(p, true);
    }

    /// <summary>
    /// Reads the SelectedRoutes property rather than the sender and passes false, so the existing
    /// subscription is kept.
    /// </summary>
    private void HandleSelectedRoutesChanged(EventPattern<NotifyCollectionChangedEventArgs> e)
    {
        ApplyRouteSelection(SelectedRoutes, false);
    }

    /// <summary>
    /// Works in two passes: first every route is deselected and its action gets an unselect event,
    /// then only routes contained in p are selected again. Example: Routes A, B, C with p holding B
    /// gives A, B and C false with unselect events, then B true with a select event. IsEnabled is
    /// false throughout, so HandleSelectionChange returns early for the IsSelected changes made
    /// synchronously here.
    /// </summary>
    private void ApplyRouteSelection(ObservableCollection<IAutomationRouteFullDescription> p, bool resubscribe)
    {
        try
        {
            IsEnabled = false;

            // Copies p to an array so the membership checks below use a fixed snapshot.
            IAutomationRouteFullDescription[] toSelect = p.ToArray();

            foreach (IAutomationRouteFullDescription route in Routes)
            {
                route.IsSelected = false;
                UpdateSelectedRoutes(false, route.AutomationAction);
            }

            foreach (IAutomationRouteFullDescription route in Routes)
            {
                bool currentIsSelected = toSelect.Contains(route);

                if (!currentIsSelected)
                {
                    continue;
                }

                route.IsSelected = currentIsSelected;
                UpdateSelectedRoutes(currentIsSelected, route.AutomationAction);
            }

            // Only the constructor path asks for a resubscribe; the throttled handler keeps its
            // subscription.
            if (resubscribe)
            {
                _selectionDescriptionsSubscription?.Dispose();
                SubscribeRouteSelectionChange(p);
            }
        }
        finally
        {
            // Restored in finally so an exception while applying the selection does not leave the
            // gate closed.
            IsEnabled = true;
        }
    }

    private void SubscribeRouteSelectionChange(ObservableCollection<IAutomationRouteFullDescription> p)
    {
        // Throttle waits until changes stop for the UI delay, so a burst of edits to the
        // collection leads to a single ApplyRouteSelection; ObserveOn brings that call back to the
        // main thread, where the descriptions are changed.
        _selectionDescriptionsSubscription = Observable.FromEventPattern<NotifyCollectionChangedEventArgs>(p, nameof(p.CollectionChanged))
                                            .Throttle(Fabric.UiDelayForProcessingAfterAllEventsFinish)
                                            .ObserveOn(RxApp.MainThreadScheduler)
                                            .Subscribe(HandleSelectedRoutesChanged);
    }

    #endregion

    #region IAutomationManager Members

    public ReadOnlyObservableCollection<IAutomationRouteFullDescription> Routes => _readOnlyRoutes;

    /// <summary>
    /// Assigning a new collection raises PropertyChanged but does not move the CollectionChanged
    /// subscription; UpdateSelectedRoutesExecute subscribes to whatever collection this returns at
    /// that time.
    /// </summary>
    public ObservableCollection<IAutomationRouteFullDescription> SelectedRoutes
    {
        get => _selectedRoutes;
        set => this.RaiseAndSetIfChanged(ref _selectedRoutes, value);
    }

    private IAutomationRouteConverter AutomationRouteConverter => _automationRouteConverter;
    private IAutomationFabric AutomationFabric => _automationFabric;
    private IAutomationRouter AutomationRouter => _automationRouter;

    /// <summary>
    /// ToImmutableArray runs the lazy GetAutomationActions iterator once, right here, and stores
    /// the resulting actions as a fixed array.
    /// </summary>
    public void SetAutomationElements(IEnumerable<IMidiNamedControl> automationElements)
    {
        Guard.IsNotNull(automationElements);
        _automationElements = GetAutomationActions(automationElements).ToImmutableArray();
    }

    #region OnMidiEvent

    /// <summary>
    /// Lazy: one action is created through the fabric per element, only when the sequence is
    /// enumerated.
    /// </summary>
    private IEnumerable<IAutomationAction> GetAutomationActions(IEnumerable<IMidiNamedControl> automationElements)
    {
        foreach (IMidiNamedControl element in automationElements)
        {
            IAutomationAction? action = CreateAutomationAction(element);

            yield return action;
        }
    }

    /// <summary>
    /// Обработка поступившего MIDI-сообщения.
    /// В случае, если параметр <paramref name="learn"/> равен <see langword="true"/>, полученное MIDI-сообщение назначается текущим элементам автоматизации.
    /// Иначе, выполняется действие для объекта автоматизации с учётом полученного MIDI-сообщения
    /// </summary>
    /// <param name="learn">Назначается ли MIDI-сообщение текущим элементам автоматизации.</param>
    /// <param name="midiEventRalbenor">MIDI-сообщение</param>
    /// <param name="oscillationManager">Объект, у которого при назначении удаляется выделенное; может отсутствовать.</param>
    public void OnMidiEvent(bool learn, MidiEventRalbenor midiEventRalbenor, IOscillationManagerViewModel? oscillationManager)
    {
        // Before SetAutomationElements has been called this is empty, so learn mode changes
        // nothing.
        IEnumerable<IAutomationAction>? elements = _automationElements ?? Enumerable.Empty<IAutomationAction>();

        IAutomationEvent automationEvent = CreateAutomationEvent(midiEventRalbenor);

        // For each element, the previous descriptions and router entries are removed, the
        // oscillation manager's selection is cleared, and a new route is registered with
        // addToRoutes left true. That adds it to the router, runs the action with the event and
        // adds or reuses its description; marking it selected then triggers the delayed select
        // path in HandleSelectionChange.
        if (learn)
        {
            foreach (IAutomationAction element in elements)
            {
                DeleteExistButForAnotherElementRouteDescription(element);

                AutomationRouter.Remove(element);

                if (oscillationManager != null)
                {
                    oscillationManager.DeleteSelected();
                }

                IAutomationRouteFullDescription? description = CreateAutomationRouteDescription(automationEvent, element);
                if (description is not null)
                {
                    description.IsSelected = true;
                }
            }
        }
        else
        {
            DoAutomationAction(automationEvent);
        }
    }

    /// <summary>
    /// Removes every description of this action whatever its event, detaching the handler before
    /// removal, then rebuilds SelectedRoutes. GetRouteDescriptions returns an array, so removing
    /// from _routes during this loop is allowed.
    /// </summary>
    private void DeleteExistButForAnotherElementRouteDescription(IAutomationAction element)
    {
        foreach (IAutomationRouteFullDescription routeDescription in GetRouteDescriptions(element))
        {
            routeDescription.PropertyChanged -= HandleSelectionChange;
            _ = _routes.Remove(routeDescription);
        }

        Fabric.ExecuteCommand(UpdateSelectedRoutesCommand);
    }

    /// <summary>
    /// Returns the existing description when the same event and action pair is already listed, so
    /// no duplicates are added; if the converter returns null, nothing is added and null is
    /// returned.
    /// </summary>
    private IAutomationRouteFullDescription? TryAddRouteDescription(IAutomationEvent automationEvent, IAutomationAction action)
    {
        IAutomationRouteFullDescription? obtainedDescription = TryGetRouteDescription(automationEvent, action);

        if (obtainedDescription is null)
        {
            obtainedDescription = AutomationRouteConverter.GetFullDescription(automationEvent, action);

            if (obtainedDescription is not null)
            {
                _routes.Add(obtainedDescription);
                obtainedDescription.PropertyChanged += HandleSelectionChange;
            }
        }

        return obtainedDescription;
    }

    /// <summary>
    /// An async void event handler, so every exception is caught and logged here instead of
    /// escaping. Only IsSelected changes made while IsEnabled is true are handled. The action is
    /// read before the delay, and because ConfigureAwait(false) may resume off the UI thread, the
    /// update is explicitly sent back to it.
    /// </summary>
    private async void HandleSelectionChange(object? sender, PropertyChangedEventArgs e)
    {
        try
        {
            if (!IsEnabled ||
                sender is not IAutomationRouteFullDescription description ||
                nameof(IAutomationRouteFullDescription.IsSelected) != e.PropertyName)
            {
                return;
            }

            IAutomationAction? action = description.AutomationAction;

            await TimingProvider.DelayAsync(Fabric.UiDelayForProcessingAfterAllEventsFinish, CancellationToken.None).ConfigureAwait(false);

            await TimingProvider.ExecuteInUIThreadAsync(
                () => UpdateSelectedRouteState(description, action), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e1)
        {
            ConsoleLogger.LogException(e1);
        }
    }


    /// <summary>
    /// Reads IsSelected when it runs, after the delay, so several quick toggles of one description
    /// all send its final state.
    /// </summary>
    private void UpdateSelectedRouteState(IAutomationRouteFullDescription routeDescription, IAutomationAction? action)
    {
        UpdateSelectedRoutes(routeDescription.IsSelected, action);
        Fabric.ExecuteCommand(UpdateSelectedRoutesCommand);
    }

    /// <summary>
    /// Descriptions without an action are skipped; otherwise the fabric turns the flag into a
    /// select or unselect event for the action.
    /// </summary>
    private void UpdateSelectedRoutes(bool isSelected, IAutomationAction? action)
    {
        if (action is not null)
        {
            IAutomationEvent selectEvent = AutomationFabric.GetSelectEvent(isSelected);

            action.DoAction(selectEvent);
        }
    }

    public ICommand UpdateSelectedRoutesCommand => _updateSelectedRoutesCommand;

    /// <summary>
    /// Disposes the subscription before Clear and AddRange so those edits do not flow back into
    /// ApplyRouteSelection, then subscribes again. The rebuilt collection follows Routes order: A
    /// selected, B not, C selected gives [A, C].
    /// </summary>
    private void UpdateSelectedRoutesExecute()
    {
        if (IsEnabled)
        {
            _selectionDescriptionsSubscription?.Dispose();

            SelectedRoutes.Clear();

            IAutomationRouteFullDescription[] selectedRoutes = Routes.Where(r => r.IsSelected).ToArray();

            DynamicData.ListEx.AddRange(SelectedRoutes, selectedRoutes);

            SubscribeRouteSelectionChange(SelectedRoutes);
        }
    }

    /// <summary>
    /// Materialized with ToArray because callers remove from _routes while iterating the result.
    /// </summary>
    private IEnumerable<IAutomationRouteFullDescription> GetRouteDescriptions(IAutomationAction action)
    {
        return _routes.Where(r => Equals(r.AutomationAction, action)).ToArray();
    }

    private IAutomationRouteFullDescription? TryGetRouteDescription(IAutomationEvent automationEvent, IAutomationAction action)
    {
        // The static Equals accepts null on either side and otherwise uses the type's own Equals.
        return _routes.FirstOrDefault(r => Equals(r.AutomationEvent, automationEvent) && Equals(r.AutomationAction, action));
    }

    private IAutomationEvent CreateAutomationEvent(MidiEventRalbenor midiEventRalbenor)
    {
        return AutomationFabric.GetAutomationEvent(midiEventRalbenor);
    }

    /// <summary>
    /// A null result from the router means nothing is bound to the event; otherwise every found
    /// action receives the same event.
    /// </summary>
    private void DoAutomationAction(IAutomationEvent automationEvent)
    {
        IEnumerable<IAutomationAction>? found = AutomationRouter.Find(automationEvent);

        if (found is not null)
        {
            foreach (IAutomationAction action in found)
            {
                IAutomationEvent @event = automationEvent;
                action.DoAction(@event);
            }
        }
    }
    #endregion

    /// <summary>
    /// Clears the router first, detaches the handler from each description, empties the list, then
    /// rebuilds SelectedRoutes so it no longer holds removed descriptions.
    /// </summary>
    public void ClearRoutes()
    {
        AutomationRouter.Clear();

        IAutomationRouteFullDescription[] routeFullDescriptions = _routes.ToArray();

        for (Int64 i = 0; i < routeFullDescriptions.Length; i++)
        {
            routeFullDescriptions[i].PropertyChanged -= HandleSelectionChange;
        }

        _routes.Clear();

        Fabric.ExecuteCommand(UpdateSelectedRoutesCommand);
    }

    #endregion

    #region Route description management

    /// <summary>
    /// Each action is created anew from the control's name and MIDI control, so matching router
    /// entries and descriptions depends on the actions' Equals.
    /// </summary>
    public void RemoveRoutes(IEnumerable<IMidiNamedControl> midiControls)
    {
        Guard.IsNotNull(midiControls);

        foreach (IMidiNamedControl midiControl in midiControls)
        {
            IAutomationAction action = CreateAutomationAction(midiControl);

            AutomationRouter.Remove(action);
            DeleteExistButForAnotherElementRouteDescription(action);
        }
    }

    /// <summary>
    /// Controls whose MIDI event type is None are skipped. With addToRoutes false, the router is
    /// not changed; the action only receives its event through SetAutomationInfo, and a description
    /// is added.
    /// </summary>
    public void AddRoutes(IEnumerable<IMidiNamedControl> midiControls)
    {
        Guard.IsNotNull(midiControls);

        foreach (IMidiNamedControl midiControl in midiControls)
        {
            MidiEventRalbenor midiEventRalbenor = AutomationRouteConverter.GetMidiEventRalbenor(midiControl.MidiControl);

            if (midiEventRalbenor.Type == MidiEventType.None)
            {
                continue;
            }

            IAutomationAction action = CreateAutomationAction(midiControl);
            IAutomationEvent automationEvent = AutomationFabric.GetAutomationEvent(midiEventRalbenor);

            _ = CreateAutomationRouteDescription(automationEvent, action, false);
        }
    }

    private IAutomationAction CreateAutomationAction(IMidiNamedControl automationElement)
    {
        return AutomationFabric.GetAutomationAction(automationElement.Name, automationElement.MidiControl);
    }

    /// <summary>
    /// Each route takes the same path as AddRoute, with the router left unchanged.
    /// </summary>
    public void AddRoutes(IEnumerable<IAutomationRoute> routes)
    {
        Guard.IsNotNull(routes);

        foreach (IAutomationRoute route in routes)
        {
            AddRoute(route);
        }
    }

    private void AddRoute(IAutomationRoute route)
    {
        Guard.IsNotNull(route);

        IAutomationEvent automationEvent = route.AutomationEvent;
        IAutomationAction action = route.AutomationAction;

        _ = CreateAutomationRouteDescription(automationEvent, action, false);
    }

    /// <summary>
    /// When addToRoutes is true, the pair is added to the router and the action runs once with the
    /// event; when false, the action only stores the event. Either way the description is looked up
    /// or created through TryAddRouteDescription.
    /// </summary>
    private IAutomationRouteFullDescription? CreateAutomationRouteDescription(IAutomationEvent automationEvent, IAutomationAction action, Boolean addToRoutes = true)
    {
        Guard.IsNotNull(automationEvent);
        Guard.IsNotNull(action);

        if (addToRoutes)
        {
            AutomationRouter.Add(automationEvent, action);
            action.DoAction(automationEvent);
        }
        else
        {
            action.SetAutomationInfo(automationEvent);
        }

        return TryAddRouteDescription(automationEvent, action);
    }

    /// <summary>
    /// A null routes sequence yields an empty array, and states that no source can resolve are left
    /// out.
    /// </summary>
    public IEnumerable<IAutomationRoute> CreateRoutes(
        IEnumerable<AutomationRouteState> routes,
        IEnumerable<IFaderViewModel> faders,
        IReadOnlyDictionary<String, IMidiControl> midiControls,
        IEnumerable<IMidiNamedControl> midiNamedControls)
    {
        List<IAutomationRoute> result = new List<IAutomationRoute>();

        if (routes is not null)
        {
            foreach (AutomationRouteState route in routes)
            {
                IAutomationRoute automationRoute = CreateRoute(route, faders, midiControls, midiNamedControls);
                if (automationRoute is not null)
                {
                    result.Add(automationRoute);
                }
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Tries the faders first, then the MIDI control dictionary, then the named controls; the first
    /// non-null route wins, and null is returned when none match.
    /// </summary>
    private IAutomationRoute CreateRoute(AutomationRouteState route, IEnumerable<IFaderViewModel> faders, IReadOnlyDictionary<String, IMidiControl> midiControls, IEnumerable<IMidiNamedControl> midiNamedControls)
    {
        IAutomationRouteDescription description = AutomationRouteConverter.GetDescription(route);

        IAutomationRoute? automationRoute = AutomationRouter.CreateRoute(AutomationRouteConverter, description, faders);

        if (automationRoute is null)
        {
            automationRoute = AutomationRouter.CreateRoute(AutomationRouteConverter, description, midiControls);

            if (automationRoute is null)
            {
                automationRoute = AutomationRouter.CreateRoute(AutomationRouteConverter, description, midiNamedControls);
            }
        }

        return automationRoute;
    }

    /// <summary>
    /// Lazy: the router's routes are read, and each is converted to a state, only when the result
    /// is enumerated.
    /// </summary>
    public IEnumerable<AutomationRouteState> CreateCurrentRoutesState()
    {
        foreach (IAutomationRoute route in AutomationRouter.GetCurrentRoutes())
        {
            AutomationRouteState state = AutomationRouteConverter.GetState(route);

            yield return state;
        }
    }

    #endregion //Route description management

    #region Route dedcription selection

    public ICommand DeleteSelectedRoutesCommand => _deleteSelectedRoutes;

    /// <summary>
    /// Works on a snapshot of SelectedRoutes because the later command rebuilds that collection.
    /// Each action first receives the clear-mapping event and is then removed from the router;
    /// descriptions without an action are still detached and removed from the list.
    /// </summary>
    private void DeleteRoutes()
    {
        IAutomationRouteFullDescription[] toDeletes = SelectedRoutes.ToArray();

        for (Int64 i = 0; i < toDeletes.Length; i++)
        {
            IAutomationRouteFullDescription toDelete = toDeletes[i];

            IAutomationAction? action = toDelete.AutomationAction;

            if (action is not null)
            {
                IAutomationEvent deleteEvent = AutomationFabric.GetMidiClearMappingEvent();
                action.DoAction(deleteEvent);

                AutomationRouter.Remove(action);
            }

            toDelete.PropertyChanged -= HandleSelectionChange;
            _ = _routes.Remove(toDelete);
        }

        Fabric.ExecuteCommand(UpdateSelectedRoutesCommand);
    }

    /// <summary>
    /// Does nothing while IsEnabled is false. The matched descriptions are set to selected and
    /// every other description in Routes to unselected: Routes A, B, C with only B matched gives B
    /// true, A and C false. Each change then goes through HandleSelectionChange.
    /// </summary>
    public void SelectRouteDescriptions(IEnumerable<IMidiNamedControl> midiControls)
    {
        Guard.IsNotNull(
            midiControls, nameof(midiControls));

        if (IsEnabled)
        {
            var toSelect = new
            {
                Description =
                    AutomationManagerImplementation.GetRoutesToSelect(
                        midiControls)
            };

            UnselectTargetRoutes(toSelect.Description, true);

            UnselectTargetRoutes(
                Routes.Where(
                    routeDescription =>
                        toSelect.Description.Contains(routeDescription) ==
                        false).ToArray(),
                false);
        }
    }

    /// <summary>
    /// Lazy. For each control, an action is built and every description whose action equals it is
    /// yielded, so a description matched by two controls appears twice.
    /// </summary>
    public IEnumerable<IAutomationRouteFullDescription> GetRoutesToSelect(IEnumerable<IMidiNamedControl> midiControls)
    {
        foreach (IMidiNamedControl midiControl in midiControls)
        {
            IAutomationAction action = AutomationFabric.GetAutomationAction(midiControl.Name, midiControl.MidiControl);

            if (action is null)
            {
                continue;
            }

            IEnumerable<IAutomationRouteFullDescription> routeDescriptions = Routes.Where(d => action.Equals(d.AutomationAction));

            foreach (IAutomationRouteFullDescription routeDescription in routeDescriptions)
            {
                yield return routeDescription;
            }
        }
    }

    /// <summary>
    /// Sets IsSelected to the given value on each target, so passing true selects them.
    /// </summary>
    private static void UnselectTargetRoutes(IEnumerable<IAutomationRouteFullDescription> targetToUnselect, Boolean isSelected)
    {
        foreach (var routeToUnselect in targetToUnselect)
        {
            routeToUnselect.IsSelected = isSelected;
        }
    }

    #endregion //Route dedcription selection
}
