using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using RALBENOR.Audio;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Models;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Merge.AudioClock;
using RALBENOR.Midi;
using RALBENOR.Models;
using RALBENOR.Output;
using RALBENOR.Output.DmxInput;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.OutputDevices.ArtNet;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.Models;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Controls.Merge;
using RALBENOR.ViewModels.Dialogs.Preferences;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Dialogs;

public sealed partial class PreferencesModelView : RalbenorBaseViewModel, IPreferencesModelView, IDebuggingOptionsViewModel {
    private readonly IDevicesDatabaseProvider _devicesDatabaseProvider;
    private readonly IDevicesDatabaseUpdater _devicesDatabaseUpdater;
    private readonly ILicenseService _licenseService;
    private readonly IConfigurationStore _configurationStore;
    private readonly IAudioTempoClock _audioTempoClock;

    public IAppSettings AppSettings { get; }

    #region Behavior

    private int _tabIndex;

    public int TabSelectedIndex {
        get => _tabIndex;
        set => this.RaiseAndSetIfChanged(ref _tabIndex, value);
    }
    /// <summary>
    /// These constants must match the order of the tab pages in the view, so tabs can be selected
    /// by position. Indices 1, 3, 4, 6 and 7 have no constant here.
    /// </summary>
    public const int DevicesTabIndex = 0;
    public const int MidiTabIndex = 2;
    public const int AccountTabIndex = 5;
    public const int UpdatesTabIndex = 8;

    #endregion

    #region Title

    private readonly ObservableCollection<SettingsPageItem> _sidebarPages;
    public ObservableCollection<SettingsPageItem> SidebarPages => _sidebarPages;

    public SettingsPageItem AccountPage { get; private set; }

    private SettingsPageItem _selectedPage;

    public SettingsPageItem SelectedPage {
        get => _selectedPage;
        set => this.RaiseAndSetIfChanged(ref _selectedPage, value);
    }

    public int ProgramSelectionIndex {
        // The getter derives its value from AppSettings instead of a backing field, so the index
        // stays in step with the stored mode even when AppSettings changes elsewhere.
        get => (AppSettings.ProgramSelectionMode == ProgramSelectionMode.Ordered) ? 1 : 0;
        set {
            var programSelectionMode = (value == 1) ? ProgramSelectionMode.Ordered : ProgramSelectionMode.Sequential;
            if (value < 0 || AppSettings.ProgramSelectionMode == programSelectionMode) {
                // Index 1 maps to Ordered; every other index maps to Sequential. Negative values
                // are ignored so a cleared selection, which reports -1, leaves the stored mode
                // unchanged. Setting the index that matches the current mode raises no
                // notification.
                return;
            }

            AppSettings.ProgramSelectionMode = programSelectionMode;
            this.RaisePropertyChanged(nameof(ProgramSelectionIndex));
        }
    }

    [Reactive] private bool _isBusyWorking;

    [Reactive] private bool _requiresRestart;

    [Reactive] private string _oldLanguage;

    [Reactive] private string _selectedLanguage;

    private string _state;

    /// <summary>
    /// The search text is stored in the field named _state. This is separate from _searchFilter and
    /// _filter, which are declared below.
    /// </summary>
    public string SearchText {
        get => _state;
        set => this.RaiseAndSetIfChanged(ref _state, value);
    }

    private bool _isSearchActive;

    #endregion

    #region Outputs

    private readonly IFixtureService _fixtureService;
    private readonly IOutputDeviceClassificator _outputClassificator;
    private readonly IFilesystemProvider _filesystemProvider;
    private readonly IOutputConfigsValidator _outputConfigsValidator;
    private readonly IHardwareIdProvider _hardwareIdProvider;
    private readonly IPlatformInteropProvider _platformInteropProvider;
    private IFootswitchAction _footswitchAction;
    private IFootswitchAction _footswitchActionInvert;
    private IFootswitchAction _footswitchActionNextProgram;
    private IFootswitchAction _footswitchActionPreviousProgram;
    private IFootswitchAction _footswitchActionPreviousProgramInvert;
    private IFootswitchAction _footswitchActionNextProgramInvert;
    private readonly IOutputFabric _outputFabric;

    private IFixtureService FixtureService => _fixtureService;

    private IOutputDeviceClassificator OutputClassificator => _outputClassificator;

    private IFilesystemProvider FilesystemProvider => _filesystemProvider;

    private IOutputConfigsValidator OutputConfigsValidator => _outputConfigsValidator;

    private IHardwareIdProvider HardwareIdProvider => _hardwareIdProvider;

    private IPlatformInteropProvider PlatformInteropProvider => _platformInteropProvider;

    private IFootswitchAction FootswitchAction {
        get => _footswitchAction;
        set => _footswitchAction = value;
    }

    private IFootswitchAction FootswitchActionInvert {
        get => _footswitchActionInvert;
        set => _footswitchActionInvert = value;
    }

    private IFootswitchAction FootswitchActionNextProgram {
        get => _footswitchActionNextProgram;
        set => _footswitchActionNextProgram = value;
    }

    private IFootswitchAction FootswitchActionPreviousProgram {
        get => _footswitchActionPreviousProgram;
        set => _footswitchActionPreviousProgram = value;
    }

    private IFootswitchAction FootswitchActionPreviousProgramInvert {
        get => _footswitchActionPreviousProgramInvert;
        set => _footswitchActionPreviousProgramInvert = value;
    }

    private IFootswitchAction FootswitchActionNextProgramInvert {
        get => _footswitchActionNextProgramInvert;
        set => _footswitchActionNextProgramInvert = value;
    }

    private IOutputFabric OutputFabric => _outputFabric;

    private ReactiveCommand<Unit, Unit> ClearConfigFromClipboardCommand;
    private ReactiveCommand<Unit, Unit> ClearConfigsCommand;
    private ReactiveCommand<Unit, Unit> ClearConfigFromFileCommand;
    private ReactiveCommand<Unit, Unit> ClearConfigToClipboardCommand;
    private OutputDeviceTableViewModel _outputDeviceTableViewModel;
    private IDictionary<string, FootswitchType> availableFootswitchTypes;
    private IDictionary<string, ActionType> availableActionTypes;
    private const string ClickOnFootswitchKey = "ClickFootswitchToTest";
    private const string FootswitchLeftClickKey = "SingleClick";
    private const string FootswitchRightClickKey = "DoubleClick";
    private const string FootswitchLongClickKey = "ClickAndHold";

    #endregion

    #region Updates

    private readonly IUpdatesViewModel _updatesViewModel;
    private CompositeDisposable _disposables;
    private ObservableAsPropertyHelper<bool> _isDbUpdateRunning;
    private ObservableAsPropertyHelper<IEnumerable<DeviceDatabaseUpdateDescription>> _availableDbVersions;

    [Reactive]
    private DeviceDatabaseUpdateDescription _selectedDbVersion;

    private ObservableAsPropertyHelper<bool> _isChangelogAvailable;

    private ObservableAsPropertyHelper<bool> _isOutdated;

    [Reactive]
    private string _watermarkText;

    [Reactive]
    private bool _isFootswitchFollowsLtp;

    [Reactive]
    private ushort _footswitchPanic;

    private TimeSpan _settingsUpdateThrottlingTimeout;

    /// <summary>
    /// This counter works alongside the throttling timeout for settings updates.
    /// </summary>
    private int _settingsUpdateVersion;

    #endregion
    #region Network

    private readonly RemoteControlSettingsPageViewModel _remoteControlSettingsViewModel;

    #endregion

#region Merge

    private MergeSettingsViewModel _mergeSettingsViewModel;

    #endregion

    #region AppSettings

    private readonly IAboutControlViewModel _aboutControlViewModel;
    private readonly IAppSettingsViewModel _appSettingsViewModel;
    private readonly IRalbenorAssistant _ralbenorAssistant;

    #endregion

    [Reactive] private string _searchFilter;

    [Reactive] private OutputConfig _selectedOutput;

    [Reactive] private object _outputNetworkSettingsContent;

    [Reactive] private string _outputAdvancedTab;

    [Reactive] private object _extraContent;

    private ReactiveCommand<OutputConfig, Unit> AddOutputCommand;

    private ReactiveCommand<OutputConfig, Unit> RemoveOutputCommand;

    private ReactiveCommand<Unit, Unit> ShowNicDetailsCommand;

    [Reactive]
    private LicenseSubPage _activeLicenseSubSection;

    [Reactive]
    private string _activationValue;

    [Reactive]
    private string _licenseVoucherValue;

    [Reactive]
    private string _licenseEmailValue;

    private ReactiveCommand<Unit, Unit> SubmitVoucherCommand;

    private ReactiveCommand<Unit, Unit> DeleteEmailCommand;

    private ReactiveCommand<Unit, Unit> DeleteVoucherCommand;

    private ReadOnlyObservableCollection<string> SearchPageKeywords;

    [Reactive]
    private bool _clickOnFootswitch;

    [Reactive]
    private string _clickOnFootswitchButtonContent;

    [Reactive]
    private IFootswitchConfigViewModel _footswitchLeftClick;

    [Reactive]
    private IFootswitchConfigViewModel _footswitchRightClick;

    private int sectionPoint;

    private int sectionStep;

    [Reactive]
    private int _sectionIntensity;

    private int currentSectionFrame;

    private int changeMakerPoint;

    [Reactive]
    private int _mutedProgramNumber;

    [Reactive]
    private int _mutedProgramBankHigh;

    [Reactive]
    private int _mutedProgramBankLow;

    [Reactive]
    private string _textInfoColor;

    [Reactive]
    private string _musicTimecodeOpacity;

    [Reactive]
    private string _faderOpacity;

    private ObservableAsPropertyHelper<bool> _isDebugEnabled;

    [Reactive]
    private string _dmxInitialDirectory;

    [Reactive]
    private string _dmxInputSource;

    [Reactive]
    private int _artNetRefreshRate;

    [Reactive]
    private byte _dmxMinValue;

    [Reactive]
    private byte _dmxMaxValue;

    [Reactive]
    private DateTimeOffset _musicControllersExpiration;

    [Reactive]
    private DateTimeOffset _changeMakersExpiration;

    [Reactive]
    private string _changeMakerPassword;

    private readonly RangeObservableCollection<MidiProgramChangeDescription> _mappings;

    private readonly ReadOnlyObservableCollection<MidiProgramChangeDescription> _mappingsReadonly;

    [Reactive]
    private DateTimeOffset _reactFaderExpiration;

    [Reactive]
    private string _reactFaderPassword;

    [Reactive]
    private byte _reactFaderMinimumResponding;

    [Reactive]
    private string _subPageTitleString;

    private readonly int _minimumRefreshRate;

    private readonly int _maximumRefreshRate;

    private Preferences _preferences;

    private IOutputService _outputService;

    private ReadOnlyObservableCollection<OutputConfig> _outputs;

    private AudioControl _audioControl;

    private ReactiveCommand<Unit, Unit> audioPlayback;

    private IMidiService _midiService;

    [Reactive]
    private string _midiNoteMuting;

    [Reactive]
    private string _templateTimecode;

    [Reactive]
    private bool _inputMidiNoteIsValid;

    [Reactive]
    private string _recentMidiMessage;

    [Reactive]
    private string _inputMidiProgramMuting;

    private string _lastReceivedMidiMessage;

    private string _hardwareId;

    [Reactive]
    private string _licenseStatus;

    [Reactive]
    private bool _hardwareIdMismatch;

    private readonly string _currentHardwareId;

    [Reactive]
    private string _throttlingTimeoutTitle;

    [Reactive]
    private string _filter;

    [Reactive]
    private string _ralbenorServerAddress;

    [Reactive]
    private string? _videoSource;

    [Reactive]
    private double _audioVisMaxHeightDbfs;

    [Reactive]
    private bool _audioVisShowMinMaxLines;

    [Reactive]
    private bool _audioVisShowHoldErase;

    [Reactive]
    private bool _openConfigsByDefault;

    [Reactive]
    private string _anchorMacResultsIndicatorPosition;

    [Reactive]
    private string _chars;

    [Reactive]
    private string _hash;

    [Reactive]
    private string? _seed;

    [Reactive]
    private string? _startupTimecode;

    [Reactive]
    private bool _openRendererFullscreen;

    [Reactive]
    private bool _requestExiting;

    [Reactive]
    private string _projectFilePath;

    [Reactive]
    private string _projectName;

    [Reactive]
    private string _statusMessage;

    [Reactive]
    private bool _enabledWebComponents;

    #region Commands

    private ReactiveCommand<Unit, string> ChooseProjectFileCommand;

    private ReactiveCommand<Unit, Unit> _openVideoSourceCommand;

    private ReactiveCommand<Unit, Unit> SaveChangesCommand;

    private ICommand ProceedCommand;

    private ReactiveCommand<Unit, Unit> SaveCommand;

    private ReactiveCommand<Unit, IEnumerable<DeviceDatabaseUpdateDescription>> _loadDbVersionsCommand;

    private ReactiveCommand<DeviceDatabaseUpdateDescription, DeviceDatabaseUpdateDescription> _downloadDbVersionCommand;

    private ReactiveCommand<DeviceDatabaseUpdateDescription, DeviceDatabaseUpdateDescription> _applyDbVersionCommand;

    #endregion

    private ICommand checkForUpdatesCommand;

    private ICommand downloadAndUpdateCommand;

    private ReactiveCommand<IPreferencesModelView, IPreferencesModelView> ShowPreferencesCommand;
    private ReactiveCommand<OutputConfig, Unit> ValidateOutputConfigCommand;
    private ReactiveCommand<Unit, Unit> DoCheckForUpdatesCommand;

    private ReactiveCommand<Unit, bool> GetOutputConfigsLockCommand;
    private readonly ICommand showMIDIBufferWindowCommand;
    private readonly ICommand showTimecodeRouterWindowCommand;

    private ObservableAsPropertyHelper<bool> HasMidiConnectionError;

    private ObservableAsPropertyHelper<bool> _availableRelaunch;

    private readonly ICommand buildAndAccountCommand;

    private ObservableAsPropertyHelper<bool> _isUpdating;

    private int _initialAudioDeviceIndex;

    private TriggerMode _initialTriggerMode;

    private readonly string _initialLanguage;

    private readonly string _initialUpdateChannel;

    private readonly bool _initialAutoDownloadUpdates;

    private readonly RALBENOR.Models.IShowManager _showManager;

    public PreferencesModelView(
        ViewModelServices services,
        string title,
        string outputMessage,
        AudioControl audioControl,
        TimeSpan? settingsUpdateThrottlingTimeout = null,
        IOutputFabric outputFabric = null) : base(services) {
        // Breadcrumbs are dropped between the construction steps so that a failure during
        // construction can be placed at the step where it happened.
        Breadcrumbs.Drop("UI", "PreferencesModelView.Ctor.Start");

        // The timeout parameter is nullable so that callers who omit it keep the default
        // throttling timeout. Only an explicit value overrides it, and zero counts as an explicit
        // value.
        if (settingsUpdateThrottlingTimeout.HasValue) {
            SettingsUpdateThrottlingTimeout = settingsUpdateThrottlingTimeout.Value;
        }

        // The read-only wrapper is built over the same collection, so range updates made to
        // _mappings show up through _mappingsReadonly without any copying.
        _mappings = new RangeObservableCollection<MidiProgramChangeDescription>();
        _mappingsReadonly = new ReadOnlyObservableCollection<MidiProgramChangeDescription>(_mappings);

        Title = title;
        OutputMessage = outputMessage;
        AppSettings = Services.AppSettings;
        Preferences = AppSettings.Preferences;
        // A null language is stored as an empty string, so later comparisons against the selected
        // language never have to handle null.
        _initialLanguage = Preferences.SelectedLanguage ?? "";
        // These initial values are captured before any restore or subscription runs. They hold the
        // state the dialog opened with, to be compared with the values present when it closes.
        _initialUpdateChannel = Preferences.SelectedUpdateChannel.ToString();
        _initialAutoDownloadUpdates = Preferences.AutoDownloadUpdates;
        AudioControl = audioControl;
        // An injected fabric takes precedence over the shared service, which allows a different
        // fabric to be supplied. Note that _appSettingsViewModel below always receives
        // Services.OutputFabric and never this override.
        _outputFabric = outputFabric ?? Services.OutputFabric;
        Breadcrumbs.Drop("UI", "PreferencesModelView.ResolvingServices");
        _fixtureService = Services.FixtureService;
        OutputService = Services.OutputService;

        _showManager = Services.ShowManager;

        _devicesDatabaseProvider = new DevicesDatabaseProvider(new InternetProvider(), Services.FilesystemProvider, Services.AppSettings);
        // The updater takes a delegate instead of a bool, so the credential check is made each
        // time the updater asks, not once during construction.
        _devicesDatabaseUpdater = new DevicesDatabaseUpdater(() => _devicesDatabaseProvider.RalvoVoCredentialsAreValid);
        _outputClassificator = new OutputDeviceClassificator();
        _filesystemProvider = Services.FilesystemProvider;
        // The validator and checker share this classificator instance, which is a different
        // instance from _outputClassificator. The checker is given null as its second argument.
        var classificator = new OutputDeviceClassificator();
        var checker = new OutputDeviceChecker(classificator, null);
        _outputConfigsValidator = new ArtNetConfigsValidator(classificator,checker);
        _aboutControlViewModel = new AboutControlViewModel(Services,AppSettings);
        _updatesViewModel = new UpdatesViewModel(Services);
        // IDmxInputService is resolved from the app-wide container instead of Services, so
        // App.ServiceProvider must already be built before this dialog is created.
        // GetRequiredService throws if the service is not registered.
        _remoteControlSettingsViewModel = new RemoteControlSettingsPageViewModel(Services.AppSettings, Services.GlobalAutomationService, App.ServiceProvider.GetRequiredService<IDmxInputService>(), GetAvailableNetworkInterfaces,Services.Localization);
        _hardwareIdProvider = Services.HardwareIdProvider;
        _platformInteropProvider = new PlatformSpecificProvider();
        _appSettingsViewModel = new AppSettingsViewModel(Services,Services.OutputFabric);
        _ralbenorAssistant = Services.RalbenorAssistant;
        _licenseService = Services.LicenseService;
        _configurationStore = Services.ConfigurationStore;
        // The audio clock may be absent, so the handler is attached only when a clock exists.
        // Because this subscription lives on a longer-lived object, it keeps this view model
        // reachable until it is detached.
        _audioTempoClock = Services.MergeInitializationService.AudioTempoClock;
        if(_audioTempoClock != null)
        {
            _audioTempoClock.LockStateChanged += OnAudioClockLockStateChanged;
        }
        // This handler is attached to the shared AudioConfig instance, so it remains attached for
        // as long as that object lives unless it is removed.
        Preferences.AudioConfig.PropertyChanged += SignalInitialTriggerModeChange;

        Breadcrumbs.Drop("UI", "PreferencesModelView.GettingHardwareId");
        // The hardware ID is read once and kept in a readonly field. Later mismatch checks compare
        // against this snapshot, not a fresh reading.
        _currentHardwareId = _hardwareIdProvider.GetHardwareId();

        
        LicenseEmail = AppSettings.LicenseEmail;
        LicenseId = AppSettings.LicenseVoucher;

        // Reactives are initialized before commands are created, because the command constructors
        // may observe those properties.
        InitializeReactives();

        Breadcrumbs.Drop("UI", "PreferencesModelView.CreatingCommands");
        CreateCommands();

        showMIDIBufferWindowCommand = CreateShowMidiBufferWindowCommand();
        showTimecodeRouterWindowCommand = CreateShowTimecodeRouterWindowCommand();
        buildAndAccountCommand = CreateBuildAndAccountCommand();

        Breadcrumbs.Drop("UI", "PreferencesModelView.RestoringSettings");
        // Values are restored only after the commands exist and before the sidebar is built.
        // Because subscriptions are not yet attached, restoring these values does not fire change
        // handlers or start save throttling.
        RestoreValues();

        Breadcrumbs.Drop("UI", "PreferencesModelView.InitializingSidebar");
        // The sidebar is filled after the values are restored, so the page items are built from
        // the saved settings.
        InitializeSidebar();

        Breadcrumbs.Drop("UI", "PreferencesModelView.SubscribingProperties");
        // Subscribing comes last so that only changes made after construction are picked up by the
        // watchers.
        SubscribeToProperties();

        Breadcrumbs.Drop("UI", "PreferencesModelView.Ctor.End");
    }

    /// <summary>
    /// This is true only for a timeout that is present and exactly zero. A null timeout returns
    /// false, as does any nonzero timeout, including a negative one.
    /// </summary>
    private static bool IsZeroTimeout(TimeSpan? timeout) =>
        timeout.HasValue && timeout.Value.Equals(TimeSpan.Zero);

}
