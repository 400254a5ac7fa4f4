/*
 * Builds the view model behind the preferences dialog. The constructor takes settings and services
 * from ViewModelServices and creates the device-database, about, updates, remote-control and
 * app-settings helpers. It then runs five setup steps in a fixed order: collections, commands,
 * restoring values from settings, the sidebar, and property watchers. The fields here hold state
 * shared across the partial class, including the preferences object, the MIDI program-change list,
 * the footswitch actions, and the initial language, update-channel and auto-download values kept
 * as baselines. The helpers at the end support the device-database update chain (list versions,
 * download over HTTP, copy over the writable database, refresh the shown version), plus a
 * folder-writability probe and the network interface list for the remote-control page.
 */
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
using RALBENOR.Utils.Extensions;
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
    /// <summary>
    /// The constructor builds the device database provider and updater itself rather than taking
    /// them from Services. The updater reads the provider's credential state through a lambda.
    /// </summary>
    private readonly IDevicesDatabaseProvider _devicesDatabaseProvider;
    private readonly IDevicesDatabaseUpdater _devicesDatabaseUpdater;
    private readonly ILicenseService _licenseService;
    private readonly IConfigurationStore _configurationStore;
    private readonly IAudioTempoClock _audioTempoClock;

    /// <summary>
    /// Assigned from Services.AppSettings in the constructor. Preferences is read from it, so it
    /// must be set before anything touches Preferences.
    /// </summary>
    public IAppSettings AppSettings { get; }

    #region Behavior

    private int _tabIndex;

    /// <summary>
    /// RaiseAndSetIfChanged stores the value and raises PropertyChanged only when it differs from
    /// the current one, so setting the same index twice notifies once.
    /// </summary>
    public int TabSelectedIndex {
        get => _tabIndex;
        set => this.RaiseAndSetIfChanged(ref _tabIndex, value);
    }
    /// <summary>
    /// These are compile-time constants for TabSelectedIndex, so the numbers are baked into every
    /// caller that uses them.
    /// </summary>
    public const int DevicesTabIndex = 0;
    public const int MidiTabIndex = 2;
    public const int AccountTabIndex = 5;
    public const int UpdatesTabIndex = 8;

    #endregion

    #region Title

    /// <summary>
    /// The field is readonly and starts empty, so the collection bound through SidebarPages is
    /// never swapped; the sidebar changes only through its contents.
    /// </summary>
    private readonly ObservableCollection<SettingsPageItem> _sidebarPages = [];
    public ObservableCollection<SettingsPageItem> SidebarPages => _sidebarPages;

    public SettingsPageItem AccountPage { get; private set; }

    private SettingsPageItem _selectedPage;

    public SettingsPageItem SelectedPage {
        get => _selectedPage;
        set => this.RaiseAndSetIfChanged(ref _selectedPage, value);
    }

    // ProgramSelectionIndex (Ordered/Sequential modes of another version; ProgramSelectionMode holds
    // neither, and the current markup does not bind it) is cut.

    [Reactive] private bool _isBusyWorking;

    /// <summary>
    /// The ReactiveUI source generator turns each [Reactive] field into a public property that
    /// raises PropertyChanged on set, and the field keeps the value.
    /// </summary>
    [Reactive] private bool _requiresRestart;

    [Reactive] private string _oldLanguage;

    [Reactive] private string _selectedLanguage;

    /// <summary>
    /// Holds the value of SearchText; in this file only that property reads and writes it.
    /// </summary>
    private string _state;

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
    /// <summary>
    /// Unlike the injected services above, the six footswitch actions are not readonly, so they can
    /// be replaced after construction through the private properties below.
    /// </summary>
    private IFootswitchAction _footswitchAction;
    private IFootswitchAction _footswitchActionInvert;
    private IFootswitchAction _footswitchActionNextProgram;
    private IFootswitchAction _footswitchActionPreviousProgram;
    private IFootswitchAction _footswitchActionPreviousProgramInvert;
    private IFootswitchAction _footswitchActionNextProgramInvert;
    private readonly IOutputFabric _outputFabric;

    /// <summary>
    /// These private properties only forward to the readonly fields and add no logic of their own.
    /// </summary>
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

    /// <summary>
    /// Stays at TimeSpan.Zero unless the constructor receives a value; IsZeroTimeout tests exactly
    /// that zero case.
    /// </summary>
    private TimeSpan _settingsUpdateThrottlingTimeout;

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

    /// <summary>
    /// This is the writable list of MIDI program-change entries; only the readonly wrapper below is
    /// handed out.
    /// </summary>
    private readonly RangeObservableCollection<MidiProgramChangeDescription> _mappings;

    /// <summary>
    /// ReadOnlyObservableCollection views _mappings without copying it, so changes to _mappings
    /// show through and also raise collection events on the wrapper.
    /// </summary>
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

    /// <summary>
    /// Read once from the hardware id provider in the constructor and readonly, so this instance
    /// never sees a later change of the id.
    /// </summary>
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

    /// <summary>
    /// These baselines are captured in the constructor, so later edits to Preferences do not move
    /// them.
    /// </summary>
    private readonly string _initialLanguage;

    private readonly string _initialUpdateChannel;

    private readonly bool _initialAutoDownloadUpdates;

    private readonly RALBENOR.Models.IShowManager _showManager;

    /// <summary>
    /// When settingsUpdateThrottlingTimeout is null the timeout stays zero, and when outputFabric
    /// is null the shared Services.OutputFabric is used.
    /// </summary>
    public PreferencesModelView(
        ViewModelServices services,
        string title,
        string outputMessage,
        AudioControl audioControl,
        TimeSpan? settingsUpdateThrottlingTimeout = null,
        IOutputFabric outputFabric = null) : base(services) {
        // A breadcrumb in the UI category is dropped before each stage, so the last one recorded
        // shows which stage the constructor reached.
        Breadcrumbs.Drop("UI", "PreferencesModelView.Ctor.Start");

        if (settingsUpdateThrottlingTimeout.HasValue) {
            _settingsUpdateThrottlingTimeout = settingsUpdateThrottlingTimeout.Value;
        }

        // The list and its readonly view are created before InitializeReactives, which hands the
        // view out.
        _mappings = new RangeObservableCollection<MidiProgramChangeDescription>();
        _mappingsReadonly = new ReadOnlyObservableCollection<MidiProgramChangeDescription>(_mappings);

        Title = title;
        OutputMessage = outputMessage;
        AppSettings = Services.AppSettings;
        // Preferences must be assigned before the three baselines below read from it. A null
        // SelectedLanguage is stored as an empty string.
        Preferences = AppSettings.Preferences;
        _initialLanguage = Preferences.SelectedLanguage ?? "";
        _initialUpdateChannel = Preferences.SelectedUpdateChannel.ToString();
        _initialAutoDownloadUpdates = Preferences.AutoDownloadUpdates;
        AudioControl = audioControl;
        _outputFabric = outputFabric ?? Services.OutputFabric;
        Breadcrumbs.Drop("UI", "PreferencesModelView.ResolvingServices");
        _fixtureService = Services.FixtureService;
        OutputService = Services.OutputService;

        _showManager = Services.ShowManager;

        _devicesDatabaseProvider = new DevicesDatabaseProvider(new InternetProvider(), Services.FilesystemProvider, Services.AppSettings);
        // The lambda reads RalvoVoCredentialsAreValid each time the updater calls it, so
        // credential changes after construction are seen. It relies on _devicesDatabaseProvider,
        // which the line above assigns.
        _devicesDatabaseUpdater = new DevicesDatabaseUpdater(() => _devicesDatabaseProvider.RalvoVoCredentialsAreValid);
        _outputClassificator = new OutputDeviceClassificator();
        _filesystemProvider = Services.FilesystemProvider;
        // The validator and checker share this classificator instance, which is a different
        // instance from _outputClassificator. The checker is given null as its second argument.
        // The Art-Net config check needs OutputDeviceChecker, which stays out of the build (it
        // rests on hidden values); without it the validator stays null and the validate command
        // cannot execute.
        _outputConfigsValidator = null;
        _aboutControlViewModel = new AboutControlViewModel(Services,AppSettings);
        _updatesViewModel = new UpdatesViewModel(Services);
        // GetRequiredService throws when no IDmxInputService is registered, which aborts the
        // constructor. GetAvailableNetworkInterfaces is passed as a delegate, so the NIC list is
        // read whenever the page calls it, not here.
        _remoteControlSettingsViewModel = new RemoteControlSettingsPageViewModel(Services.AppSettings, Services.GlobalAutomationService, App.ServiceProvider.GetRequiredService<IDmxInputService>(), GetAvailableNetworkInterfaces,Services.Localization);
        _hardwareIdProvider = Services.HardwareIdProvider;
        _platformInteropProvider = new PlatformInteropProvider();
        // This view model receives Services.OutputFabric directly, not the _outputFabric chosen
        // above.
        _appSettingsViewModel = new AppSettingsViewModel(Services,Services.OutputFabric);
        _ralbenorAssistant = Services.RalbenorAssistant;
        _licenseService = Services.LicenseService;
        _configurationStore = Services.ConfigurationStore;
        _audioTempoClock = Services.MergeInitializationService.AudioTempoClock;
        // The tempo clock can be null; the lock-state handler is attached only when a clock
        // exists.
        if(_audioTempoClock != null)
        {
            _audioTempoClock.LockStateChanged += OnAudioClockStateChanged;
        }
        // The handler is attached to the live AudioConfig object, so a change made to it from
        // anywhere reaches OnAudioConfigPropertyChanged.
        Preferences.AudioConfig.PropertyChanged += OnAudioConfigPropertyChanged;

        Breadcrumbs.Drop("UI", "PreferencesModelView.GettingHardwareId");
        _currentHardwareId = _hardwareIdProvider.GetHardwareId();

        
        LicenseEmail = AppSettings.LicenseEmail;
        LicenseId = AppSettings.LicenseVoucher;

        // InitializeReactives runs before CreateCommands so the program-change list and the
        // footswitch type maps exist when the commands are built.
        InitializeReactives();

        Breadcrumbs.Drop("UI", "PreferencesModelView.CreatingCommands");
        CreateCommands();

        // The MIDI buffer window, timecode router window and build-and-account commands belong to
        // another version: their builders and windows are nowhere and the markup binds none of them.

        Breadcrumbs.Drop("UI", "PreferencesModelView.RestoringSettings");
        // Restoring runs after the commands are created and before SubscribeToProperties, so the
        // values it writes do not reach the watchers that persist or apply changes.
        RestoreValues();

        Breadcrumbs.Drop("UI", "PreferencesModelView.InitializingSidebar");
        InitializeSidebar();

        Breadcrumbs.Drop("UI", "PreferencesModelView.SubscribingProperties");
        SubscribeToProperties();

        Breadcrumbs.Drop("UI", "PreferencesModelView.Ctor.End");
    }

    // ── Constructor steps ────────────────────────────────────────────────────

    /// <summary>
    /// Collections and lists the commands and bindings read: the MIDI program-change list over
    /// _mappings and the localized footswitch/action type maps.
    /// </summary>
    private void InitializeReactives()
    {
        // Only the readonly view is exposed, so consumers cannot add or remove mappings
        // themselves.
        _midiProgramChangeDescriptions = _mappingsReadonly;
        BuildFootswitchTypes();
    }

    /// <summary>
    /// The commands the pages bind, built over the pieces' handlers.
    /// </summary>
    private void CreateCommands()
    {
        BuildCommnads();
        CopyHardwareIdCommand = CopyHardwareIdCommandBack();
        CopyVoucherCodeCommand = CopyVoucherCodeCommandBack();
        CopyOfflineHardwareIdCommand = CopyOfflineHardwareIdCommandBack();
    }

    /// <summary>
    /// Values read back from the settings they persist to, before any watcher is attached.
    /// </summary>
    private void RestoreValues()
    {
        BuildParametersFromAppSettings();
        // The footswitch on/off state comes from the output service, not from AppSettings.
        FootswitchEnabled = OutputService.FootswitchEnabled;
        _hardwareId = _currentHardwareId;
        // Baselines of the settings Dispose reports as changed.
        _analyticsLanguage = _initialLanguage;
        _analyticsUpdateChannel = _initialUpdateChannel;
        _analyticsAutoDownload = _initialAutoDownloadUpdates;
    }

    private void InitializeSidebar()
    {
        GeneratePages();
    }

    /// <summary>
    /// Watchers of the properties whose changes persist or apply; the output table and footswitch
    /// actions need the restored footswitch configs and the scan command, so they start here.
    /// </summary>
    private void SubscribeToProperties()
    {
        SetupOutputTable();
        BuildOutputTable();
        BuildInputCommands();
        BuildTimingsObservers();
        BuildDevicePatchStateObserver();
        SetupProperties();
        SetupAdvanced();
        WireAudioConfig();
    }

    /// <summary>
    /// The Art-Net check's result sets or clears the output message.
    /// </summary>
    private void SetupArtNetConfigs()
    {
        // The validation result is split into two filtered streams: false shows the invalid
        // message and true clears it. Both switch to the main thread before touching the message,
        // and both subscriptions are disposed with Disposables.
        ValidateArtNetConfigsCommand
            .Where(valid => !valid)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(ShowArtNetConfigsInvalidMessage)
            .AddToCompositeDisposable(Disposables);
        ValidateArtNetConfigsCommand
            .Where(valid => valid)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(ClearOutputMessage)
            .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// The audio clock texts read AudioConfig.IsAudioClockEnabled, so a change of it refreshes them.
    /// </summary>
    private void OnAudioConfigPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only this one property name matches. An event raised with no property name, meaning all
        // properties changed, does not match and is ignored.
        if (e.PropertyName == nameof(AudioConfig.IsAudioClockEnabled))
        {
            RaiseAudioClockPropertiesChanged();
        }
    }

    /// <summary>
    /// Re-validates the licence; the entitlement the service publishes repaints the account page.
    /// </summary>
    private async void ResolveLicenseState()
    {
        // The method is async void, so the catch keeps a validation failure from escaping to the
        // synchronization context. The HardwareId notification below still runs after a failure.
        try
        {
            await _licenseService.ValidateAsync();
        }
        catch (Exception e)
        {
            UiLogger.LogException(e);
        }

        this.RaisePropertyChanged(nameof(HardwareId));
    }

    /// <summary>
    /// The machine's IPv4 interfaces (loopback first) for the remote-control page's NIC list.
    /// </summary>
    private static IReadOnlyList<NicOption> GetAvailableNetworkInterfaces()
    {
        var options = new List<NicOption>();
        // The order follows NetworkUtils.GetNetworkInterfaces. With no interfaces the result is an
        // empty list, not null.
        foreach (var nic in NetworkUtils.GetNetworkInterfaces())
        {
            options.Add(new NicOption(nic.Name, nic.IpAddress, nic.NetworkMask));
        }

        return options;
    }

    /// <summary>
    /// A folder is writable when it can be created and a probe file written to and deleted from it.
    /// </summary>
    private static bool CheckFolderAvailableToWrite(string folder)
    {
        try
        {
            // CreateDirectory does nothing when the folder exists. When it has to create the
            // folder, the folder stays even if the probe fails later.
            System.IO.Directory.CreateDirectory(folder);
            // A random file name keeps the probe from clashing with an existing file in the
            // folder.
            var probe = System.IO.Path.Combine(folder, System.IO.Path.GetRandomFileName());
            System.IO.File.WriteAllBytes(probe, Array.Empty<byte>());
            System.IO.File.Delete(probe);
            return true;
        }
        catch (Exception)
        {
            // Any failure, from an invalid path to denied access, is reported as false with no
            // further detail.
            return false;
        }
    }

    /// <summary>
    /// The remote list of fixture database versions has no source in this tree (no feed client or
    /// address), so the reload lists nothing and says so in the log.
    /// </summary>
    private IObservable<IEnumerable<DeviceDatabaseUpdateDescription>> ReloadDevicesDatabaseRemoteVersions()
    {
        // Defer runs the log call at each subscription, not when the method is called. The
        // sequence completes without items, so subscribers see completion and no version list.
        return Observable.Defer(() =>
        {
            UiLogger.LogInfo("No remote fixture database version source is configured.");
            return Observable.Empty<IEnumerable<DeviceDatabaseUpdateDescription>>();
        });
    }

    private IObservable<DeviceDatabaseUpdateDescription> DownloadAndReplaceDeviceDatabaseVersion(DeviceDatabaseUpdateDescription input)
    {
        // Returns DownloadVersion's observable for the same description unchanged.
        return DownloadVersion(input);
    }

    /// <summary>
    /// Downloads the version's file to the database download name; only while the stored
    /// credentials allow a library download.
    /// </summary>
    private async System.Threading.Tasks.Task<DeviceDatabaseUpdateDescription> InnerDownloadVersion(DeviceDatabaseUpdateDescription input, System.Threading.CancellationToken ct, string fullName)
    {
        // This check runs before any network request, so a download that is not allowed fails
        // without creating or touching the target file.
        if (!_devicesDatabaseUpdater.IsDownloadAllowed)
        {
            throw new InvalidOperationException("Fixture database download is not allowed with the stored credentials.");
        }

        using var httpClient = new System.Net.Http.HttpClient();
        await using var source = await httpClient.GetStreamAsync(input.Uri, ct);
        // File.Create overwrites any existing file at fullName. The using declarations dispose the
        // target and then the source when the method ends.
        await using var target = System.IO.File.Create(fullName);
        await source.CopyToAsync(target, ct);
        // Returns the same description so the next stage in the chain receives the version it
        // started with.
        return input;
    }

    /// <summary>
    /// Puts the downloaded database in place of the writable database file.
    /// </summary>
    private IObservable<DeviceDatabaseUpdateDescription> ReplaceRalbenorDatabase(DeviceDatabaseUpdateDescription input)
    {
        // Observable.Start runs the copy on a background scheduler and emits input once. If the
        // downloaded file is absent, File.Copy throws and the error arrives as OnError. Passing
        // true overwrites the existing writable database.
        return Observable.Start(() =>
        {
            System.IO.File.Copy(AppSettings.GetRalbenorDatabaseDownloadFullName(), AppSettings.GetWritableDatabaseFullFileName(), true);
            return input;
        });
    }

    /// <summary>
    /// Re-reads the installed database version and marks it in the version list.
    /// </summary>
    private IPreferencesModelView InnerImportConfig(IPreferencesModelView inputViewModel)
    {
        // The property notification and the list highlighting both run through the UI thread
        // helper; the input is returned unchanged for the next stage.
        TimingProvider.ExecuteInUIThread(() =>
        {
            this.RaisePropertyChanged(nameof(CurrentRalbenorDatabaseVersion));
            HighlightCurrentlyUsedDatabase(DeviceDatabaseUpdateDescriptions, CurrentRalbenorDatabaseVersion);
        });
        return inputViewModel;
    }

    /// <summary>
    /// True only for a value that is exactly zero. For example, null gives false, TimeSpan.Zero
    /// gives true, and one millisecond gives false.
    /// </summary>
    private static bool IsZeroTimeout(TimeSpan? timeout) =>
        timeout.HasValue && timeout.Value.Equals(TimeSpan.Zero);

}
