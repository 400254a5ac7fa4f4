/*
 * Holds the state of the LED mapping page's view model: injected services, busy and mode flags,
 * command instances, scene and overlay collections, and the canvas tab properties. Fields marked
 * [Reactive] get change-notifying properties from the ReactiveUI source generator, while plain
 * fields stay private and raise nothing by themselves. Scene tiles and overlay items are kept in
 * mutable collections, each paired with a read-only wrapper over the same instance. The canvas
 * members expose the canvas list, the active canvas and limits on adding or removing canvases.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Commands.Core;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Models.Enums;
using RALBENOR.Models.LedMapping;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Services;
using RALBENOR.Services;
using RALBENOR.Services.LedMapping;
using RALBENOR.Utils;
using RALBENOR.Utils.Converters;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.Selection;
using RALBENOR.Utils.Selectors;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, IAddStripAssistant, IGroupMultiSelectActions, IShowSessionParticipant
{
    #region Поля и приватные свойства

    private readonly ILedMappingAssistant _ledMappingAssistant;
    private readonly IRalbenorAvaloniaFabric _ralbenorAvaloniaFabric;
    /// <summary>
    /// Evaluated on every access rather than stored, so it always reflects the fabric's current
    /// store; if the fabric reference is null, the null-conditional yields null instead of
    /// throwing.
    /// </summary>
    private IConfigurationStore _configurationStore => _ralbenorAvaloniaFabric?.ConfigurationStore;
    private readonly IDialogManager _dialogManager;
    private readonly IRalbenorDataConverter _ralbenorDataConverter;
    private readonly IFixturesViewModel _fixturesViewModel;
    private readonly IFixturePresenterCache _fixturePresenterCache;
    private CanvasFixtureProjection _renderProjection;
    private readonly IUiTickService _uiTickService;
    private ILedMappingLicenseDialogActions _ledMappingLicenseDialogActions;
    private readonly ISceneLoader _sceneLoader;
    private IAssistant _assistant;
    private readonly IKeyboardProvider _keyboardProvider;
    private readonly ICommandManager _commandManager;
    private const int DefaultZoomPercent = 150;

    /// <summary>
    /// Starts as the shared empty array rather than null, so code that loops over it can run before
    /// any data is assigned.
    /// </summary>
    private (int Board, float X, float Y, LedPixelFlags Flags)[] _bypassMissingBitInfo = Array.Empty<(int Board, float X, float Y, LedPixelFlags Flags)>();
    /// <summary>
    /// Same empty-array start as the tuple array above, so length checks and loops are valid before
    /// the first assignment.
    /// </summary>
    private int[] _bypassMissingByBoard = Array.Empty<int>();
    private bool _bypassMissingNoBypassFlag;
    private double _previewViewportWidth;
    private double _previewViewportHeight;
    private bool _arePositionsLocked;
    private bool _confettiEnabled;
    private readonly IThumbnailStorageService _thumbnailStorageService;
    private readonly ISceneVariationLibrary _sceneVariationLibrary;
    private readonly IPreviewCaptureService _previewCaptureService;
    private IMultiCanvasRenderService _multiCanvasRenderService;
    private IContentSourceFactory _contentSourceFactory;
    private readonly ILedHighlightService _ledHighlightService;
    /// <summary>
    /// The four flags below are volatile, so a write on one thread is visible to reads on others; a
    /// separate check followed by a set is still not atomic.
    /// </summary>
    private volatile bool _isPreviewUpdating;
    private volatile bool _isPreviewUpdatePending;
    private volatile bool _isSceneLoading;
    private volatile bool _isRenderingSuspended;
    private ICanvasViewModel _activeCanvas;
    private Guid? _pendingActiveCanvasId;
    private bool _isSwitchingCanvas;
    private readonly ReadOnlyObservableCollection<IFixtureLogicalGroupWithPoints> _logicalGroups;
    private readonly ICommand _selectLogicalGroupCommand;
    /// <summary>
    /// [Reactive] makes the source generator emit a public property for this field that raises
    /// PropertyChanged when its value changes; the other [Reactive] fields below work the same way.
    /// </summary>
    [Reactive]
    private LedMappingSelectionManagerAdapter _selectionManager;
    private bool _isSelecting;
    private readonly ICommand _togglePositionsLockCommand;
    private bool _isDragging;
    private int _dragStepCount;
    private bool _isMovingPoints;
    private readonly ICommand _undoCommand;
    private readonly ICommand _redoCommand;
    private readonly ICommand _deleteCommand;
    private bool _isCopying;
    private readonly ICommand _copyCommand;
    private bool _isPasting;
    private readonly ICommand _pasteCommand;
    private readonly ICommand _duplicateCommand;
    private readonly ICommand _selectAllCommand;
    private readonly ICommand _deselectAllCommand;
    private readonly ICommand _groupCommand;
    private readonly ICommand _ungroupCommand;
    private bool _isGrouping;
    private bool _isUngrouping;
    [Reactive]
    private bool _isAddStripMode;
    private readonly ICommand _addStripCommand;
    private readonly ICommand _cancelAddStripCommand;
    private readonly ICommand _rotateCommand;
    private readonly ICommand _flipCommand;
    [Reactive]
    private int _stripPixelCount;
    [Reactive]
    private int _stripSpacing;
    [Reactive]
    private bool _isStripReversed;
    private readonly ICommand _togglePlaybackCommand;
    /// <summary>
    /// Icon class strings for the play state; being public constants, callers can bind or compare
    /// against them directly.
    /// </summary>
    public const string PlayIcon = "fas fa-play";
    public const string StopIcon = "fas fa-stop";
    private bool _isMonitorCaptureActive;
    private Action<WriteableBitmap> _monitorFrameCallback;
    private long _lastMonitorFrameTimestamp;
    private MonitorInfo _selectedMonitor;
    private bool _isMonitorSelectionOpen;
    private readonly ICommand _selectMonitorCommand;
    private readonly ICommand _refreshMonitorsCommand;
    private readonly ICommand _startMonitorCaptureCommand;
    private readonly ICommand _stopMonitorCaptureCommand;
    private readonly ICommand _fitToMonitorCommand;
    private readonly ICommand _zoomInCommand;
    private readonly ICommand _zoomOutCommand;
    private bool _isZooming;
    private bool _isPanning;
    private readonly IEnumerable<LocalizedValue<ArrangeAsOptions>> _arrangeAsOptions;
    private LocalizedValue<ArrangeAsOptions> _selectedArrangeAsOption;
    [Reactive]
    private bool _isArrangerVisible;
    private IPointArrangerControlViewModel _pointArranger;
    private IDisposable _pointArrangerSubscription;
    private IDisposable _arrangementPathSubscription;
    private ArrangementPath _arrangementPath;
    private Rect _arrangeBounds;
    private readonly ILedMappingSceneStateConverter _sceneStateConverter;
    private bool _isApplyingSceneState;
    private ILedMappingSceneParameterSelector _sceneParameterSelector;
    /// <summary>
    /// Each mutable collection here has a read-only counterpart below that wraps the same instance,
    /// so consumers see every change and its notifications but cannot add or remove items
    /// themselves.
    /// </summary>
    private readonly ObservableCollection<ISceneDescription> _scenes;
    private readonly ObservableCollection<ISceneTileViewModel> _sceneTiles;
    private readonly ObservableCollection<ISceneTileViewModel> _favoriteSceneTiles;
    private readonly ObservableCollection<ISceneTileViewModel> _recentSceneTiles;
    private readonly ReadOnlyObservableCollection<ISceneDescription> _readOnlyScenes;
    private readonly ReadOnlyObservableCollection<ISceneTileViewModel> _readOnlySceneTiles;
    private readonly ReadOnlyObservableCollection<ISceneTileViewModel> _readOnlyFavoriteSceneTiles;
    private readonly ReadOnlyObservableCollection<ISceneTileViewModel> _readOnlyRecentSceneTiles;
    [Reactive]
    private ISceneDescription _selectedScene;
    [Reactive]
    private int _selectedSceneIndex;
    [Reactive]
    private bool _isScenePlaying;
    private ISceneTileViewModel _playingSceneTile;
    private readonly ICommand _playSceneCommand;
    private readonly ICommand _stopSceneCommand;
    private readonly ICommand _editSceneCommand;
    /// <summary>
    /// Typed as ReactiveCommand rather than ICommand, so its observable members, such as execution
    /// results and busy state, can be used here.
    /// </summary>
    private readonly ReactiveCommand<Unit, Unit> _importScenesCommand;
    private readonly ReactiveCommand<Unit, Unit> _exportScenesCommand;
    private readonly IMainWindowViewModel _mainWindowViewModel;
    private long _sceneLoadVersion;
    [Reactive]
    private uint _pixelCount;
    [Reactive]
    private uint _universeCount;
    [Reactive]
    private bool _showPixelColors;
    private PixelColorMode _pixelColorMode;
    private ImmutableSolidColorBrush _pixelBrush;
    private uint _lastPixelColor;
    private uint[] _pixelColors;
    [Reactive]
    private RhiSceneDescription _rhiScene;
    /// <summary>
    /// Backing list for overlay items; the read-only wrapper on the next line exposes the same
    /// contents without allowing edits.
    /// </summary>
    private RangeObservableCollection<object> _overlayItems;
    private ReadOnlyObservableCollection<object> _readOnlyOverlayItems;
    [Reactive]
    private IEnumerable<object> _visibleOverlayItems;
    private readonly ICommand _alignLeftCommand;
    private readonly ICommand _alignRightCommand;
    private readonly ICommand _alignTopCommand;
    private bool _isAligning;
    private readonly ICommand _alignBottomCommand;
    private readonly ICommand _alignCenterCommand;
    private readonly ICommand _distributeHorizontallyCommand;
    private readonly ICommand _distributeVerticallyCommand;
    private readonly ICommand _bringToFrontCommand;
    private readonly ICommand _sendToBackCommand;
    private readonly ICommand _renameGroupCommand;
    private readonly ICommand _deleteGroupCommand;
    private readonly ICommand _mergeGroupsCommand;
    [Reactive]
    private bool _isGroupListVisible;
    private readonly ICommand _showGroupListCommand;
    private readonly ICommand _hideGroupListCommand;
    private readonly ICommand _expandGroupsCommand;
    private readonly ICommand _collapseGroupsCommand;
    [Reactive]
    private IFixtureLogicalGroupWithPoints _selectedLogicalGroup;
    private readonly ICommand _selectGroupPointsCommand;
    private readonly ICommand _clearGroupPointsCommand;
    private readonly ICommand _resetViewCommand;
    private readonly ICommand _saveLayoutCommand;
    private bool _isLayoutDirty;
    private bool _isSavingLayout;
    private bool _isLoadingLayout;

    /// <summary>
    /// Read-only view of the lock flag; this getter raises no notification, so bindings refresh
    /// only when something raises PropertyChanged for it.
    /// </summary>
    public bool ArePositionsLocked => _arePositionsLocked;
    /// <summary>
    /// Returns the same collection instance on every read, so bindings and callers observe
    /// additions, removals and moves as they happen.
    /// </summary>
    public ObservableCollection<ICanvasViewModel> Canvases => _canvases;
    /// <summary>
    /// The setter goes through RaiseAndSetIfChanged, which compares with the default equality
    /// comparer: assigning the canvas that is already active changes nothing and raises no
    /// notification.
    /// </summary>
    public ICanvasViewModel ActiveCanvas
    {
        get => _activeCanvas;
        set => this.RaiseAndSetIfChanged(ref _activeCanvas, value);
    }

    /// <summary>
    /// Caps the number of canvases at 16: with 15 canvases this is true, with 16 it is false. It is
    /// recomputed on each read and raises no change notification by itself.
    /// </summary>
    public bool CanAddCanvas => Canvases.Count < 16;
    /// <summary>
    /// Keeps at least one canvas: with a single canvas this is false, with two it is true.
    /// </summary>
    public bool CanRemoveCanvas => Canvases.Count > 1;
    /// <summary>
    /// A fixed true, so the canvas tab bar is shown regardless of how many canvases exist.
    /// </summary>
    public bool ShowCanvasTabBar => true;

    /// <summary>
    /// The canvas commands have private setters, so only this class can assign them; they stay null
    /// until that happens.
    /// </summary>
    public ICommand AddCanvasCommand { get; private set; }
    /// <summary>
    /// Builds the tooltip on each read from the localization key and the add-canvas gesture, so a
    /// reassigned gesture shows up the next time the tooltip is read.
    /// </summary>
    public string AddCanvasTooltip => FormatShortcutTooltip("LedCanvasAddTooltip", ShortcutService.Gestures.AddCanvas);
    public ICommand RemoveCanvasCommand { get; private set; }
    public ICommand SelectCanvasCommand { get; private set; }
    public ICommand RenameCanvasCommand { get; private set; }
    public ICommand NextCanvasCommand { get; private set; }
    public ICommand PreviousCanvasCommand { get; private set; }
    public ICommand CloseCurrentCanvasCommand { get; private set; }

    #endregion
}
