/*
 * Declares the state shared by the LED mapping page view model's handlers, and gives each service
 * several alias properties that all read one backing field, so every name sees the same instance.
 * The render service aliases read _multiCanvasRenderService on each access; only
 * _productionRenderService can also set it, after which every alias returns the new service. The
 * store aliases go to Services.ConfigurationStore on each read instead of keeping a copy. Flags
 * here steer the handlers: _suppressCanvasPropertyBinding stops incoming grid sizes from being
 * applied and canvas values from going into the show, _suppressPreviewOpacityBinding stops opacity
 * from reaching the canvas, and _isLoadingCanvases makes the active-scene canvas check fail.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Commands.Core;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Data.ViewModels;
using RALBENOR.Models.LedMapping;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Services;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.Selectors;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>
/// Fields that the other pieces use but that no piece declares, under the names those pieces use.
/// Where a piece names a service or a field that another piece already holds under another name,
/// the name here reads that one.
/// </summary>
public sealed partial class LedMappingPageViewModel
{
    // The canvas render service, named by the pieces after what each uses it for.
    private IMultiCanvasRenderService _productionRenderService
    {
        // Reads and writes the single field behind all the render service names, so a service
        // assigned here is what _canvasManager, _renderService and every other alias return next.
        get => _multiCanvasRenderService;
        set => _multiCanvasRenderService = value;
    }
    /// <summary>
    /// Getter-only alias with no cached copy: it returns whatever _multiCanvasRenderService holds
    /// at the moment of the call, including null while that field is still unset.
    /// </summary>
    private IMultiCanvasRenderService _canvasManager => _multiCanvasRenderService;
    private IMultiCanvasRenderService _canvasSourceService => _multiCanvasRenderService;
    private IMultiCanvasRenderService _renderService => _multiCanvasRenderService;
    private IMultiCanvasRenderService _renderingController => _multiCanvasRenderService;
    private IMultiCanvasRenderService _renderEngine => _multiCanvasRenderService;
    private IMultiCanvasRenderService multiCanvasRenderService => _multiCanvasRenderService;

    // The show's configuration store.
    private IConfigurationStore _store => Services.ConfigurationStore;
    /// <summary>
    /// Each store alias evaluates Services.ConfigurationStore on every access, so if Services hands
    /// out another store, these names follow it without any reassignment.
    /// </summary>
    private IConfigurationStore _sessionStore => Services.ConfigurationStore;
    private IConfigurationStore _showSessionStore => Services.ConfigurationStore;

    // The undoable command manager.
    private ICommandManager _commandOrchestrator => _commandManager;
    /// <summary>
    /// Both command aliases return _commandManager, the same manager that OnUndo and OnRedo call
    /// without awaiting the returned task.
    /// </summary>
    private ICommandManager _commandRunner => _commandManager;

    /// <summary>
    /// Read-only forwards to _fixturePresenterCache; none of the presenter cache aliases can
    /// replace the cache.
    /// </summary>
    private IFixturePresenterCache _presenterCache => _fixturePresenterCache;
    private IFixturePresenterCache fixturePresenterCache => _fixturePresenterCache;

    /// <summary>
    /// The pixel and fixture selection the canvas shows is held by the presenter cache.
    /// </summary>
    private IFixturePresenterCache CanvasControl => _fixturePresenterCache;

    // Scene thumbnails on disk.
    private IThumbnailStorageService _sceneThumbnailProvider => _thumbnailStorageService;

    /// <summary>
    /// The LED-mapped fixtures by fixture id.
    /// </summary>
    private readonly Dictionary<Guid, FixturePresenter> ledMappedFixtures = new();


    // The scene library and its tiles.
    private ObservableCollection<ISceneTileViewModel> sceneTiles => _sceneTiles;

    private IRalbenorAssistant _ralbenorAssistant
    {
        // The getter casts with as, so it yields null when the held _assistant does not implement
        // IRalbenorAssistant; an IRalbenorAssistant stored through the setter comes back as the
        // same reference.
        get => _assistant as IRalbenorAssistant;
        set => _assistant = value;
    }

    /// <summary>
    /// Forwards both ways, so setting either name changes the selector the other name reads.
    /// </summary>
    private ILedMappingSceneParameterSelector _sceneParameterSelectorUtil
    {
        get => _sceneParameterSelector;
        set => _sceneParameterSelector = value;
    }

    /// <summary>
    /// Writable alias whose get and set go straight through to _ledMappingLicenseDialogActions.
    /// </summary>
    private ILedMappingLicenseDialogActions _licenseDialogActions
    {
        get => _ledMappingLicenseDialogActions;
        set => _ledMappingLicenseDialogActions = value;
    }

    /// <summary>
    /// Removing canvases shares the page's limit for operations that must not hang it.
    /// </summary>
    private static TimeSpan _canvasRemovalTimeout => _operationTimeout;

    // Scene and group lists, built in the constructor.
    private ObservableCollection<ISceneDescription> _loadedScenes;
    /// <summary>
    /// ReadOnlyObservableCollection offers no Add or Remove, so these fields can be handed to
    /// callers without letting them change the list.
    /// </summary>
    private ReadOnlyObservableCollection<ISceneDescription> _loadedScenesReadOnly;
    private ObservableCollection<ISceneTileViewModel> _allSceneTiles;
    private ReadOnlyObservableCollection<ISceneTileViewModel> _allSceneTilesReadOnly;
    private ObservableCollection<ISceneTileViewModel> _filteredSceneTiles;
    private ReadOnlyObservableCollection<ISceneTileViewModel> _filteredSceneTilesReadOnly;
    private ObservableCollection<ISceneTileViewModel> _pinnedSceneTiles;
    private ReadOnlyObservableCollection<ISceneTileViewModel> _pinnedSceneTilesReadOnly;
    private ReadOnlyObservableCollection<ISceneTileViewModel> _defaultScenes;
    private ReadOnlyObservableCollection<ISceneTileViewModel> _customScenes;
    private ReadOnlyObservableCollection<ISceneTileViewModel> _videoScenes;
    private ReadOnlyObservableCollection<IFixtureLogicalGroupWithPoints> _fixtureLogicalGroupsReadOnly;
    private RangeObservableCollection<object> _toggleSelectionButtonsBackingList;

    // Commands built in the constructor.
    private ICommand _refreshScenesCommand;
    private ICommand _arrangeLedsCommand;
    private ICommand _flipLedsHorizontallyCommand;
    private ICommand _flipLedsVerticallyCommand;
    private ICommand _rotateLedsClockwiseCommand;
    private ICommand _rotateLedsCounterClockwiseCommand;
    private ICommand _exportCommand;
    private ICommand _importCommand;
    private ICommand _captureThumbnailCommand;
    private ICommand _saveSceneAsCommand;
    private ICommand _deleteSceneCommand;
    private ICommand _saveSceneCommand;
    private ICommand _selectSceneCommand;
    private ICommand _selectSceneTileCommand;
    private ICommand _openSceneTileCommand;
    private ICommand _importSceneCommand;
    private ICommand _duplicateSceneTileCommand;
    private ICommand _removeSceneTileCommand;
    private ICommand _clearSceneSearchCommand;
    private ICommand _openSceneFolderCommand;
    private ICommand _toggleSceneViewModeCommand;
    private ICommand _toggleExternalDisplaysCommand;
    private ICommand _clearSelectionCommand;
    private ICommand _invertSelectionCommand;
    private ICommand _resetZoomCommand;
    private ICommand _fitToViewCommand;
    private ICommand _closeTipCommand;
    private ICommand _groupSelectionCommand;
    private ICommand _ungroupSelectionCommand;
    private ICommand _toggleGroupModeCommand;
    private ICommand _selectFixtureCommand;
    private ICommand _deselectFixtureCommand;
    private ICommand _addFixtureGroupCommand;
    private ICommand _clearFixtureGroupsCommand;
    private ICommand _removeFixtureGroupCommand;
    private ICommand _removeItemCommand;
    private ICommand _selectFixtureGroupCommand;
    private ICommand _filterFixtureGroupsCommand;
    private ICommand _selectAllFixtureGroupsCommand;
    private ICommand _toggleFixtureGroupVisibilityCommand;
    private ICommand _editFixtureGroupCommand;
    private ICommand _dropCommand;
    private ICommand _buildLayoutCommand;
    private ICommand _applyArrangementCommand;
    private ICommand _applyNoneArrangementCommand;
    private ICommand _applyLineArrangementCommand;
    private ICommand _applyCircleArrangementCommand;
    private ICommand _applyGridArrangementCommand;
    /// <summary>
    /// Typed as ReactiveCommand&lt;Unit, Unit&gt; instead of ICommand, unlike the other commands
    /// here, so code can use the ReactiveUI command members such as IsExecuting or
    /// ThrownExceptions.
    /// </summary>
    private ReactiveCommand<Unit, Unit> _cancelRenameCommand;
    private ReactiveCommand<Unit, Unit> _commitRenameCommand;

    // Loading and suppression flags.
    private bool _isLoadingCanvases;
    private bool _isFullyInitialized;
    private bool _isProgrammaticChange;
    private bool _canvasReloadPending;
    private bool _pendingCanvasesReload;
    /// <summary>
    /// When set, ApplyGridSizeOnActiveCanvas returns at once, while RecompileRtAfterLedSize and
    /// ApplyOpacityOnActiveCanvas still reapply arrangements but skip PropagateCanvasToStore, so
    /// values read back from canvas state are not written to the show again.
    /// </summary>
    private bool _suppressCanvasPropertyBinding;
    /// <summary>
    /// Checked first in ApplyOpacityOnActiveCanvas: while true, an opacity change neither reaches
    /// the active CanvasViewModel nor triggers a reapply or a store write.
    /// </summary>
    private bool _suppressPreviewOpacityBinding;
    private bool _suppressWatchStore;
    private Guid? _lastLoadedRhiCanvasId;
    private bool _previewMergeCanvases;

    // State behind the page's properties.
    private bool _isSceneParametersVisible;
    private bool _undoEnabled;
    private bool _redoEnabled;
    private bool _mergeCanvases;
    private IPointArrangerControlViewModel? _arrangerViewModel;
    private IDisposable? _arrangerPathSubscription;
    private ArrangementPath? _currentArrangementPath;
    /// <summary>
    /// The global:: prefix is needed because inside namespace RALBENOR a bare Avalonia would
    /// resolve to the RALBENOR.Avalonia namespace, not to the UI library.
    /// </summary>
    private global::Avalonia.Rect _canvasBounds;
    private ISceneTileViewModel? _editingTile;
    private string? _editingName;
    private long _pixelStoreVersion;
    private IBrush? _cachedBorderBrush;
    private uint _cachedBrushColorValue;
    private uint[]? _perPixelBorderColors;
    private long _previewFrameVersion;
    private MonitorInfo _selectedExternalMonitor;
    private Action<WriteableBitmap> _onPreviewFrameReady;
    /// <summary>
    /// A HashSet, so selecting the same pixel index twice stores it once; the field is not
    /// readonly, so the whole set can be replaced.
    /// </summary>
    private HashSet<int> _selectedPixelIndices = new();
    private readonly Dictionary<SceneKnobViewModel, object> _sceneParameterValues = new();
    /// <summary>
    /// Lock objects are readonly, so every lock statement on one of them always uses the same
    /// instance.
    /// </summary>
    private readonly object _fixtureSubscriptionsLock = new();
    private readonly object _pendingKnobEditsLock = new();

    // Subscriptions and signals.
    private CompositeDisposable _logicalGroupSelectionSubscriptions = new();
    /// <summary>
    /// Once disposed, a CompositeDisposable disposes anything added to it immediately, so reusing
    /// one of these after disposal needs a fresh instance assigned to the field, which the
    /// non-readonly declarations allow.
    /// </summary>
    private CompositeDisposable _pixelStoreDisposables = new();
    private IDisposable? _backgroundOperation;
    private readonly Subject<Unit> _logicalGroupSelectionChanged = new();
    /// <summary>
    /// Plain subjects deliver a signal only to observers that are already subscribed when it is
    /// raised.
    /// </summary>
    private readonly Subject<Unit> _pixelsMappedSubject = new();
    private readonly Subject<Unit> _pixelsUnmappedSubject = new();
    /// <summary>
    /// Buffer size 1: a late subscriber first receives the most recent mapped or unmapped signal,
    /// and only that one, followed by any later signals.
    /// </summary>
    private readonly ReplaySubject<Unit> _pixelsMappedReplaySubject = new(1);
    private readonly ReplaySubject<Unit> _pixelsUnmappedReplaySubject = new(1);

    // Toolbar and sidebar state behind the page's properties (LedMappingPageViewModel.RenderingAndToolbar.cs).
    private bool _ledMappingContributorRegistered;
    // Analytics for LED size and preview opacity are sent on the first change only.
    private bool _ledSizeChangeReported;
    private bool _previewOpacityChangeReported;
    private IDisposable? _previewPollTimer;
    private bool _showAutomationControls;
    private bool _isSelectedPointsLockedEnabled;
    private bool _showDataDirection;
    private int _selectedPixelCount;
    /// <summary>
    /// Initialized to empty strings, so they are not null before their first assignment.
    /// </summary>
    private string _selectedPixelAddressRange = string.Empty;
    private string _selectedPixelPosition = string.Empty;
    private bool _snapPoints;
    private bool _snapToGrid;
    private bool _isFullscreenMode;
    private ICommand _toggleAutomationControlsCommand;
    private ICommand _isSelectedPointsLockedOnOffCommand;
    private ICommand _snapPointsOnOffCommand;
    private ICommand _highlightModeOnOffCommand;
    private ICommand _showDataDirectionOnOffCommand;
    private ICommand _snapToGridCommand;
    private ICommand _toggleFullscreenCommand;

    // Fixture cards, group lookup and scene knobs (LedMappingPageViewModel.Fixtures.cs).
    private readonly Dictionary<Guid, IFixturesLogicalGroupViewModel?> groupByFixtureId = new();
    /// <summary>
    /// Start as empty arrays, so code looping over the knobs before the first build sees zero items
    /// instead of null.
    /// </summary>
    private SelectableItem<SceneKnobViewModel>[] sceneParameterItems = [];
    private SceneKnobViewModel?[] sceneKnobs = [];
    // The scene the knobs were built for (the picked scene may already be another one while they are rebuilt).
    private string knobsSceneName = string.Empty;
    private ReadOnlyObservableCollection<object> fixtureCardsView;
    private ICommand fixtureReloadCommand;
    private ICommand selectFixturesCommand;
    private CompositeDisposable groupSubscriptions = new();
    private CompositeDisposable sceneParameterSubscriptions = new();
    private long lastPresenterVersion = -1;
    private int lastFixtureGroupHash;
    /// <summary>
    /// Keyed by fixture id, so this map holds at most one subscription per fixture.
    /// </summary>
    private readonly Dictionary<Guid, IDisposable> fixtureSubscriptions = new();
    private readonly List<object> changedPointList = new();
    private bool allowWithoutCanvas;
    private bool isReloadingScene;

    // Scene tiles, knob edits and the licence timer (LedMappingPageViewModel.SceneTiles.cs, .VariationsAndCanvasRemoval.cs, .Scenes.cs).
    private bool _ledMappingVisible;
    private ICommand _restartLicenseTimerCommand;
    /// <summary>
    /// Created with the page, so a token source already exists before the licence timer first
    /// starts.
    /// </summary>
    private CancellationTokenSource _licenseTimerCts = new();
    private bool _licenseTimerStarted;
    private ICommand _addVideoSceneCommand;
    private ICommand _editSelectedSceneCommand;
    private ICommand _saveAsVariationCommand;
    private ICommand _renameVariationCommand;
    private ICommand _deleteVariationCommand;
    private ICommand _deleteSelectedSceneCommand;
    /// <summary>
    /// The dictionary keys are unique, so each knob has at most one pending edit at a time;
    /// disposing an entry ends only its current debounce subscription.
    /// </summary>
    private readonly Dictionary<SceneKnobViewModel, PendingKnobEdit> _pendingKnobEdits = new();

    /// <summary>
    /// A knob edit in progress: the value before the first change of a burst and the debounce
    /// timer that ends the burst.
    /// </summary>
    private sealed class PendingKnobEdit : IDisposable
    {
        /// <summary>
        /// Captures the value from before the burst once; StartValue has no setter, so later
        /// changes in the same burst cannot move it.
        /// </summary>
        public PendingKnobEdit(object? startValue) => StartValue = startValue;

        public object? StartValue { get; }

        /// <summary>
        /// Settable, so the debounce timer it holds can be replaced; Dispose ends only the one held
        /// at that moment and does nothing when none is set.
        /// </summary>
        public IDisposable? Subscription { get; set; }

        public void Dispose() => Subscription?.Dispose();
    }

    // Scene and group commands (LedMappingPageViewModel.GroupsAndDrag.cs).
    private ICommand _removeSelectedSceneCommand;
    private ICommand _addGroupCommand;
    private ICommand _ungroupSelectedFixturesCommand;
    private ICommand _commitGroupRenameCommand;
    private ICommand _cancelGroupRenameCommand;
    private ICommand _deleteFixtureCommand;
    private ICommand _deleteSelectedCommand;

    // Mapping and selection commands (LedMappingPageViewModel.MonitorsAndSelection.cs).
    private bool _isMapUnmapEnabled;
    private ICommand _mapUnmapSelectedPointsCommand;
    private ICommand _selectAllLedPointsCommand;
    private ICommand _toggleGroupMappingCommand;
    private ICommand _toggleFixtureMappingCommand;
    private ICommand _selectUnselectAllGroupsCommand;
    private ICommand _selectGroupCommand;
    private ICommand _selectUnselectAllLedMappedFixturesCommand;

    // Grid size limits: the column and row range the grid arranger offers
    // (PathArrangementViewModel.ColumnRowCountMin/Max).
    private readonly uint _gridMin = 1;
    /// <summary>
    /// Both limits are uint, the same type as the column and row counts that
    /// ApplyGridSizeOnActiveCanvas writes to GridColumns and GridRows.
    /// </summary>
    private readonly uint _gridMax = 999;
}
