/*
 * Holds the page view model's working state and the constructor that wires it together. The
 * constructor first takes its collaborators from the injected services and the main window, then
 * builds the fixture, group and scene collections with their read-only views. Next it creates the
 * page's commands, most of them gated by the editability streams. It then subscribes to reactive
 * streams from the main window, the command manager, the presenter cache and this object's own
 * properties, all tied to the base Disposables. It ends by restoring saved settings, starting
 * rendering and registering with the show manager.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CommunityToolkit.Diagnostics;
using DynamicData.Binding;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Commands.Core;
using RALBENOR.Data;
using RALBENOR.Data.ViewModels;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Models;
using RALBENOR.Models.Enums;
using RALBENOR.Models.LedMapping;
using RALBENOR.Rendering.Models;
using RALBENOR.Services.LedMapping;
using RALBENOR.Utils.Converters;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.Selectors;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;

public sealed partial class LedMappingPageViewModel
    : RalbenorBaseViewModel, ILedMappingPageViewModel, IAddStripAssistant, IGroupMultiSelectActions, IShowSessionParticipant
{
    /// <summary>
    /// Starts as the empty readout until a real one is produced.
    /// </summary>
    private MappingReadout _readout = MappingReadout.Empty;
    private long _readoutGeneration = -1;
    private int _latestSceneParameterUpdateRequest = -1;
    /// <summary>
    /// Keyed by knob instance, so each scene knob keeps one remembered prior value, stored untyped
    /// because knob value types differ.
    /// </summary>
    private readonly Dictionary<SceneKnobViewModel, object> _sceneParameterOldValues = new();
    /// <summary>
    /// Lock object only; it guards no state by itself and serves whatever handle-snapshot code
    /// takes it.
    /// </summary>
    private readonly object _handleSnapshotSyncLock = new();
    /// <summary>
    /// Pushed to request a scene-parameter store update; the constructor throttles it so a burst of
    /// pushes ends in a single PropagateSelectedCanvasToStore call on the UI thread.
    /// </summary>
    private readonly Subject<Unit> _sceneParametersUpdateTrigger = new();
    /// <summary>
    /// Mutable backing store for the canvases; the add-canvas tooltip handler listens to changes on
    /// the exposed Canvases collection.
    /// </summary>
    private readonly ObservableCollection<ICanvasViewModel> _canvases = [];
    /// <summary>
    /// Range collection so that many groups can be replaced in one change; it is exposed only
    /// through the read-only wrapper built in the constructor.
    /// </summary>
    private readonly RangeObservableCollection<IFixtureLogicalGroupWithPoints> _fixtureLogicalGroups = [];
    private bool _disposeTakeOwnershipOfSelectedScene = true;

    [Reactive]
    private RALBENOR.Avalonia.ViewModels.Controls.LedMapping.SelectionRectangleState _selectionRectangleState = new();

    private string _activeSelectionPixelStatisticsText = string.Empty;
    private string _activeSelectionStringStatisticsText = string.Empty;
    private bool _isLoadingLedLayout = true;

    /// <summary>
    /// Viewport, scene-parameter, external-display and snapshot subscriptions each have their own
    /// non-readonly group, so one area can be disposed and replaced without touching the page-wide
    /// Disposables.
    /// </summary>
    private CompositeDisposable _viewportDisposables = [];
    private CompositeDisposable _sceneParameterStreamDisposables = [];
    /// <summary>
    /// Throttled in the constructor, so rapid refresh requests run
    /// OnExternalDisplayRefreshRequested only once, on the UI thread, after input goes quiet.
    /// </summary>
    private readonly Subject<Unit> _externalDisplayRefreshRequested = new();

    [Reactive]
    private bool _showRenderedImages = true;

    /// <summary>
    /// Overwritten in the constructor from saved width and height; this default remains only when
    /// no option matches both.
    /// </summary>
    private PreviewResolutionOption _selectedPreviewResolution = DefaultPreviewResolution;

    [Reactive]
    private ObservableCollection<MonitorInfo> _availableMonitors = new();

    private readonly ObservableCollection<ExternalDisplayItemViewModel> _externalDisplays = [];

    private CompositeDisposable _externalDisplayDisposables = [];

    [Reactive]
    private string _selectedMonitorName = string.Empty;

    [Reactive]
    private string _selectedMonitorScreenName = string.Empty;

    /// <summary>
    /// A ReplaySubject with a buffer of one replays its latest signal to late subscribers, so
    /// anything that subscribes after the broadcast start still sees it.
    /// </summary>
    private readonly ReplaySubject<Unit> _showExplicitlyBroadcastStarted = new(1);

    private HashSet<int> _monitorsWithExternalWindow = new();
    /// <summary>
    /// Also a one-item replay subject; the constructor feeds it to OnIsVisiblePointsChanged,
    /// throttled or direct depending on the configured throttle.
    /// </summary>
    private readonly ReplaySubject<Unit> _visiblePointsChanged = new(1);
    private bool _drawBlackImageSizeInDVoxOfExternalDisplay = true;

    [Reactive]
    private bool _playing = true;

    private string _currentBodyName = string.Empty;

    private readonly uint getPixelCounts = 2;
    private readonly uint _defaultCanvasWidth = 1920;

    [Reactive]
    private double _previewOpacity = 1.0;

    private uint _pixelBorderColor = 0xFF30A7EC;
    private readonly Dictionary<Guid, IFixturesLogicalGroupViewModel> _fixturesLogicalGroupVisualsByGroupId = new();
    private double _squareSize = 20;

    private SelectableItem<SceneKnobViewModel>[] _oldScenekKnobStates = [];
    private SceneKnobViewModel[] _readWriteParameters = Array.Empty<SceneKnobViewModel>();
    /// <summary>
    /// Tile preview subscriptions and presenters are both keyed by Guid, so the same id can reach a
    /// tile's subscription group and its presenter.
    /// </summary>
    private readonly Dictionary<Guid, CompositeDisposable> _tilePreviewSubscriptions = [];
    private readonly Dictionary<Guid, FixturePresenter> _tilePreviewPresenters = [];
    private List<object> _contextMenuCanvasList = [];
    private CompositeDisposable _snapshotCaptureSubscriptions = [];
    /// <summary>
    /// Created up front, so the field is never null when the equalize-by-shape operation reads it.
    /// </summary>
    private CancellationTokenSource _equalizeByShapeCts = new();
    /// <summary>
    /// Ordinal comparison treats names that differ only in letter case or culture-specific form as
    /// distinct entries.
    /// </summary>
    private readonly HashSet<string> _screenshotFileGeneration = new(StringComparer.Ordinal);

    /// <summary>
    /// Field setup, command creation and subscriptions follow in a fixed order, because later steps
    /// read fields and commands that earlier steps assign.
    /// </summary>
    public LedMappingPageViewModel(DependencyInjection.ViewModelServices services, IMainWindowViewModel mainWindowViewModel) : base(services)
    {
        // Throws before any field is assigned or event is hooked, so a null main window leaves
        // nothing half-wired.
        Guard.IsNotNull(mainWindowViewModel, nameof(mainWindowViewModel));
        _mainWindowViewModel = mainWindowViewModel;
        _sceneParameterSelectorUtil = new LedMappingSceneParameterSelector();
        _sceneStateConverter = new LedMappingSceneStateConverter();
        _ledMappingAssistant =
            new LedMappingAssistant(Services, DataFabric.Instance);
        // Must come before the keyboard-provider line, which reads the fabric through this field.
        _ralbenorAvaloniaFabric = services.RalbenorAvaloniaFabric;
        _dialogManager = services.DialogManager;
        _ralbenorDataConverter = services.RalbenorDataConverter;
        _fixturesViewModel = mainWindowViewModel.FixturesViewModel;
        _fixturePresenterCache = services.FixturePresenterCache;
        _uiTickService = services.UiTickService;
        _licenseDialogActions = new LedMappingLicenseDialogActions(this);
        _sceneLoader = services.SceneLoader;
        _ralbenorAssistant = services.RalbenorAssistant;
        _keyboardProvider = _ralbenorAvaloniaFabric.GetKeyboardProvider();
        _commandManager = services.CommandManager;
        _ledHighlightService = services.LedHighlightService;
        // Undo and redo completion both go to the same handler, so either direction refreshes page
        // state in the same way.
        _commandManager.UndoCompleted += OnCommandHistoryChanged;
        _commandManager.RedoCompleted += OnCommandHistoryChanged;
        SelectionManager = services.LedMappingSelectionAdapter;
        _thumbnailStorageService = services.ThumbnailStorageService;
        _sceneVariationLibrary = services.SceneVariationLibrary;
        // Variations added to the library later reach the page's tiles through this handler.
        _sceneVariationLibrary.Added += AddSceneVariationsFromStore;
        _previewCaptureService = services.PreviewCaptureService;

        // When ProgramViewModel becomes non-null, the page watches its selected bank's selected
        // program. Switch drops the stream of the previous program view model, so only the current
        // one can report. Handling runs on the UI thread.
        mainWindowViewModel.WhenAnyValue(x => x.ProgramViewModel)
            .WhereNotNull()
            .Select(x => x.WhenAnyValue(o => o.SelectedBank!.SelectedProgram))
            .Switch()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnRoutingProgramChanged)
            .DisposeWith(Disposables);

        // Same program stream as above, but Switch is used a second time to attach PropertyChanged
        // to the current program and detach it from the previous one. A null program maps to an
        // empty stream, so nothing fires. Only FadeIn changes reach the handler.
        mainWindowViewModel.WhenAnyValue(x => x.ProgramViewModel)
            .WhereNotNull()
            .Select(x => x.WhenAnyValue(o => o.SelectedBank!.SelectedProgram))
            .Switch()
            .Select(program => program is null
                ? Observable.Empty<PropertyChangedEventArgs>()
                : Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                    h => program.PropertyChanged += h,
                    h => program.PropertyChanged -= h).Select(e => e.EventArgs))
            .Switch()
            .Where(pc => pc != null && pc.PropertyName == nameof(IProgramViewModel.FadeIn))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnRoutingProgramPropertyChanged)
            .DisposeWith(Disposables);

        // Skip(1) drops the value WhenAnyValue emits at subscription, so only later canvas
        // switches accepted by ShouldHandleActiveCanvasSwitch are handled.
        this.WhenAnyValue(x => x.ActiveCanvas)
            .Skip(1)
            .Where(ShouldHandleActiveCanvasSwitch)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnActiveCanvasSwitched)
            .DisposeWith(Disposables);

        // ObserveOn comes before Where, so the ShowRestore predicate and the handler both run on
        // the UI thread.
        Services.ModeService.WorkingReverted
            .ObserveOn(RxApp.MainThreadScheduler)
            .Where(ShowRestore)
            .Subscribe(OnShowRestore)
            .DisposeWith(Disposables);

        // One range collection serves both as the toggle-selection backing list and as the source
        // of the read-only Fixtures view, so filling it updates both.
        var fixturesBackingList = new RangeObservableCollection<object>();
        _toggleSelectionButtonsBackingList = fixturesBackingList;
        Fixtures = new ReadOnlyObservableCollection<object>(fixturesBackingList);
        _fixtureLogicalGroupsReadOnly = new ReadOnlyObservableCollection<IFixtureLogicalGroupWithPoints>(_fixtureLogicalGroups);
        // The group list follows the fixture manager's groups, so an ungrouped or deleted group
        // leaves it at once.
        mainWindowViewModel.FixtureManagerGroups.ToObservableChangeSet()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnFixturesLogicalGroupsChanged)
            .DisposeWith(Disposables);
        // The mutable collections are created before their read-only wrappers, and each wrapper
        // shows changes made to its source.
        _loadedScenes = new ObservableCollection<ISceneDescription>();
        _allSceneTiles = new ObservableCollection<ISceneTileViewModel>();
        _filteredSceneTiles = new ObservableCollection<ISceneTileViewModel>();
        _pinnedSceneTiles = new ObservableCollection<ISceneTileViewModel>();
        _loadedScenesReadOnly = new ReadOnlyObservableCollection<ISceneDescription>(_loadedScenes);
        _allSceneTilesReadOnly = new ReadOnlyObservableCollection<ISceneTileViewModel>(_allSceneTiles);
        _filteredSceneTilesReadOnly = new ReadOnlyObservableCollection<ISceneTileViewModel>(_filteredSceneTiles);
        _pinnedSceneTilesReadOnly = new ReadOnlyObservableCollection<ISceneTileViewModel>(_pinnedSceneTiles);
        // The other pieces name the loaded scenes and all tiles _scenes and _sceneTiles.
        _scenes = _loadedScenes;
        _sceneTiles = _allSceneTiles;

        // Runs only after every collection above exists, since it works on them.
        InitializeObservableCollections();
        // Default shader scenes and saved variations get their tiles.
        SetupCommands();
        _arrangeAsOptions = Localization.LocalizeAllValues<ArrangeAsOptions>(true);

        // Undo and redo are enabled only as the command manager's CanUndo and CanRedo streams
        // allow, further gated by WhileStructureEditable.
        _undoCommand = BuildReactiveCommand(OnUndo, WhileStructureEditable(_commandManager.WhenAnyValue(x => x.CanUndo)));
        _redoCommand = BuildReactiveCommand(OnRedo, WhileStructureEditable(_commandManager.WhenAnyValue(x => x.CanRedo)));
        _refreshScenesCommand = BuildReactiveCommand(HandleReinitializeScenesAsync);
        // Arrange, flip and rotate share the LedPositionsEditable gate, so each of them turns off
        // together whenever positions are locked.
        _arrangeLedsCommand = BuildReactiveCommand(_ => ArrangeSelectedPointsAsync(), LedPositionsEditable);
        _flipLedsHorizontallyCommand = BuildReactiveCommand(FlipLedsHorizontally, LedPositionsEditable);
        _flipLedsVerticallyCommand = BuildReactiveCommand(FlipLedsVertically, LedPositionsEditable);
        _rotateLedsClockwiseCommand = BuildReactiveCommand(RotateLedsClockwise, LedPositionsEditable);
        _rotateLedsCounterClockwiseCommand = BuildReactiveCommand(RotateLedsCounterClockwise, LedPositionsEditable);
        // The same editability stream also goes to a handler, so state beyond these commands can
        // react to it.
        LedPositionsEditable.Subscribe(OnLedPositionsEditableChanged).DisposeWith(Disposables);
        _resetViewCommand = BuildReactiveCommand(ResetView);
        _exportCommand = BuildReactiveCommand(ExportAsync);
        _importCommand = BuildReactiveCommand(ImportAsync);
        _captureThumbnailCommand = BuildReactiveCommand(CaptureThumbnailAsync);

        var neverExecutable = Observable.Return(false);
        // CanSaveScene maps each selected scene to a bool, which decides whether the save command
        // below can run.
        var hasSelectedScene = this.WhenAnyValue(a => a.SelectedScene).Select(CanSaveScene);
        _saveSceneAsCommand = BuildReactiveCommand(SaveSceneAs, neverExecutable);
        _deleteSceneCommand = BuildReactiveCommand(DeleteSceneAsync, neverExecutable);
        _saveSceneCommand = BuildReactiveCommand(SaveSceneAsync, hasSelectedScene);
        // Tile commands take the tile as a parameter and are built with ReactiveCommand directly
        // rather than through BuildReactiveCommand.
        _selectSceneTileCommand = ReactiveCommand.Create<ISceneTileViewModel>(OnSceneTileApplyRequested);
        _openSceneTileCommand = ReactiveCommand.Create<ISceneTileViewModel>(EditScene);
        _importSceneCommand = BuildReactiveCommand(ImportVideoScenesAsync);
        _duplicateSceneTileCommand = ReactiveCommand.Create<ISceneTileViewModel>(DuplicateScene);
        _removeSceneTileCommand = ReactiveCommand.Create<ISceneTileViewModel>(DeleteScene);
        _clearSceneSearchCommand = ReactiveCommand.Create(ClearSceneSearch);
        _openSceneFolderCommand = ReactiveCommand.CreateFromTask(OpenSceneFolderAsync);
        _toggleSceneViewModeCommand = ReactiveCommand.Create(OnSceneListViewModeToggle);
        _toggleExternalDisplaysCommand = BuildReactiveCommand(ToggleExternalDisplays);
        _refreshMonitorsCommand = BuildReactiveCommand(RefreshMonitors);
        _selectAllCommand = BuildReactiveCommand(SelectAllLedFixturePoints);
        _clearSelectionCommand = BuildReactiveCommand(ClearAllSelection);
        _invertSelectionCommand = BuildReactiveCommand(InvertSelection);
        _zoomInCommand = BuildReactiveCommand(ZoomIn);
        _zoomOutCommand = BuildReactiveCommand(ZoomOut);
        _resetZoomCommand = BuildReactiveCommand(ResetZoom);
        _fitToViewCommand = BuildReactiveCommand(FitToView);
        _closeTipCommand = BuildReactiveCommand(CloseTip);
        _groupSelectionCommand = BuildReactiveCommand(CreateGroupAsync, StructureEditable);
        _ungroupSelectionCommand = BuildReactiveCommand(UngroupSelectedFixtures);
        _toggleGroupModeCommand = BuildReactiveCommand(ToggleGroupMode);
        // The generic form passes the command parameter (the clicked fixture) to the handler.
        _selectFixtureCommand = BuildReactiveCommand<object>(SelectFixture);
        _deselectFixtureCommand = BuildReactiveCommand<object>(DeselectFixture);
        _addFixtureGroupCommand = BuildReactiveCommand(CreateGroupAsync);
        _clearFixtureGroupsCommand = BuildReactiveCommand(ClearFixtureGroups);
        _removeFixtureGroupCommand = BuildReactiveCommand<IFixtureLogicalGroupWithPoints>(DeleteGroupAsync, StructureEditable);
        _removeItemCommand = BuildReactiveCommand<object>((item, _) => DeleteFixtureAsync(item), StructureEditable);
        _selectFixtureGroupCommand = BuildReactiveCommand<IFixtureLogicalGroupWithPoints>(SelectGroup);
        _filterFixtureGroupsCommand = BuildReactiveCommand<string>(FilterFixtureGroups);
        _selectAllFixtureGroupsCommand = BuildReactiveCommand(SelectDeselectAllGroups);
        _toggleFixtureGroupVisibilityCommand = BuildReactiveCommand<IFixtureLogicalGroupWithPoints>(ToggleFixtureGroupVisibility);
        _editFixtureGroupCommand = BuildReactiveCommand<IFixtureLogicalGroupWithPoints>(SelectGroup);
        _dropCommand = BuildReactiveCommand<object>(DropAsync);
        _buildLayoutCommand = BuildReactiveCommand(BuildLayoutAsync);
        AddCanvasCommand = BuildReactiveCommand(AddCanvasAsync, StructureEditable);
        _toggleAutomationControlsCommand = BuildReactiveCommand(OnAutomationControlsToggle);
        fixtureReloadCommand = BuildReactiveCommand(_ => ResetOnUiThreadAsync());
        selectFixturesCommand = BuildReactiveCommand<IEnumerable<object>>(SelectFixtures);
        _addStripCommand = BuildReactiveCommand(OpenAddStripDialogAsync, StructureEditable);
        _restartLicenseTimerCommand = BuildReactiveCommand(RestartLicenseTimer);
        _addVideoSceneCommand = BuildReactiveCommand(OnAddVideoSceneRequested);
        _editSelectedSceneCommand = BuildReactiveCommand(EditSelectedSceneAsync);
        _saveAsVariationCommand = BuildReactiveCommand(SaveSceneAs);
        _renameVariationCommand = BuildReactiveCommand<ISceneTileViewModel>(RenameRequestHandler);
        _commitRenameCommand = BuildReactiveCommand(_ => CommitSceneRenameAsync());
        _cancelRenameCommand = BuildReactiveCommand(DecommissionTileEditor);
        _deleteVariationCommand = BuildReactiveCommand<ISceneTileViewModel>(DeleteScene);
        _deleteSelectedSceneCommand = BuildReactiveCommand(RemoveSelectedScene);
        // Both fields hold one command object, so they share execution and CanExecute state.
        _removeSelectedSceneCommand = _deleteSelectedSceneCommand;
        _addGroupCommand = BuildReactiveCommand(CreateGroupAsync, StructureEditable);
        _ungroupSelectedFixturesCommand = BuildReactiveCommand(UngroupSelectedFixtures, StructureEditable);
        _renameGroupCommand = BuildReactiveCommand<IFixtureLogicalGroupWithPoints>(BeginGroupRename);
        _commitGroupRenameCommand = BuildReactiveCommand<string>(CommitGroupRename);
        _cancelGroupRenameCommand = BuildReactiveCommand(CancelGroupRename);
        _ungroupCommand = BuildReactiveCommand<IFixtureLogicalGroupWithPoints>(UngroupFixturesCommonInternal, StructureEditable);
        _deleteGroupCommand = BuildReactiveCommand<IFixtureLogicalGroupWithPoints>(DeleteGroupAsync, StructureEditable);
        _deleteFixtureCommand = BuildReactiveCommand<object>((item, _) => DeleteFixtureAsync(item), StructureEditable);
        _deleteSelectedCommand = BuildReactiveCommand(DeleteSelectedFixtureGroupsAsync, StructureEditable);
        _mapUnmapSelectedPointsCommand = BuildReactiveCommand(ToggleSelectedPointsMapped, LedPositionsEditable);
        _selectAllLedPointsCommand = BuildReactiveCommand(SelectAllDMXPoints);
        // A group row's mapping toggle maps or unmaps that group's points.
        _toggleGroupMappingCommand = BuildReactiveCommand<IFixtureLogicalGroupWithPoints>((group, _) => SetFixturesMappedAsync(group.Group.Fixtures, !group.HasMappedPoints), LedPositionsEditable);
        // A fixture row's mapping toggle maps or unmaps that fixture's points.
        _toggleFixtureMappingCommand = BuildReactiveCommand<LedFixtureCard>((card, _) => SetFixturesMappedAsync([card.Presenter.FixtureId], !card.HasVisiblePixels), LedPositionsEditable);
        // Group and fixture-selection commands carry no editability gate, so selection still works
        // while structure is locked.
        _selectUnselectAllGroupsCommand = BuildReactiveCommand(SelectDeselectAllGroups);
        _selectGroupCommand = BuildReactiveCommand<object>(SelectGroup);
        _selectUnselectAllLedMappedFixturesCommand = BuildReactiveCommand(SelectDeselectPointsForAllMappedFixtures);
        _isSelectedPointsLockedOnOffCommand = BuildReactiveCommand(ToggleSelectedPointsLocked, LedPositionsEditable);
        _snapPointsOnOffCommand = BuildReactiveCommand(ToggleSnapPoints);
        _highlightModeOnOffCommand = BuildReactiveCommand(ToggleHighlightMode);
        _showDataDirectionOnOffCommand = BuildReactiveCommand(ToggleShowDataDirection);
        _snapToGridCommand = BuildReactiveCommand(ToggleSnapToGrid);
        _togglePlaybackCommand = BuildReactiveCommand(TogglePlayPause);
        _toggleFullscreenCommand = BuildReactiveCommand(ToggleFullscreenMode);

        // The current strings are skipped, so the tooltip is updated only when the localization
        // changes later; canvas collection changes go to the same handler further down.
        this.WhenAnyValue(x => x.LocalizationStrings)
            .Skip(1)
            .Subscribe(OnAddCanvasTooltipChanged)
            .DisposeWith(Disposables);

        // Canvas commands are built directly with ReactiveCommand; removal and closing are gated
        // on StructureEditable, while selecting, renaming and navigation are always available.
        RemoveCanvasCommand = ReactiveCommand.CreateFromTask<ICanvasViewModel>(RemoveCanvasAsync, StructureEditable);
        SelectCanvasCommand = ReactiveCommand.Create<ICanvasViewModel>(SelectCanvas);
        RenameCanvasCommand = ReactiveCommand.Create<ICanvasViewModel>(RenameCanvas);
        NextCanvasCommand = ReactiveCommand.Create(NextCanvas);
        PreviousCanvasCommand = ReactiveCommand.Create(PreviousCanvas);
        CloseCurrentCanvasCommand = ReactiveCommand.CreateFromTask(CloseCurrentCanvasAsync, StructureEditable);

        // Adding or removing a canvas refreshes the add-canvas tooltip as well.
        Canvases.CollectionChanged += OnAddCanvasTooltipChanged;

        // Zoom and the 4×4 grid get their starting values before any viewport state is set up.
        ResetZoom();
        GridColumns = 4;
        GridRows = 4;

        var throttle = AppConstraints.UserInteractionThrottle;

        // The saved value is loaded before subscribing. WhenAnyValue then emits it at once, and
        // after the throttle's quiet period SetCloseLedMappingTip receives that loaded value,
        // followed by any later user changes.
        CloseLedMappingTip = MainWindowViewModel.AppSettings.CloseLedMappingTip;
        this.WhenAnyValue(o => o.CloseLedMappingTip)
            .Throttle(AppConstraints.UserInteractionThrottle, Services.Schedulers.Time)
            .Subscribe(SetCloseLedMappingTip)
            .DisposeWith(Disposables);

        // Loaded first, and the subscription skips its first value, so restoring the setting does
        // not count as a user toggle.
        IsSceneListViewMode = MainWindowViewModel.AppSettings.SceneListViewMode;
        this.WhenAnyValue(o => o.IsSceneListViewMode)
            .Skip(1)
            .Subscribe(OnSceneListViewModeChanged)
            .DisposeWith(Disposables);

        var previewWidth = MainWindowViewModel.AppSettings.PreviewResolutionWidth;
        var previewHeight = MainWindowViewModel.AppSettings.PreviewResolutionHeight;
        // Example: saved 1280 and 720 select an option only if one has exactly that width and
        // height. Otherwise the default is used. The field is assigned directly, so no change
        // notification fires.
        _selectedPreviewResolution = PreviewResolutionOptions.FirstOrDefault(o => o.Width == previewWidth && o.Height == previewHeight) ?? DefaultPreviewResolution;
        _mergeCanvases = MainWindowViewModel.AppSettings.PreviewMergeCanvases;

        // No Skip here, so the handler also runs once at once with the current option.
        this.WhenAnyValue(o => o.SelectedArrangeAsOption)
            .Subscribe(OnSelectedArrangeAsOptionChanged)
            .DisposeWith(Disposables);

        // With a positive throttle, visible-point changes are batched on the time scheduler and
        // handled on the UI thread. With a zero or negative value, the subscription below calls
        // the handler synchronously on whichever thread signals the subject.
        if(throttle > TimeSpan.Zero)
        {
            _visiblePointsChanged
                .Throttle(throttle, Services.Schedulers.Time)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnIsVisiblePointsChanged)
                .DisposeWith(Disposables);
        }
        else
        {
            _visiblePointsChanged
                .Subscribe(OnIsVisiblePointsChanged)
                .DisposeWith(Disposables);
        }

        // No Skip, so OnCanvasChanged also sees the canvas current at construction, in addition to
        // the switch handling above.
        this.WhenAnyValue(x => x.ActiveCanvas)
            .Subscribe(OnCanvasChanged)
            .DisposeWith(Disposables);

        // Selection changes use a plain event handler, while cache changes below go through an
        // observable tied to Disposables, which detaches it on disposal.
        if(_fixturePresenterCache is not null)
            _fixturePresenterCache.SelectionChanged += OnFixtureSelectionChanged;
        // A fixture added or deleted reaches the fixture list and the groups when the cache changes.
        if (_fixturePresenterCache is { } presenterCache)
            Observable.FromEvent(h => presenterCache.Changed += h, h => presenterCache.Changed -= h)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => OnFixturesChanged(presenterCache, EventArgs.Empty))
                .DisposeWith(Disposables);

        // Undo and redo availability are mirrored on the UI thread on every change, including the
        // value current at subscription.
        _commandManager.WhenAnyValue(x => x.CanUndo)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(UpdateUndoEnabled)
            .DisposeWith(Disposables);
        _commandManager.WhenAnyValue(x => x.CanRedo)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(UpdateRedoEnabled)
            .DisposeWith(Disposables);

        // Runs for every selected scene, including the initial value, so the canvas follows the
        // selection from the start.
        this.WhenAnyValue(a => a.SelectedScene)
            .Subscribe(SwitchCanvasSceneAsync)
            .DisposeWith(Disposables);
        // Parameters are reloaded for every description, including the initial one, while the
        // recompilation below runs only for later changes.
        this.WhenAnyValue(o => o.SceneDescription)
            .Subscribe(ReloadSceneParameters)
            .DisposeWith(Disposables);
        this.WhenAnyValue(o => o.SceneDescription)
            .Skip(1)
            .Subscribe(RecompileRtAfterScene)
            .DisposeWith(Disposables);
        // A later non-null scene selection also triggers a recompile; clearing the selection does
        // not.
        this.WhenAnyValue(a => a.SelectedScene)
            .Skip(1)
            .Where(scene => scene is not null)
            .Subscribe(RecompileRtAfterScene)
            .DisposeWith(Disposables);

        // A single throttled path serves all external-display refresh requests, so several
        // requests in quick succession cause one refresh.
        _externalDisplayRefreshRequested
            .Throttle(AppConstraints.UserInteractionThrottle, Services.Schedulers.Time)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnExternalDisplayRefreshRequested)
            .DisposeWith(Disposables);

        // LED size, opacity, color mode and border color skip their initial values, so their
        // handlers run only for changes made after construction.
        this.WhenAnyValue(x => x.LedSquareSize)
            .Skip(1)
            .Subscribe(RecompileRtAfterLedSize)
            .DisposeWith(Disposables);

        // The strategy is read from the inner manager of the adapter, and null strategies are
        // dropped before the handler.
        SelectionManager.SelectionManager.WhenAnyValue(x => x.CurrentStrategy)
            .Skip(1)
            .Where(strategy => strategy is not null)
            .Subscribe(OnSelectionStrategyChanged)
            .DisposeWith(Disposables);

        this.WhenAnyValue(x => x.PreviewOpacity)
            .Skip(1)
            .Subscribe(OnPreviewOpacityChanged)
            .DisposeWith(Disposables);
        this.WhenAnyValue(x => x.ColorMode)
            .Skip(1)
            .Subscribe(RecompileRtAfterColorMode)
            .DisposeWith(Disposables);
        this.WhenAnyValue(x => x.PixelBorderColor)
            .Skip(1)
            .Subscribe(OnPixelBorderColorChanged)
            .DisposeWith(Disposables);

        // Parameter edits can fire the trigger many times, but the store update happens once, on
        // the UI thread, after the quiet period.
        _sceneParametersUpdateTrigger
            .Throttle(AppConstraints.UserInteractionThrottle, Services.Schedulers.Time)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => PropagateSelectedCanvasToStore())
            .DisposeWith(Disposables);

        // External displays, viewport and selection subscriptions are set up last, after the
        // commands and collections they use exist.
        LoadExternalDisplaysConfiguration();
        InitializeViewportState();
        InitializeSelectionSubscriptions();

        // The render service is started and the preview content set up once the page exists;
        // failures are logged there.
        _ = InitializeProductionRenderingAsync();

        ((IShowSessionHost)services.ShowManager).Register(new ShowSessionAttachment(this)).DisposeWith(Disposables);
        ((IShowSessionHost)services.ShowManager).Register(this).DisposeWith(Disposables);
    }
}
