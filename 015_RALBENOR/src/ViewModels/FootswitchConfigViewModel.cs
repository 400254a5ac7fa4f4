/*
 * Edits the footswitch settings of one channel, showing footswitch types and actions as localized
 * strings and mapping them back to enum values through the two dictionaries passed to the
 * constructor. Config turns the four selected strings into a FootswitchConfig, and its setter does
 * the reverse lookup. Every property change seen after construction sends the rebuilt Config to
 * the output service's footswitch service. Each enum value used here must appear exactly once
 * among the dictionary values, because the lookups use Single.
 */
using DynamicData.Binding;
using RALBENOR.Data.Footswitch;
using RALBENOR.Output;
using RALBENOR.Output.Footswitch;
using RALBENOR.Utils.Extensions;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;

namespace RALBENOR.ViewModels;

public partial class FootswitchConfigViewModel : ReactiveObject, IFootswitchConfigViewModel
{
    /// <summary>
    /// Actions offered for a single click. The double-click list adds GoBack, and the
    /// click-and-hold list adds the pause actions and the possible-value min/max actions.
    /// </summary>
    private static readonly IEnumerable<ActionType> SingleClickActionsCollection =
        new List<ActionType>
        {
                ActionType.None,
                ActionType.GoNext,
                ActionType.NextValue,
                ActionType.PreviousValue,
                ActionType.StartStop,
                ActionType.GrandMasterChange,
                ActionType.Blackout,
        };

    private static readonly IEnumerable<ActionType> DoubleClickActionsCollection =
        new List<ActionType>
        {
                ActionType.None,
                ActionType.GoNext,
                ActionType.NextValue,
                ActionType.PreviousValue,
                ActionType.StartStop,
                ActionType.GrandMasterChange,
                ActionType.Blackout,
                ActionType.GoBack,
        };

    private static readonly IEnumerable<ActionType> ClickAndHoldActionsCollection =
        new List<ActionType>
        {
                ActionType.None,
                ActionType.GoNext,
                ActionType.NextValue,
                ActionType.PreviousValue,
                ActionType.StartStop,
                ActionType.GrandMasterChange,
                ActionType.Blackout,
                ActionType.PauseOn,
                ActionType.PauseOff,
                ActionType.PossibleValueMax,
                ActionType.PossibleValueMin
        };

    private readonly IOutputService _outputService;
    private readonly IFootswitchActionsContainer _actionsContainer;
    private readonly CompositeDisposable _compositeDisposable = new CompositeDisposable();

    /// <summary>
    /// Holds a key of the footswitch-type dictionary. The Config getter looks it up by indexer, so
    /// a string that is not a key throws KeyNotFoundException.
    /// </summary>
    [Reactive] private string _selectedType;

    [Reactive] private string _singleClickAction;

    [Reactive] private string _doubleClickAction;

    [Reactive] private string _clickAndHoldAction;

    /// <summary>
    /// Fixed for each instance; the Config setter rejects a configuration whose ChannelIndex
    /// differs.
    /// </summary>
    private readonly int _channelIndex;

    private IEnumerable<string> _singleClickActions;

    private IEnumerable<string> _doubleClickActions;

    private IEnumerable<string> _clickAndHoldActions;

    public int ChannelIndex => _channelIndex;

    private readonly IDictionary<string, FootswitchType> _footswitchTypesLocalized;

    private readonly IDictionary<string, ActionType> _actionTypesLocalized;

    private IOutputService _ralbenorOutputService => _outputService;

    private IFootswitchActionsContainer _fapArrDataSource => _actionsContainer;

    private CompositeDisposable _Disposable => _compositeDisposable;

    public FootswitchConfigViewModel(int channelIndex,
                                     IDictionary<string, FootswitchType>
                                         footswitchTypesLocalized,
                                     IDictionary<string, ActionType>
                                         actionTypesLocalized)
    {
        if (footswitchTypesLocalized == null)
        {
            throw new ArgumentNullException(nameof(footswitchTypesLocalized));
        }

        if (actionTypesLocalized == null)
        {
            throw new ArgumentNullException(nameof(actionTypesLocalized));
        }

        // The dictionaries are stored before any lookup below, since the default selections and
        // the action lists all read them.
        _footswitchTypesLocalized = footswitchTypesLocalized;
        _actionTypesLocalized = actionTypesLocalized;
        _channelIndex = channelIndex;
        _outputService = App.Services.GetRequiredService<IOutputService>();
        _actionsContainer = App.Services.GetRequiredService<IFootswitchActionsContainer>();
        // Starts as the Undefined type. Single throws if the dictionary holds no entry, or more
        // than one entry, with that value.
        SelectedType = _footswitchTypesLocalized.Single(z => z.Value.Equals(FootswitchType.Undefined)).Key;
        // These are deferred Select queries, so each enumeration by a binding repeats the
        // dictionary lookups. An action missing from the dictionary throws only when the list is
        // first enumerated, not here.
        SingleClickActions = SingleClickActionsCollection.Select(z => this.GetLocalizedActionName(z));
        DoubleClickActions = this.ToLocalizedActions(DoubleClickActionsCollection);
        ClickAndHoldActions = this.ToLocalizedActions(ClickAndHoldActionsCollection);

        // All three gestures default to the None action.
        string str = _actionTypesLocalized.Single(z => z.Value.Equals(ActionType.None)).Key;
        SingleClickAction = str;
        DoubleClickAction = str;
        ClickAndHoldAction = str;

        // The subscription is made after the defaults are assigned, so those first assignments
        // happen before the handler is attached. It is held in the composite disposable.
        this.WhenAnyPropertyChanged()
            .Subscribe(this.OnAnyPropertyChanged)
            .AddToCompositeDisposable(_Disposable);
    }

    private IEnumerable<string> ToLocalizedActions(IEnumerable<ActionType> actions)
    {
        return actions.Select(new Func<ActionType, string>(this.GetLocalizedActionName));
    }

    private void ConfigureFootswitchService()
    {
        // Reads Config, which re-resolves all four current strings, and passes it with the actions
        // container to the footswitch service.
        _ralbenorOutputService.FootswitchService.ConfigureService(Config, _fapArrDataSource);
    }

    public IEnumerable<string> SingleClickActions
    {
        get => _singleClickActions;
        private set => _singleClickActions = value;
    }

    public IEnumerable<string> DoubleClickActions
    {
        get => _doubleClickActions;
        private set => _doubleClickActions = value;
    }

    public IEnumerable<string> ClickAndHoldActions
    {
        get => _clickAndHoldActions;
        private set => _clickAndHoldActions = value;
    }

    private IDictionary<string, FootswitchType> _FootswitchTypesLocalized =>
        _footswitchTypesLocalized;

    private IDictionary<string, ActionType> _ActionTypesLocalized =>
        _actionTypesLocalized;

    public FootswitchConfig Config {
            get {
                FootswitchType selectedType = _FootswitchTypesLocalized[SelectedType];

                ActionType singleClickAction =
                        _ActionTypesLocalized[SingleClickAction];

                ActionType doubleClickAction =
                        _ActionTypesLocalized[DoubleClickAction];

                ActionType clickAndHoldAction =
                        _ActionTypesLocalized[ClickAndHoldAction];

                var footswitchConfig = new FootswitchConfig
                {
                        ChannelIndex = ChannelIndex,
                        SelectedType = selectedType,
                        SingleClickAction = singleClickAction,
                        DoubleClickAction = doubleClickAction,
                        ClickAndHoldAction = clickAndHoldAction,
                };

                return footswitchConfig;
            }

        // Each assignment that changes a property fires the change subscription. One Config
        // assignment can therefore reconfigure the footswitch service up to four times, once per
        // changed field.
        set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                // Checked before any property is touched, so a config for the wrong channel leaves
                // the current selection unchanged.
                if (ChannelIndex !=
                    value.ChannelIndex)
                {
                    throw new InvalidOperationException(
                        $"Wrong channel index: {value.ChannelIndex}");
                }

                // Reverse lookup from enum value to localized key. Single throws
                // InvalidOperationException when the value is missing from the dictionary or
                // mapped by several keys, and properties assigned before the failing one keep
                // their new values.
                SelectedType = _FootswitchTypesLocalized
                    .Single(z => z.Value.Equals(value.SelectedType)).Key;

                SingleClickAction = _ActionTypesLocalized
                    .Single(z => z.Value.Equals(value.SingleClickAction)).Key;

                DoubleClickAction = _ActionTypesLocalized
                    .Single(z => z.Value.Equals(value.DoubleClickAction)).Key;

                ClickAndHoldAction = _ActionTypesLocalized
                    .Single(z => z.Value.Equals(value.ClickAndHoldAction)).Key;
            }
        }

    /// <summary>
    /// The view model argument is ignored; the service is reconfigured from this instance's current
    /// Config.
    /// </summary>
    private void OnAnyPropertyChanged(FootswitchConfigViewModel viewModel)
    {
        this.ConfigureFootswitchService();
    }

    private string GetLocalizedActionName(ActionType actionType)
    {
        return _actionTypesLocalized.Single(z => z.Value.Equals(actionType)).Key;
    }
}
