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
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Controls.FaderAttributes;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>
/// The constructor of the main window's view model (as MainWindow.CreateViewModel calls it) and
/// the backing fields the other pieces use under their short names.
/// </summary>
public partial class MainWindowViewModel
{
    // Backing fields of the properties and commands declared in the other pieces.
    private bool rb;
    private bool rc;
    private ICommand? tp;
    private ICommand? tq;
    private ICommand? tr;
    private ICommand? ts;
    private ICommand? tt;
    private ICommand? ua;
    private ICommand? uh;
    private ICommand? ui;
    private ICommand uj;
    private ICommand uk;
    private ICommand ul;
    private ICommand um;
    private ReactiveCommand<Tuple<Guid, int, string, string, string>, Unit> uo;
    private ReactiveCommand<RALBENOR.Data.Preferences, Unit> up;
    private ReactiveCommand<string, Unit> uq;
    private ReactiveCommand<Unit, Unit> ur;
    private ReactiveCommand<bool, Unit> us;
    private ReactiveCommand<Unit, Unit> ut;
    private ICommand uu;
    private ReactiveCommand<Unit, Unit> uv;
    private ReactiveCommand<int, Unit> uw;
    private ReactiveCommand<Unit, bool> ux;
    private ReactiveCommand<Unit, bool> uy;
    private ReactiveCommand<Unit, bool> uz;
    private ReactiveCommand<Unit, Unit> va;
    private ICommand vb;
    private ICommand vc;
    private readonly ICommand vd;
    private readonly ICommand ve;
    private ReactiveCommand<Unit, Unit> vf;
    private ReactiveCommand<Unit, Unit> vg;
    private ReactiveCommand<Unit, Unit> vh;
    private readonly ICommand vl;
    private ReactiveCommand<Unit, Unit> vm;
    private ReactiveCommand<Unit, Unit> vn;
    private ReactiveCommand<Unit, Unit> np;
    private ReactiveCommand<Unit, Unit> nq;
    private ReactiveCommand<Unit, Unit> vo;
    private ReactiveCommand<Unit, Unit> vp;
    private ReactiveCommand<Unit, Unit> vq;
    private ReactiveCommand<Unit, Unit> vr;
    private readonly ICommand vs;
    private readonly ICommand vu;
    private readonly ICommand vv;
    private readonly ICommand vw;
    private string? vx;
    private ICommand? vz;

    // Save pill, save-failed reason, and the self-dismissing "MIDI turned on" notice.
    private string? ty;
    private readonly SerialDisposable ub = new();
    private readonly SerialDisposable ud = new();
    // Full showing time of the MIDI notice: the 8 s of the example in PauseOrResumeMidiNotice.
    private static readonly TimeSpan uc = TimeSpan.FromSeconds(8);
    private TimeSpan ue;
    private DateTimeOffset uf;

    // Re-entrancy flags: automation-button reset (sf) and sound sliders loading from a fader (tb).
    private bool sf;
    private bool tb;

    private GroupSelectionProjection? un;
    // The RenderStateApplied hook of the fader whose audio-map note is shown.
    private readonly SerialDisposable vy = new();

    // Automation-list syncing (flags and the last rendered presenter-list version).
    private bool _isSyncingSelectionFromList;
    private bool _syncingAutomationSelection;
    private long _lastRenderedPresenterListVersion = -1;
    private CompositeDisposable? _midiSubscriptions;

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
        vd = ReactiveCommand.Create(reloadAutomationRoutesCommand_Impl);
        ve = ReactiveCommand.Create(logLicensePolicyCommand_Impl);
        vl = ReactiveCommand.Create<(Guid groupId, int toIndex)>(x => MoveGroup(x.groupId, x.toIndex));
        vs = ReactiveCommand.Create(addOneBeatCommand_Impl);
        vu = ReactiveCommand.Create<IFaderViewModel>(addToSelectedOscillationCommand_Impl);
        vv = ReactiveCommand.Create<IFaderViewModel>(removeFromSelectedOscillationCommand_Impl);
        vw = ReactiveCommand.CreateFromTask<CancellationToken>(addOscillationToLibraryCommand_Impl);

        // Child view models; each receives this view model as its main window.
        _fixtureLayoutService = new FixtureLayoutService(_fixturePresenterCache, services.UiThreadScheduler.Scheduler);
        FixtureManagerGroups = new ObservableCollection<IFixturesLogicalGroupViewModel>();
        FixturesViewModel = new FixturesViewModel(services, this);
        ProgramViewModel = new BanksProgramsViewModel(services, this);
        _ledMappingPageViewModel = new LedMappingPageViewModel(services, this);
        _faderAttributeViewModel = new FaderAttributeViewModel(services);
        _oscillationLibraryViewModel = new OscillationLibraryViewModel(services, this);
        _palettesPanelViewModel = new PalettesPanelViewModel(services.PaletteService, _configStore, _fixtureStore,
            services.PaletteSavePrompt, services.DialogManager, services.TimingProvider, services.NotificationService,
            Localization, services.UiThreadScheduler.Scheduler);
        _groupsPanelViewModel = new GroupsPanelViewModel(FixtureManagerGroups, _fixtureStore, services.Dispatcher,
            services.UndoableDispatch, _fixturePresenterCache, Localization, services.UiThreadScheduler.Scheduler,
            ef, dt, _fixtureLayoutService);
        HideLedMappedFixtures = _appSettings.HideLedMappedFixtures;

        SetupAudioControl();
        df();
        InitializeModeCommands();
        InitializeAutomationMappings();
        SubscribeForPropertiesEarly();
        SubscribeToPreferences();
        SetupVstLearnWorkaroundSubscription();
        SetupBundledVstIntroductionSubscription();
        Services.LicenseGate.TierChanged
            .Subscribe(SubscribeForLicenseChanged)
            .AddToCompositeDisposable(Disposables);
        OscillationSpeedIndex = 0;
        _isInitialised = true;
    }
}
