/*
 * Backs the fixture patching screen: it reads fixture presenters from a shared cache, exposes the
 * selected fixtures and faders, and slices the flat DMX address mapping list into one description
 * per universe. The constructor wires in services and builds its own custom fixture provider and
 * panel. It then creates the view modes, selects the first one and builds the universe views.
 * After that it builds the commands and subscribes to license tier changes, the selected bank and
 * fixture store state. Choosing a view mode switches which of the universe or channel views is
 * visible. Choosing a universe refills UniverseMappings and tells bindings to re-read
 * UniverseFixtures.
 */
using Avalonia.Input;
using Avalonia.Threading;

using RalvoVo.Contracts.Analytics;

using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Commands.Core;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Models;
using RALBENOR.Models.Enums;
using RALBENOR.Models.Universe;
using RALBENOR.Output.Network;
using RALBENOR.Output.Transform;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Show;

using ReactiveUI;

using ReactiveUI.SourceGenerators;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RALBENOR.ViewModels;

public partial class FixturesViewModel : RalbenorBaseViewModel, IFixturesViewModel, IRalbenorLogger, IFixturePatcher
{
    /// <summary>
    /// May be null; every member below that reads it falls back to an empty collection instead of
    /// throwing.
    /// </summary>
    private readonly IFixturePresenterCache? _fixturePresenterCache;
    private readonly IFixtureSelection _fixtureSelection;
    private readonly IUiTickService _uiTickService;
    private long _cachedUniverseFixtureAggregationRevision = -1;
    private readonly Dictionary<Guid, FixturePresenter> _cachedUniverseFixturesByFixtureId = new();
    private IDisposable? _uiTickSubscription;
    private readonly IFixtureService _fixtureService;
    private readonly IStorageService _storageService;
    private readonly ICommandManager _commandManager;
    private readonly IAssistant _assistant;
    private readonly ILedMappingAssistant _ledMappingAssistant;
    private readonly IMainWindowViewModel _mainWindowViewModel;
    private bool _isUpdatingSelection;
    private int _lastSelectedUniverseIndex = -1;
    private IDisposable? _selectionSubscription;
    private readonly IKeyboardProvider _keyboardProvider;
    private readonly ICustomFixtureProvider _customFixtureProvider;
    private readonly CustomFixturesPanelViewModel _customFixturesPanel;

    /// <summary>
    /// Reports the size of the whole universe space from AppConstraints, not the number of mappings
    /// in the currently shown universe.
    /// </summary>
    public int MappingsCount => AppConstraints.UniversesSpaceSize;

    public IReadOnlyDictionary<int, FixturePresenter> BrowserFixturesCache => browserFixturesCache;

    public IFixtureService FixtureService => _fixtureService;

    private IAssistant AssistantService => _assistant;

    public IMainWindowViewModel MainWindowViewModel => _mainWindowViewModel;

    private static KeyModifiers PlatformKeyModifiers => PlatformShortcuts.Primary;

    private INetworkUniverseBackgroundSender? _networkOutputSender;

    private INetworkUniverseBackgroundSender? NetworkOutputSender
    {
        get => _networkOutputSender;
        set => _networkOutputSender = value;
    }

    /// <summary>
    /// Recomputed on every read. It takes the cache's selected presenters and keeps those still
    /// flagged IsSelected. It flattens their faders and keeps only faders whose Id is in the
    /// cache's SelectedFaderIds. A null cache gives an empty list.
    /// </summary>
    public IReadOnlyList<IFaderViewModel> SelectedFaders =>
        _fixturePresenterCache?.SelectedFixtures
            .Where(fixtureView => fixtureView.IsSelected)
            .SelectMany(fixtureView => fixtureView.Faders)
            .Where(faderViewModel => _fixturePresenterCache.SelectedFaderIds.Contains(faderViewModel.Id))
            .ToList() ?? [];

    public IEnumerable<FixturePresenter> SelectedFixtures =>
        _fixturePresenterCache?.SelectedFixtures ?? [];

    /// <summary>
    /// All of the lighting fixtures on the universe, regardless of whether their selected or not
    /// </summary>
    public IEnumerable<FixturePresenter> UniverseFixtures =>
        _fixturePresenterCache?.Presenters.Values
            .Where(fixtureView =>
            {
                // With no universe selected every presenter passes the filter; otherwise only
                // presenters patched into the selected universe number remain. The result is
                // sorted by start channel and copied to an array, so each read is a fresh
                // snapshot.
                return SelectedUniverse == null || fixtureView.Record.Universe == SelectedUniverse.UniverseNumber;
            })
            .OrderBy(fixtureView => fixtureView.Record.StartChannel)
            .ToArray() ?? [];

    public ICustomFixtureProvider CustomFixtureProvider => _customFixtureProvider;

    public CustomFixturesPanelViewModel CustomFixturesPanel => _customFixturesPanel;

    public BulkObservableCollection<DmxAddressMappingViewModel> UniverseMappings { get; } = new();

    private IDisposable _fixtureSelectionActivationDisposable = Disposable.Empty;

    private IRalbenorDataConverter _jsonConverter;

    private IRalbenorDataConverter RalbenorDataConverter
    {
        get => _jsonConverter;
        set => _jsonConverter = value;
    }

    private readonly IFilesystemProvider _filesystemProvider;

    private IFilesystemProvider FilesystemProvider => _filesystemProvider;

    public INodeBrowserLoaderProvider NodeBrowserProvider { get; }

    public GdtfLibraryBrowserProvider GdtfLibraryBrowserProvider { get; }

    private readonly Task? _nodeListViewInitialize;

    private readonly IEnumerable<FixturesViewModeViewModel> _viewModes;

    public IEnumerable<FixturesViewModeViewModel> ViewModes => _viewModes;

    private FixturesViewModeViewModel? _selectedViewMode;

    public FixturesViewModeViewModel? SelectedViewMode
    {
        get => _selectedViewMode;

        set
        {
            // Select runs after every assignment, even when the value is unchanged, so reassigning
            // the same mode still refreshes visibility and fixture initialisation.
            this.RaiseAndSetIfChanged(ref _selectedViewMode, value);

            Select(value);
        }
    }

    [Reactive] private IEnumerable<FixturesUniverseDescription> _universeDescriptor = Array.Empty<FixturesUniverseDescription>();

    [Reactive] private FixturesUniverseDescription? _focusedUniverse;

    [Reactive] private bool _sendsArtNet = false;

    [Reactive] private bool _sendsSacn = false;

    private IEnumerable<FixturesUniverseDescription> CreateUniverseDescriptions()
    {
        // Yields universes 1 through 32 lazily, so each enumeration builds new descriptions and
        // slices the mappings again.
        for (int i = 1; i <= 32; i++)
        {
            yield return CreateUniverseDescription(i);
        }
    }

    private FixturesUniverseDescription CreateUniverseDescription(int universeNumber)
    {
        // Falls back to the key itself when no translation exists; universe 5 becomes "<label>:
        // 5".
        string universeTitle = Localization.FindLocalizedStringOrReturnTheKey("Universe");

        universeTitle = $"{universeTitle}: {universeNumber}";

        IEnumerable<DmxAddressMappingViewModel> sliced = SliceMappings(universeNumber);

        return new(universeNumber, universeTitle, sliced);
    }

    public IEnumerable<DmxAddressMappingViewModel> SliceMappings(int universeNumber)
    {
        // The helper turns the universe number into an offset, which is multiplied by UniverseSize
        // to count the mappings to skip. An offset of 2 skips 2 × UniverseSize entries and takes
        // the next UniverseSize. If Mappings is shorter, fewer entries, or none, are returned.
        int skip = MidiUtils.ConvertHumanReadableIndexToOffset(universeNumber) * AppConstraints.UniverseSize;

        // The collection expression materialises the slice, so the description holds its own
        // collection rather than a deferred query over Mappings.
        return [.. Mappings
            .Skip(skip)
            .Take(AppConstraints.UniverseSize)];
    }

    [Reactive] private string? _universeSendInfoText;

    [Reactive] private string? _universeSendWarningText;

    [Reactive] private bool _hasArtNetError;

    [Reactive] private bool _hasSacnError;

    public void Select(FixturesUniverseDescription? universe)
    {
        foreach (var universeDescription in Universes)
        {
            // Only descriptions equal to the argument stay selected; passing null clears the flag
            // on all of them.
            universeDescription.IsSelected = universeDescription == universe;
        }

        // A null universe empties the grid instead of leaving the previous universe's mappings
        // shown.
        UniverseMappings.ReplaceAll(universe?.Mappings ?? []);
        // UniverseFixtures is a computed property with no change notification of its own, so
        // bindings must be told to re-read it after the selection changes.
        this.RaisePropertyChanged(nameof(UniverseFixtures));
    }

    public void Select(FixturesViewModeViewModel? viewMode)
    {
        foreach (var mode in ViewModes)
        {
            mode.IsSelected = mode == viewMode;
        }

        // Only ChannelView shows the devices view. Any other value, including a null mode or null
        // Value, shows the fixtures view.
        if (viewMode?.Value?.InitialValue == FixturesViewMode.ChannelView)
        {
            FixturesViewVisible = false;
            DevicesViewVisible = true;
        }
        else
        {
            DevicesViewVisible = false;
            FixturesViewVisible = true;

            // Queued on the UI dispatcher at Loaded priority instead of called inline, so the
            // activation handler runs after this method has returned and the visibility flags have
            // been set.
            Dispatcher.UIThread.Post(OnFixturesViewActivated, DispatcherPriority.Loaded);
        }

        // Runs on every view mode change, not just the first one.
        InitAllUninitializedFixtures();
    }

    [Reactive] private IReadOnlyList<FixtureChannelItemViewModel> _selectedChannelItems = [];

    [Reactive] private int _selectedUniverseNumber = 1;

    [Reactive] private string? _selectedFixtureName;

    public ICommand SelectUniverseCommand { get; private set; }

    public ICommand SelectUniverseViewCommand { get; private set; }
    public ICommand SelectChannelViewCommand { get; private set; }

    private readonly ICommand _makeNewChannelsRangeCommand;
    private readonly ICommand _testCommand;
    private ICommand? _patchSelectedCommand;
    private ICommand? _unpatchSelectedCommand;
    private ICommand? _readdressSelectedCommand;
    private readonly ISubject<bool> _editModeChanged = new Subject<bool>();
    [Reactive] private bool _isPatchPanelOpen;
    [Reactive] private bool _isEditorOpen;
    private FixturePresenter? _lastSelectedFixture;
    private readonly ICommand _triggerReallocationCommand;
    private readonly IFixtureEditorViewModel _fixtureEditorViewModel;
    [Reactive] private bool _showUnpatchedFixtures;
    [Reactive] private bool _showFixtureDetails;
    [Reactive] private bool _isBusy;
    [Reactive] private FixturesControlDisplayMode _displayMode;
    [Reactive] private FixturePresenter? _highlightedFixture;
    private FixtureInformationEventArgs? _pendingFixtureInformation;
    [Reactive] private bool _isFixtureInformationVisible;
    private readonly Subject<Unit> _arnoldTranslateToMathray = new();
    private readonly Subject<Unit> _triggerReallocation = new();
    [Reactive] private double _paddingRightForPhone = 2.6;
    [Reactive] private string _infoSendArtNet = string.Empty;
    [Reactive] private string _infoSendSacn = string.Empty;
    [Reactive] private string _toggleSendArtNetText = string.Empty;
    [Reactive] private string _toggleSendSacnText = string.Empty;
    [Reactive] private ObservableCollection<DmxAddressMappingViewModel> _universeToSendAfterDbSave = [];
    [Reactive] private ObservableCollection<FixturePresenter>? _fixtures = [];
    [Reactive] private ObservableCollection<FavouriteManufacturerGroup> _favouriteManufacturerGroups = [];

    [Reactive] private string _newPresentationName = string.Empty;
    private readonly ICommand _saveNewCustomFixtureFromSelectedDmxMappingsCommand;
    private readonly ICommand _arnoldTranslateToMathrayCommand;
    private ICommand? _showFixtureInformationCommand;
    private ICommand? _closeFixtureInformationCommand;
    private ICommand? _renameFixtureCommand;
    private ICommand? _readdressFixtureCommand;
    private ICommand? _changeModeCommand;
    private ICommand? _selectFixtureCommand;
    private ICommand? _deselectFixtureCommand;
    private ICommand? _locateFixtureCommand;
    private readonly ICommand _openPropertiesViewCommand;
    private readonly ICommand _nameAddHostFixtureAndSelectCommand;
    private readonly ConcurrentDictionary<FixturePresenter, CompositeDisposable> _fixtureSubscriptions = new();
    private ISendOutputJob? _sendOutputJob;
    private readonly ChannelTypeMap _channelTypeMap = new();
    private IDisposable? _fixtureStoreSubscription;
    private Subject<Unit>? _saveFixturesToFile;

    private readonly OrderedDictionary<IFaderViewModel, CompositeDisposable> _faderMonitoring = new();
    private TimeSpan _throttleDelay = TimeSpan.FromMilliseconds(100);
    private readonly ICommand _fixtureManipulationActionsActivatedCommand;
    private readonly ICommand _moveFixtureForwardCommand;
    private readonly ICommand _moveFixtureBackwardCommand;
    private readonly ICommand _importFixtureCommand;
    private readonly ICommand _removeSelectedFixtureCommand;

    private List<Node>? _diffToSave = [];
    private bool _databaseSavingActive = true;
    private bool _disposed;

    /// <summary>
    /// useUiUpdateDelays is passed on only to the keyboard shortcut setup.
    /// </summary>
    public FixturesViewModel(ViewModelServices services, IMainWindowViewModel mainWindowViewModel, bool useUiUpdateDelays = true) : base(services)
    {
        _mainWindowViewModel = mainWindowViewModel;
        _fixturePresenterCache = services.FixturePresenterCache;
        _fixtureSelection = services.FixtureSelection;
        _uiTickService = services.UiTickService;
        _fixtureService = services.FixtureService;
        _storageService = services.StorageService;
        _commandManager = services.CommandManager;
        _assistant = services.RalbenorAssistant;
        _ledMappingAssistant = new LedMappingAssistant(services, services.DataFabric);
        // Built here rather than taken from services. It has its own filesystem provider and data
        // converter and is rooted at the preferences folder.
        _customFixtureProvider = new CustomFixtureProvider(new FilesystemProvider(), AppConstraints.PreferencesFolder, new RalbenorDataConverter(), null!);
        _customFixturesPanel = new CustomFixturesPanelViewModel(CustomFixtureProvider, _commandManager, Services.DialogManager, Localization, AssistantService.CustomFixtureShareFileExtension,
            HandleOpenCustomFixtureAsync, Services.FixtureStore, Services.Dispatcher);
        // Hands the custom fixture provider to the channel metadata enricher as its custom fixture
        // lookup.
        services.ChannelMetadataEnricher.SetCustomFixtureV2Lookup(CustomFixtureProvider);

        RalbenorDataConverter = services.RalbenorDataConverter;

        // Receives this view model, so the editor is created before any view state is set up
        // below.
        _fixtureEditorViewModel = new FixtureEditorViewModel(Services, this);

        _filesystemProvider = services.FilesystemProvider;
        NodeBrowserProvider = new global::RALBENOR.Models.FixtureBrowserProvider(Services, this);
        GdtfLibraryBrowserProvider = new GdtfLibraryBrowserProvider(Services, this);

        _keyboardProvider = services.RalbenorAvaloniaFabric.GetKeyboardProvider();

        // Builds one view-mode view model for each localized FixturesViewMode value and copies
        // them into an array. This must come before SelectedViewMode is set, because Select
        // iterates ViewModes.
        _viewModes = LocalizeAllValues<FixturesViewMode>(true).Select(v => new FixturesViewModeViewModel(v)).ToArray();
        // Goes through the setter, so Select already runs here: it sets the visibility flags, may
        // post the activation callback and initialises fixtures during construction.
        SelectedViewMode = ViewModes.First();
        InitializeUniverseViews();

        // The private commands of another version (test, channel range, Arnold/Mathray translation,
        // save new custom fixture from DMX mappings, reallocation, clipboard import, remove selected,
        // properties view, fixture manipulation, move forward/backward, name-add-host) are left
        // out: nothing exposes or binds them and their actions exist in no file.

        CopyFixtureCommand = BuildReactiveCommand(CopyFixtureCommandTask);
        ExportFixtureCommand = BuildReactiveCommand(ExportFixtureCommandTask);

        DuplicateWithAmountCommand = BuildReactiveCommand(DuplicateSelectedFixturesByAmountAsync);

        InitKeyboardShortcuts(useUiUpdateDelays);

        // Each tier change starts the node browser license filter refresh without awaiting it. The
        // subscription is tied to Disposables.
        Services.LicenseGate.TierChanged
            .Subscribe(_ => Utils.Utils.FireAndForget(ApplyLicenseNodeBrowserFilterAsync(CancellationToken.None)))
            .AddToCompositeDisposable(Disposables);

        // WhenAnyValue emits the current bank at once, so SubscribeToBankEvents runs during
        // construction and again on every bank change.
        MainWindowViewModel.ProgramViewModel.WhenAnyValue(viewModel => viewModel.SelectedBank)
            .Subscribe(SubscribeToBankEvents)
            .AddToCompositeDisposable(Disposables);

        // Started but not awaited; the running task is kept in a field.
        _nodeListViewInitialize = InitializeManufacturesAsync();

        InitializePatcher();

        // Store state changes are applied on the main thread scheduler. This subscription is held
        // in a field rather than added to Disposables.
        _fixtureStoreSubscription = Services.FixtureStore.StateChanged
            .ObserveOn(RxApp.MainThreadScheduler!)
            .Subscribe(ApplyFixtureStoreState);
    }

    #region ViewModes Logic
    private void SwitchToUniverseView()
    {
        // If no mode carries UniverseView, FirstOrDefault yields null. The setter then calls
        // Select(null), which takes the non-channel branch and shows the fixtures view.
        SelectedViewMode = ViewModes.FirstOrDefault(v => v.Value?.InitialValue == FixturesViewMode.UniverseView);

        // Records the switch as a view toggle with no extra properties.
        TrackFaderGroupEvent(AnalyticsEvents.UniverseViewOpened, "view_toggle", null);
    }

    private void SwitchToViewingSelectionView()
    {
        // The channel view mode is the one that shows the devices view in Select.
        SelectedViewMode = ViewModes.FirstOrDefault(v => v.Value?.InitialValue == FixturesViewMode.ChannelView);

        TrackFaderGroupEvent(AnalyticsEvents.ChannelViewOpened, "view_toggle", null);
    }

    #endregion

    public void NavigateToUniverse(int cellIndex)
    {
        // Cells are zero-based and universe numbers start at 1, so cell 0 opens universe 1 and
        // cell 31 opens universe 32.
        var universeNumber = cellIndex + 1;

        // When no description has that number, the current SelectedUniverse is left unchanged, but
        // the view still switches below.
        if (Universes.FirstOrDefault(universeDescription => universeDescription.UniverseNumber == universeNumber) is { } universeDescription)
        {
            SelectedUniverse = universeDescription;
        }

        SwitchToViewingSelectionView();

        // Logged under the patch category with the one-based universe number, so cell 4 is
        // reported as universe 5.
        TrackFaderGroupEvent(AnalyticsEvents.NavigateToUniverse, "patch", new Dictionary<string, object> { ["universe_number"] = universeNumber });
    }
}
