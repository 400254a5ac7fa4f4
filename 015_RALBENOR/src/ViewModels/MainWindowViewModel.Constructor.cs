using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using System.Windows.Input;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.DependencyInjection;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Controls.FaderAttributes;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.SourceGenerators;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models;

namespace RALBENOR.ViewModels;

/// <summary>
/// The constructor of the main window's view model (as MainWindow.CreateViewModel calls it) and
/// the backing fields the other pieces use under their short names.
/// </summary>
public partial class MainWindowViewModel
{
    // Backing fields of the properties and commands declared in the other pieces.
    private bool _showPercent;
    private bool _hideLedMappedFixtures;
    private ICommand? _toggleModeCommand;
    private ICommand? _saveCommand;
    private ICommand? _enterEditCommand;
    private ICommand? _enterLiveCommand;
    private ICommand? _toggleBlindCommand;
    private ICommand? _dismissSaveFailedCommand;
    private ICommand? _dismissMidiTurnedOnNotice;
    private ICommand? _holdMidiTurnedOnNotice;
    private ICommand _dismissLiveJumpNoticeCommand;
    private ICommand _discardAllCommand;
    private ICommand _reviewChangesCommand;
    private ICommand _clearOrHomeCommand;
    private ReactiveCommand<Tuple<Guid, int, string, string, string>, Unit> _addToFavouriteCommand;
    private ReactiveCommand<RALBENOR.Data.Preferences, Unit> _preferencesApplyCommand;
    private ReactiveCommand<string, Unit> _removeFromFavouriteCommand;
    private ReactiveCommand<Unit, Unit> _initializeFootswitchCommand;
    private ReactiveCommand<bool, Unit> _midiLearnCommand;
    private ReactiveCommand<Unit, Unit> _showPatchCommand;
    private ICommand _selectTabByTypeCommand;
    private ReactiveCommand<Unit, Unit> _openDevicesIfRequiredCommand;
    private ReactiveCommand<int, Unit> _openPreferences;
    private ReactiveCommand<Unit, bool> _deleteOscillation;
    private ReactiveCommand<Unit, bool> _playOscillation;
    private ReactiveCommand<Unit, bool> _stopOscillation;
    private ReactiveCommand<Unit, Unit> _stopAllOscillation;
    private ICommand _selectBankFromBreadcrumbCommand;
    private ICommand _selectProgramFromBreadcrumbCommand;
    private readonly ICommand _reloadAutomationRoutesCommand;
    private readonly ICommand ve;
    private ReactiveCommand<Unit, Unit> _setOutputDeviceLoggerToOutputServiceCommand;
    private ReactiveCommand<Unit, Unit> _increaseSpeedCommand;
    private ReactiveCommand<Unit, Unit> _decreaseSpeedCommand;
    private readonly ICommand _moveGroupCommand;
    private ReactiveCommand<Unit, Unit> _groupDeleteCommand;
    private ReactiveCommand<Unit, Unit> _unselectAllCommand;
    private ReactiveCommand<Unit, Unit> _undoEditCommand;
    private ReactiveCommand<Unit, Unit> _redoEditCommand;
    private ReactiveCommand<Unit, Unit> _selectAllFixturesCommand;
    private ReactiveCommand<Unit, Unit> _escapeCommand;
    private ReactiveCommand<Unit, Unit> _moveFadersUpCommand;
    private ReactiveCommand<Unit, Unit> _moveFadersDownCommand;
    private readonly ICommand _addOneBeatCommand;
    private readonly ICommand _addToSelectedOscillationCommand;
    private readonly ICommand _removeFromSelectedOscillationCommand;
    private readonly ICommand _addOscillationToLibraryCommand;
    private string? _audioMapNote;
    private ICommand? _changeMidiServiceCommand;

    // Save pill, save-failed reason, and the self-dismissing "MIDI turned on" notice.
    private string? _saveFailedReason;
    private readonly SerialDisposable _savedPillRevert = new();
    private readonly SerialDisposable _midiNoticeCountdown = new();
    // Full showing time of the MIDI notice: the 8 s of the example in PauseOrResumeMidiNotice.
    private static readonly TimeSpan MidiNoticeDuration = TimeSpan.FromSeconds(8);
    private TimeSpan _midiNoticeRemaining;
    private DateTimeOffset _midiNoticeStartedAt;

    // Re-entrancy flags: automation-button reset and sound sliders loading from a fader.
    private bool _isResettingAutomationButtons;
    private bool _isLoadingSoundFromFader;

    private GroupSelectionProjection? _groupProjection;
    // The RenderStateApplied hook of the fader whose audio-map note is shown.
    private readonly SerialDisposable _audioMapNoteFaderHook = new();

    // Automation-list syncing (flags and the last rendered presenter-list version).
    private bool _isSyncingSelectionFromList;
    private bool _syncingAutomationSelection;
    private long _lastRenderedPresenterListVersion = -1;
    private CompositeDisposable? _midiSubscriptions;

    // Subscriptions the Dispose of the AutomationListAndTabs piece releases.
    private IDisposable? _audioSubscriptions;
    private IDisposable? _audioOutputSubscription;
    private IDisposable? _panAndTiltSubscription;
    private IDisposable? _denProtocolSubscription;
    private IDisposable? _timerMessageSubscription;
    private IDisposable? _scriptLogSubscription;
    private IDisposable? _consoleLogSubscription;
    private IDisposable? _automationListViewModelLogsSubscription;

    // Commands of the automation list (Midi / Audio / VST tabs).
    private readonly ICommand _removeOscillationsCommand;
    private readonly ICommand _removeMidiMappingsCommand;
    private readonly ICommand _clearMidiSelectionCommand;
    private readonly ICommand _removeAudioMappingsCommand;
    private readonly ICommand _clearAudioSelectionCommand;
    private readonly ICommand _removeVstMappingsCommand;
    private readonly ICommand _clearVstSelectionCommand;
    private readonly ICommand _removeAutomationFromAllSelectedItemsCommand;
    private readonly ICommand _clearArmedMidiMappingCommand;
    private readonly ICommand _navigateToAutomationTargetCommand;
    private readonly ICommand _syncFadersFromListCommand;
    private readonly ICommand _findSelectedMidiMappingCommand;
    private readonly ICommand _saveOutputConfigsCommand;

    // Main-area switches set by SetFadersGridVisibility, and the wave name of the selected oscillator.
    [Reactive]
    private bool _canShowVisualiser;

    [Reactive]
    private bool _isMainViewSwitchVisible;

    [Reactive]
    private string? _selectedWaveForm;

    public MainWindowViewModel(
        ViewModelServices services,
        IDictionary<ToggleInstance, RalbenorToggle> toggles,
        Dictionary<string, RalbenorKnob> midiControls,
        Dictionary<string, RalbenorButton> midiButtons) : base(services)
    {
        Toggles = toggles;
        // The window's own dictionaries: knobs and buttons it adds later are seen here too.
        _midiControls = midiControls;
        _midiButtons = midiButtons;

        _isMacOs = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        _storageService = services.StorageService;
        _commandManager = services.CommandManager;
        _assistant = services.RalbenorAssistant;
        _periodicJobManager = services.PeriodicJobManager;
        _configStore = services.ConfigurationStore;
        _showPersistenceService = services.PersistenceService;
        _fixtureStore = services.FixtureStore;
        _fixturePresenterCache = services.FixturePresenterCache;
        _fixtureSelection = services.FixtureSelection;
        _uiTickService = services.UiTickService;
        _midiLearnService = services.MidiLearnService;
        _visibleFaderTracker = services.VisibleFaderTracker;
        _dataConverter = services.RalbenorDataConverter;
        _automationListService = services.AutomationListService;
        _globalAutomationService = services.GlobalAutomationService;
        _hardwareIdProvider = services.HardwareIdProvider;
        _vstConnector = services.VstConnector;
        _appSettings = services.AppSettings;
        _sentryContextManager = services.SentryContextManager;
        _tempoCalculator = services.TempoCalculator;
        OutputService = services.OutputService;
        ShowManager = services.ShowManager;
        _updateCheckSubscription = new SerialDisposable();
        _updateDownloadSubscription = new SerialDisposable();
        _autoSaveSubscription = new SerialDisposable();

        // Commands whose actions are plain methods of the pieces.
        _reloadAutomationRoutesCommand = ReactiveCommand.Create(reloadAutomationRoutesCommand_Impl);
        ve = ReactiveCommand.Create(logLicensePolicyCommand_Impl);
        // A tile move reorders a logical group; other tile items are not reordered.
        _moveGroupCommand = ReactiveCommand.Create<TileMove>(move =>
        {
            if (move.Item is IFixturesLogicalGroupViewModel group)
            {
                MoveGroup(group.Id, move.ToIndex);
            }
        });
        _addOneBeatCommand = ReactiveCommand.Create(addOneBeatCommand_Impl);
        // A tempo from the taps or the MIDI clock becomes the show's master speed (OnTempoTimeUpdated).
        TempoCalculator.TimeUpdated.Subscribe(OnTempoTimeUpdated).AddToCompositeDisposable(Disposables);
        _addToSelectedOscillationCommand = ReactiveCommand.Create<IFaderViewModel>(addToSelectedOscillationCommand_Impl);
        _removeFromSelectedOscillationCommand = ReactiveCommand.Create<IFaderViewModel>(removeFromSelectedOscillationCommand_Impl);
        _addOscillationToLibraryCommand = ReactiveCommand.CreateFromTask<CancellationToken>(addOscillationToLibraryCommand_Impl);
        // The MIDI provider chosen in the preferences (re)creates the MIDI service.
        _changeMidiServiceCommand = BuildReactiveCommand(SetMidiService);
        UpdateMidiSubscriptionsCommand = ReactiveCommand.Create(UnsubscribeFromMidi);
        UpdateAutomationRoutesStateCommand = ReactiveCommand.Create(UpdateRoutesLightColors);
        SetControlsForAutomationLearningCommand = ReactiveCommand.Create(SetControlsForAutomationLearning);
        ChangeFadersForAttributesViewModelCommand = ReactiveCommand.Create(ChangeFadersForAttributesViewModel);
        _removeOscillationsCommand = ReactiveCommand.Create<object?>(RemoveOscillations);
        _removeMidiMappingsCommand = ReactiveCommand.Create<object?>(RemoveMidiMappings);
        _clearMidiSelectionCommand = ReactiveCommand.Create(ClearMidiSelection);
        _removeAudioMappingsCommand = ReactiveCommand.Create<object?>(RemoveAudioMappings);
        _clearAudioSelectionCommand = ReactiveCommand.Create(ClearAudioSelection);
        _removeVstMappingsCommand = ReactiveCommand.CreateFromTask<object>(OnVideoScreenSelectOneVideoEzouSyncClicked);
        _clearVstSelectionCommand = ReactiveCommand.Create(ClearVstSelection);
        _removeAutomationFromAllSelectedItemsCommand = ReactiveCommand.Create(ClearAutomationSelectionAndLearning);
        _clearArmedMidiMappingCommand = ReactiveCommand.Create(() => { _midiLearnService.ClearArmedMappings(); });
        _navigateToAutomationTargetCommand = ReactiveCommand.Create<RALBENOR.Data.Services.IAutomationEntry?>(NavigateToAutomationTargetImpl);
        _syncFadersFromListCommand = ReactiveCommand.Create<object?>(SyncFadersFromListImpl);
        _findSelectedMidiMappingCommand = ReactiveCommand.Create(FindSelectedMidiMapping_Executed);
        _saveOutputConfigsCommand = ReactiveCommand.Create<RALBENOR.Data.Preferences>(_ => SaveOutputConfigs());

        // Child view models; each receives this view model as its main window.
        _fixtureLayoutService = new FixtureLayoutService(_fixturePresenterCache, services.UiThreadScheduler.Scheduler);
        FixtureManagerGroups = new ObservableCollection<IFixturesLogicalGroupViewModel>();
        // The programs come first (the fixtures view model subscribes to the selected bank), and the
        // LED mapping page after the fixtures (it takes the fixtures view model).
        ProgramViewModel = new BanksProgramsViewModel(services, this);
        FixturesViewModel = new FixturesViewModel(services, this);
        _ledMappingPageViewModel = new LedMappingPageViewModel(services, this);
        _faderAttributeViewModel = new FaderAttributeViewModel(services);
        _oscillationLibraryViewModel = new OscillationLibraryViewModel(services, this);
        _palettesPanelViewModel = new PalettesPanelViewModel(services.PaletteService, _configStore, _fixtureStore,
            services.PaletteSavePrompt, services.DialogManager, services.TimingProvider, services.NotificationService,
            Localization, services.UiThreadScheduler.Scheduler);
        _groupsPanelViewModel = new GroupsPanelViewModel(FixtureManagerGroups, _fixtureStore, services.Dispatcher,
            services.UndoableDispatch, _fixturePresenterCache, Localization, services.UiThreadScheduler.Scheduler,
            SelectGroups, ConfirmGroupDelete, _fixtureLayoutService);
        _hideLedMappedFixtures = _appSettings.HideLedMappedFixtures;
        _fixtureLayoutService.UpdateHideLedMapped(_hideLedMappedFixtures);

        Preferences = _appSettings.Preferences;
        LoadFavourites(Preferences);
        SetupAudioControl();
        InitializeCommands();
        InitializeModeCommands();
        InitializeAutomationMappings();
        SubscribeForPropertiesEarly();
        SubscribeToPreferences();
        SetupVstLearnWorkaroundSubscription();
        SetupBundledVstIntroductionSubscription();
        // A fader dragged in the plug-in moves the program's fader, as a hand on it would.
        VstConnector.FaderDraggedInPlugin
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(drag => ShowManager?.LoadedShow?.Faders.FirstOrDefault(f => f.Id == drag.FaderGuid)?.SetFaderValueByUserAction(drag.PlaySide))
            .AddToCompositeDisposable(Disposables);
        Services.LicenseGate.TierChanged
            .Subscribe(SubscribeForLicenseChanged)
            .AddToCompositeDisposable(Disposables);
        // Every UI frame copies the merged output into the faders while their tab shows, and into
        // the LED preview while the LED tab shows.
        new OutputDisplayRefresher(_uiTickService, services.ShowManager, this, () => services.MergeService,
            () => services.MergeInitializationService.LedMergeEngineProvider?.Invoke(), _visibleFaderTracker, services.LedPixelStore)
            .AddToCompositeDisposable(Disposables);
        // The lock and invert toggles, and the default speed slot.
        InitializeTogglesAndDefaults();
        _isInitialised = true;
    }

    private static bool IsEditMode(RalbenorMode mode) => mode == RalbenorMode.Edit;

    // Live-automation stream: the layer of each state, paired with the one before it.
    private static LiveAutomationLayer SelectLiveAutomation(ShowState state) => state.LiveAutomation;

    private static (LiveAutomationLayer? Previous, LiveAutomationLayer Current) ShiftLiveAutomation(
        (LiveAutomationLayer? Previous, LiveAutomationLayer Current) pair, LiveAutomationLayer next) => (pair.Current, next);

    /// <summary>
    /// Ids of the faders whose live binds differ between the two layers (all binds of the
    /// current layer when there is no previous one).
    /// </summary>
    private static IReadOnlySet<Guid> ChangedAutomationIds((LiveAutomationLayer? Previous, LiveAutomationLayer Current) pair)
    {
        var previous = pair.Previous?.Binds ?? [];
        var current = pair.Current.Binds;
        var ids = new HashSet<Guid>();
        foreach (var bind in current)
        {
            if (!previous.Contains(bind)) ids.Add(bind.FaderId);
        }
        foreach (var bind in previous)
        {
            if (!current.Contains(bind)) ids.Add(bind.FaderId);
        }
        return ids;
    }

    private static bool HasAutomationChanges(IReadOnlySet<Guid> ids) => ids.Count > 0;

    private void OnLiveAutomationChanged(IReadOnlySet<Guid> ids) => OnFaderStatesRefreshed(ids);

    // Fader-state stream: the active program's fader states, paired with the ones before them.
    private static IReadOnlyList<FaderState> SelectFaderStates(ShowState state) => state.ActiveFaders;

    private static (IReadOnlyList<FaderState>? Previous, IReadOnlyList<FaderState> Current) ShiftFaderStates(
        (IReadOnlyList<FaderState>? Previous, IReadOnlyList<FaderState> Current) pair, IReadOnlyList<FaderState> next) => (pair.Current, next);

    /// <summary>
    /// The fader states that are new or differ from the previous list (all of them when there
    /// is no previous list).
    /// </summary>
    private static IReadOnlyList<FaderState> ChangedFaderStates((IReadOnlyList<FaderState>? Previous, IReadOnlyList<FaderState> Current) pair)
    {
        if (pair.Previous is null) return pair.Current;
        var previousById = new Dictionary<Guid, FaderState>(pair.Previous.Count);
        foreach (var fader in pair.Previous) previousById[fader.Id] = fader;
        return pair.Current
            .Where(f => !previousById.TryGetValue(f.Id, out var before) || !Equals(before, f))
            .ToArray();
    }

    private static bool HasFaderChanges(IReadOnlyList<FaderState> faders) => faders.Count > 0;

    private void OnFaderStatesChanged(IReadOnlyList<FaderState> faders) => OnFaderStatesUpdated(faders);

    // Save-and-leave paths of the edit pill.
    private void SaveEdits(bool exitToLive)
    {
        ModeService.Save();
        if (exitToLive)
        {
            Utils.Utils.FireAndForget(ModeService.RequestExitAsync());
        }
    }

    private void ShowFaders() => SetVisualiserVisibility(false);

    private void ShowVisualiser() => SetVisualiserVisibility(true);

    private void RefreshAudioState()
    {
        this.RaisePropertyChanged(nameof(IsAudioEnabled));
        this.RaisePropertyChanged(nameof(IsAudioLiveOverride));
        UpdateAudioMapNote();
    }

    /// <summary>
    /// Creates a group of the selected fixtures under the name typed in the input dialog.
    /// </summary>
    private void CreateNodeGroup(string groupName)
    {
        var selected = _fixturePresenterCache?.SelectedFixtures?.ToArray() ?? Array.Empty<FixturePresenter>();
        if (string.IsNullOrWhiteSpace(groupName) || selected.Length == 0) return;
        AddGroup(groupName, selected);
    }

    /// <summary>
    /// Removes the highlight (yellow border) of every automation knob, button, fader and group.
    /// </summary>
    private void ClearAllFaderHighlights()
    {
        foreach (var knob in _midiControls.Values)
        {
            if (knob != null) knob.IsSelected = false;
        }
        foreach (var button in _midiButtons.Values)
        {
            if (button != null) button.IsSelected = false;
        }
        foreach (var fader in ShowManager?.LoadedShow?.Faders ?? [])
        {
            fader.IsHighlighted = false;
        }
        foreach (var group in FixtureManagerGroups)
        {
            group.IsHighlighted = false;
        }
    }

    private void OnAutomationMappingsLoaded(Task load)
    {
        if (load.Exception is { } e) UiLogger.LogException(e);
        Services.UiThreadScheduler.Post(UpdateAutomationRoutesAction);
    }

    private void OnAutomationMappingsChanged(Unit _) => UpdateAutomationRoutesAction();

    /// <summary>
    /// The services started once the window has loaded: the deferred property subscriptions (the
    /// provider subscription starts the MIDI service at once) and the output-device logger.
    /// </summary>
    private void StartDeferredServices()
    {
        SubscribeForPropertiesDeferred();
        CommandExecutor.ExecuteCommand(SetOutputDeviceLoggerToOutputServiceCommand);
    }

    /// <summary>
    /// Starts listening for the DMX remote control on the interface the preferences name.
    /// </summary>
    private void InitializeRemoteCtrlServer()
    {
        App.ServiceProvider.GetRequiredService<RemoteControlStartupInitializer>().Initialize();
    }

    /// <summary>
    /// The localized reason a VST map was refused, naming the active program.
    /// </summary>
    private string? DescribeRefusedMap(ShowState config, RefusedMap map)
        => map.Block.Describe(Localization.FindLocalizedStringOrReturnTheKey, config?.ActiveProgram?.Name);

    /// <summary>
    /// Hands the app-side VST mapping of each fader (its index in the show and its parameter id) to
    /// the plugin, so a freshly introduced bundled plugin starts with the same mapping.
    /// </summary>
    private void PublishCuratedLocalMappings()
    {
        // The plugin indexes faders by their place in the active program's states.
        var state = _configStore?.Current;
        if (state is null) return;
        var updates = state.ActiveFaders
            .Select((fader, index) => (FaderIndex: (ushort)index, VstParamId: EffectiveFaderBinding.EffectiveVstId(fader, state.LiveAutomation)))
            .Where(update => update.VstParamId != 0)
            .ToArray();
        if (updates.Length > 0)
        {
            VstConnector.SendMappingChanges(updates);
        }
    }

    /// <summary>
    /// Ties the automation routes to the loaded show's programs for the session: the routes are
    /// built now and rebuilt whenever a bank's program list changes.
    /// </summary>
    private Task InitializePlaybackManagerAsync(IBanksProgramsViewModel programs, CompositeDisposable sessionLifetime)
    {
        foreach (var bank in programs.Banks)
        {
            bank.Programs.ToObservableChangeSet()
                .Subscribe(OnShowProgramsChanged)
                .AddToCompositeDisposable(sessionLifetime);
        }
        AddAutomationRoutesForPrograms();
        return Task.CompletedTask;
    }
}
