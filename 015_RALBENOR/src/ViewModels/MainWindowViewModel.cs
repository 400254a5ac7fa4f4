/*
 * Holds the main window view model's state and its bound properties. It handles tab navigation and
 * the fixtures sub-view, the top-bar breadcrumb, oscillation type and speed, the fade-in readout
 * and page view models built on first use. SyncProgramFullNameFromConfigStore reads the show name,
 * bank and program from ShowManager and the configuration store, then writes Status and a
 * pipe-joined ProgramFullName. The ProgramFullName setter splits that string into the three
 * breadcrumb properties and raises HasBreadcrumb. Setting OscillationType asks
 * ResolveOscillationTypeAction whether to create a group, retarget the selected one or do nothing.
 * Fields marked [Reactive] become change-notifying properties through the ReactiveUI source
 * generator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows.Input;
using RALBENOR.Audio;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Midi;
using RALBENOR.Models;
using RALBENOR.Output;
using RALBENOR.Services;
using RALBENOR.VstPlugin;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels
{
    public partial class MainWindowViewModel : RalbenorBaseViewModel, IMainWindowViewModel, INotifyPropertyChanged, IPageNavigator, IShowSessionParticipant
    {

        #region Local Declarations

        /// <summary>
        /// A public field rather than a property, so setting it raises no change notification for
        /// bindings. It starts as true.
        /// </summary>
        public bool UpdateOscillation = true;

        public RALBENOR.Services.ShortcutService ShortcutService { get; set; }

        private const double _oscillationQualityOfLifeThresholdFadeRefresh = 0.1;
        private RALBENOR.Avalonia.ViewModels.Show.IBanksProgramsViewModel? _programViewModel;
        private IFixturesViewModel? _fixturesViewModel;
        private bool _isInitialised;
        private bool _isClosing;
        private RALBENOR.Avalonia.Views.FlexiblePanelOrder _panelOrder;
        private int _selectedTabIndex;
        private string _oscillationSpeed;
        private int _oscillationType;
        private string _status;
        private string _programFullName;
        private string _breadcrumbShow;
        private string _breadcrumbBank;
        private string _breadcrumbProgram;
        private BreadcrumbStage _breadcrumbStage;
        private readonly RALBENOR.Utils.Interfaces.IStorageService _storageService;
        private readonly RALBENOR.Commands.Core.ICommandManager _commandManager;
        private readonly RALBENOR.Utils.IRalbenorAssistant _assistant;
        private readonly RALBENOR.Data.BackgroundWorker.IPeriodicJobManager _periodicJobManager;
        private readonly IConfigurationStore _configStore;
        private readonly IShowPersistenceService _showPersistenceService;
        private readonly IFixtureStore _fixtureStore;
        private readonly IFixturePresenterCache _fixturePresenterCache;
        private readonly IFixtureSelection _fixtureSelection;
        private readonly IUiTickService _uiTickService;
        private readonly IMidiLearnService _midiLearnService;
        private readonly IVisibleFaderTracker _visibleFaderTracker;
        private readonly RALBENOR.Utils.IRalbenorDataConverter _dataConverter;
        private readonly IAutomationListService _automationListService;
        // The DinPixie V2 / firmware types are out of the build.
        private DeviceConnectedToasts? _deviceConnectedToasts;
        /// <summary>
        /// Toast helpers and the MIDI device provider are nullable, so code that reads them has to
        /// allow for them not being set yet.
        /// </summary>
        private MidiPlugInToasts? _midiPlugInToasts;
        private RALBENOR.Utils.Devices.MidiDeviceProvider? _midiDeviceProvider;
        // The DinPixie V2 / firmware types are out of the build.
        private long _lastUiTick;
        /// <summary>
        /// Keyed by string. The same dictionary instance backs the read-only MidiControls view
        /// below, so entries are added and removed here and never by replacing the field.
        /// </summary>
        private readonly Dictionary<string, RalbenorKnob> _midiControls = new();

        // Read-only view of the same knob instances. The dictionary is never
        // replaced, so a cached reference stays live.
        public IReadOnlyDictionary<string, RalbenorKnob> MidiControls => _midiControls;
        /// <summary>
        /// Get-only, so the output service is fixed once the object is built.
        /// </summary>
        public IOutputService OutputService { get; }
        private readonly Dictionary<string, RalbenorButton> _midiButtons = new();
        private readonly IGlobalAutomationService _globalAutomationService;
        private bool _canProcessCv;

        /// <summary>
        /// The ReactiveUI source generator turns each [Reactive] field into a public property with
        /// change notification; for example, ShowManager used in SyncProgramFullNameFromConfigStore
        /// comes from this field.
        /// </summary>
        [Reactive]
        private IShowManager? _showManager;

        [Reactive]
        private ObservableCollection<Show.IFixturesLogicalGroupViewModel>? _logicalGroups;

        private IFixtureLayoutService _fixtureLayoutService;
        private readonly IHardwareIdProvider _hardwareIdProvider;

        [Reactive]
        private RALBENOR.Data.Preferences? _preferences;

        private readonly IVstConnector _vstConnector;
        private bool _isBottomPanelShown;
        private readonly bool _isMacOs;

        [Reactive]
        private int _selectedFaderIndex;

        [Reactive]
        private bool _isFaderSelected;

        [Reactive]
        private Show.IFaderViewModel? _selectedFader;

        private int _oscillationSpeedIndex;
        private IPreferencesModelView _preferencesViewModelView;
        private readonly ILedMappingPageViewModel _ledMappingPageViewModel;
        private IDevicesPageViewModel? _devicesPageViewModel;
        private IArtNetDmxReceivePageViewModel? _artNetDmxReceivePageViewModel;

        [Reactive]
        private bool _isVisualiserVisible;

        [Reactive]
        private bool _isMidiLearnActive;

        private bool _isSyncingSelection;

        [Reactive]
        private int _fixtureCount;

        [Reactive]
        private int _universeCount;

        [Reactive]
        private int _deviceCount;

        [Reactive]
        private int _channelCount;

        [Reactive]
        private AudioTrigger? _audioTrigger;

        private readonly IAppSettings _appSettings;
        private readonly ISentryContextManager _sentryContextManager;
        private readonly ITempoCalculator _tempoCalculator;
        private readonly RALBENOR.ViewModels.Controls.FaderAttributes.IFaderAttributeViewModel _faderAttributeViewModel;
        // The 3-D visualiser is out of the build.

        [Reactive]
        private RALBENOR.ViewModels.Controls.FaderAttributes.IFaderAttributeViewModel? _activeFaderAttribute;

        [Reactive]
        private bool _isFaderAttributePanelOpen;

        private readonly RALBENOR.ViewModels.Controls.IOscillationLibraryViewModel _oscillationLibraryViewModel;

        [Reactive]
        private bool _isOscillationLibraryOpen;

        private ICommand? _openOscillationLibraryCommand;
        private ICommand? _closeOscillationLibraryCommand;
        private ICommand? _addToOscillationCommand;
        private ICommand? _clearOscillationCommand;
        private ICommand? _newOscillationGroupCommand;

        [Reactive]
        private bool _isUpdateAvailable;

        [Reactive]
        private bool _isUpdateDownloading;

        [Reactive]
        private string? _updateVersion;

        [Reactive]
        private bool _isUpdateReady;

        private string? _updateChannel;

        [Reactive]
        private string? _updateStatusText;

        private ICommand? _applyUpdateCommand;
        /// <summary>
        /// SerialDisposable disposes the previous subscription whenever a new one is assigned, so
        /// at most one update-check subscription is live at a time.
        /// </summary>
        private readonly SerialDisposable _updateCheckSubscription;
        /// <summary>
        /// Same single-live-subscription rule for the update download: assigning a new download
        /// subscription disposes the one before it.
        /// </summary>
        private readonly SerialDisposable _updateDownloadSubscription;
        private TimeSpan _updateCheckInterval;
        private DateTimeOffset _lastUpdateCheck;

        [Reactive]
        private bool _isAutoSaveEnabled;

        private ICommand? _undoCommand;
        private ICommand? _redoCommand;
        private ICommand? _copyCommand;
        private ICommand? _pasteCommand;
        private ICommand? _selectAllCommand;
        private ICommand? _deselectAllCommand;
        private GroupSelectionProjection? _groupSelectionProjection;
        /// <summary>
        /// The tuple parameter carries a Guid, an int and three strings; only its element types are
        /// fixed here.
        /// </summary>
        private ReactiveCommand<Tuple<Guid, int, string, string, string>, Unit>? _loadProgramCommand;
        private ReactiveCommand<RALBENOR.Data.Preferences, Unit>? _applyPreferencesCommand;
        private ReactiveCommand<string, Unit>? _openShowCommand;
        private ReactiveCommand<Unit, Unit>? _saveShowCommand;
        private ReactiveCommand<bool, Unit>? _toggleBlackoutCommand;
        private ReactiveCommand<Unit, Unit>? _newShowCommand;
        private ICommand? _exitCommand;
        private ReactiveCommand<Unit, Unit>? _saveShowAsCommand;
        private ReactiveCommand<int, Unit>? _selectTabCommand;
        private ReactiveCommand<Unit, bool>? _confirmCloseCommand;
        private ReactiveCommand<Unit, bool>? _confirmNewShowCommand;
        private ReactiveCommand<Unit, bool>? _confirmOpenShowCommand;
        private ReactiveCommand<Unit, Unit>? _closeShowCommand;
        private ICommand? _showAboutCommand;
        private ICommand? _showLicenceCommand;
        private readonly ICommand _openPreferencesCommand;
        private readonly ICommand _openHelpCommand;
        private ReactiveCommand<Unit, Unit>? _importFixturesCommand;
        private ReactiveCommand<Unit, Unit>? _exportFixturesCommand;
        private ReactiveCommand<Unit, Unit>? _mergeShowCommand;
        private readonly PalettesPanelViewModel _palettesPanelViewModel;
        private readonly GroupsPanelViewModel _groupsPanelViewModel;
        // The 3-D visualiser is out of the build.
        private readonly ICommand _aimAtPointCommand;
        private ReactiveCommand<Unit, Unit>? _nextProgramCommand;
        private ReactiveCommand<Unit, Unit>? _previousProgramCommand;
        private ReactiveCommand<Unit, Unit>? _nextBankCommand;
        private ReactiveCommand<Unit, Unit>? _previousBankCommand;
        private ReactiveCommand<Unit, Unit>? _playCommand;
        private ReactiveCommand<Unit, Unit>? _stopCommand;
        private ReactiveCommand<Unit, Unit>? _recordCommand;
        private ReactiveCommand<Unit, Unit>? _tapTempoCommand;
        private readonly ICommand _toggleBottomPanelCommand;

        [Reactive]
        private bool _isFullScreen;

        private readonly ICommand _toggleFullScreenCommand;
        private readonly ICommand _zoomInCommand;
        private readonly ICommand _zoomOutCommand;
        private string? _lastSavedPath;
        /// <summary>
        /// Assigning a new auto-save subscription disposes the previous one, so re-arming auto-save
        /// never leaves two timers running.
        /// </summary>
        private readonly SerialDisposable _autoSaveSubscription;
        private readonly ICommand _openDevicesCommand;
        private readonly ICommand _openLedMappingCommand;
        private readonly ICommand _openFixturesCommand;
        private readonly ICommand _openProgramsCommand;

        [Reactive]
        private bool _isDevicesPanelOpen;

        [Reactive]
        private bool _isPalettesPanelOpen;

        [Reactive]
        private bool _isGroupsPanelOpen;

        [Reactive]
        private bool _isAutomationPanelOpen;

        [Reactive]
        private bool _isMidiPanelOpen;

        private ICommand? _openVisualiserCommand;
        private ICommand? _closeVisualiserCommand;
        // The 3-D visualiser is out of the build.
        private readonly ICommand _selectNextFaderCommand;
        private readonly ICommand _selectPreviousFaderCommand;
        private readonly ICommand _raiseFaderCommand;
        private readonly ICommand _lowerFaderCommand;
        private readonly ICommand _fullFaderCommand;
        private readonly ICommand _zeroFaderCommand;
        private readonly ICommand _flashFaderCommand;
        private readonly ICommand _soloFaderCommand;
        private readonly ICommand _muteFaderCommand;
        private readonly ICommand _groupFadersCommand;
        private readonly ICommand _ungroupFadersCommand;
        private readonly ICommand _storePaletteCommand;
        private readonly ICommand _recallPaletteCommand;
        private readonly ICommand _clearSelectionCommand;
        private readonly ICommand _invertSelectionCommand;
        private bool _isDisposed;
        private bool _hasUnsavedChanges;
        private bool _isLoadingShow;

        #endregion

        #region Properties

        private AudioControl? _audioControl;
        public AudioControl? AudioControl
        {
            get => _audioControl;
            private set => _audioControl = value;
        }

        public IFixtureLayoutService FixtureLayoutService => _fixtureLayoutService;

        public IVisibleFaderTracker VisibleFaderTracker => _visibleFaderTracker;

        public IAutomationListService AutomationListService => _automationListService;

        public IHardwareIdProvider HardwareIdProvider => _hardwareIdProvider;
        public ILicenseGate LicenseGate => Services.LicenseGate;

        /// <summary>
        /// Unlike the MIDI dictionaries, this one has a public setter, so callers may swap the
        /// whole dictionary and a cached reference can go stale.
        /// </summary>
        public IDictionary<ToggleInstance, RalbenorToggle> Toggles { get; set; } = new Dictionary<ToggleInstance, RalbenorToggle>();

        public IVstConnector VstConnector => _vstConnector;

        private IMidiService? _midiService;
        public IMidiService? MidiService
        {
            get => _midiService;
            private set => _midiService = value;
        }

        /// <summary>
        /// Collects subscriptions so they can be disposed together. Disposing a CompositeDisposable
        /// also disposes anything added to it afterwards.
        /// </summary>
        private CompositeDisposable Disposables { get; set; } = new CompositeDisposable();
        public bool IsBottomPanelShown
        {
            get => _isBottomPanelShown;
            // RaiseAndSetIfChanged stores the value and raises PropertyChanged only when it
            // differs, so repeated writes of the same value are silent.
            set => this.RaiseAndSetIfChanged(ref _isBottomPanelShown, value);
        }
        /// <summary>
        /// Read-only flag set once in the backing field; it never changes over the view model's
        /// life.
        /// </summary>
        public bool IsMacOS => _isMacOs;
        public int TabSelectedIndex
        {
            get => _selectedTabIndex;
            private set
            {
                // Hand-written equality guard with the same effect as RaiseAndSetIfChanged: the
                // notification fires only on a real change. The private setter keeps outside code
                // from bypassing tab selection.
                if (_selectedTabIndex != value)
                {
                    _selectedTabIndex = value;
                    this.RaisePropertyChanged(nameof(TabSelectedIndex));
                }
            }
        }

        public void NavigateToTab(TabsType tab, string? view = null)
        {
            // When called from a non-UI thread, the call is sent to the Avalonia UI thread with
            // Invoke and runs the method again there. The tab and view-mode changes below
            // therefore always happen on the UI thread.
            if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess() == false)
            {
                global::Avalonia.Threading.Dispatcher.UIThread.Invoke(() => NavigateToTab(tab, view));
            }
            else
            {
                // The enum value is cast straight to the tab index, so the order of TabsType must
                // match the tab order that SelectTabAsync expects.
                Utils.Utils.FireAndForget(SelectTabAsync((int)tab, System.Threading.CancellationToken.None));
                
                // Driver-page sub-views: the fixtures tab hosts both the
                // universe and the channel view. Selecting Channels lands on
                // the channel view; selecting Universe lands on universe.
                if (string.IsNullOrWhiteSpace(view) == false
                    && tab == TabsType.FixturesView
                    && FixturesViewModel is not null)
                {
                    // The key is trimmed and lower-cased before matching, so " Channels " becomes
                    // "channels" and maps to ChannelView. An unrecognised key gives null, and the
                    // view mode is left unchanged.
                    var key = view.Trim().ToLowerInvariant();
                    global::RALBENOR.Models.Enums.FixturesViewMode? mode = key switch
                    {
                        "channel" or "channel_view" or "channel-view" or "channels" => global::RALBENOR.Models.Enums.FixturesViewMode.ChannelView,
                        "universe" or "universe_view" or "universe-view" or "universes" => global::RALBENOR.Models.Enums.FixturesViewMode.UniverseView,
                        _ => null
                    };
                    // The property pattern unwraps the nullable enum; the branch runs only when a
                    // mode was matched.
                    if (mode is { } target)
                    {
                        // Picks the first view-mode entry whose InitialValue equals the target. If
                        // no entry matches, SelectedViewMode is left as it was.
                        var match = FixturesViewModel.ViewModes
                            .FirstOrDefault(v => v.Value.InitialValue == target);
                        if (match is not null)
                        {
                            FixturesViewModel.SelectedViewMode = match;
                        }
                    }
                }
            }
        }

        public string Status
        {
            get => _status;
            set => this.RaiseAndSetIfChanged(ref _status, value);
        }

        public string ProgramFullName
        {
            get => _programFullName;
            set
            {
                // RaiseAndSetIfChanged returns the assigned value, not whether it changed. Parsing
                // therefore runs for every non-null assignment, even a repeat of the current
                // value. Assigning null stores null but leaves the breadcrumb segments as they
                // were.
                var changed = this.RaiseAndSetIfChanged(ref _programFullName, value);
                if (changed != null)
                {
                    ParseProgramFullName(value);
                }
            }
        }

        // Three-segment split of the program full name. Drives the
        // top-strip breadcrumb chip (`ShowName :: ActiveBank :: ActiveProgram`)
        // without each binding having to re-split the raw string per
        // paint. Empty fall-throughs so the UI hides the chip + any
        // segment cleanly when the user hasn't picked a Show yet.
        public string BreadcrumbShow
        {
            get => _breadcrumbShow;
            private set => this.RaiseAndSetIfChanged(ref _breadcrumbShow, value);
        }

        public string BreadcrumbBank
        {
            get => _breadcrumbBank;
            private set => this.RaiseAndSetIfChanged(ref _breadcrumbBank, value);
        }

        public string BreadcrumbProgram
        {
            get => _breadcrumbProgram;
            private set => this.RaiseAndSetIfChanged(ref _breadcrumbProgram, value);
        }

        /// <summary>
        /// Depends only on the program segment. For "Show|Bank|" it is false even though show and
        /// bank are set. It is not raised by the BreadcrumbProgram setter, so ParseProgramFullName
        /// raises it explicitly.
        /// </summary>
        public bool HasBreadcrumb => !string.IsNullOrEmpty(_breadcrumbProgram);

        // Picks the breadcrumb stage for the width of the left slot; the
        // narrower the slot, the fewer segments are shown.
        public static BreadcrumbStage StageForWidth(double leftSlotWidth)
        {
            // Each threshold is an inclusive lower bound, checked from widest to narrowest. For
            // example, 360 gives Full, 300 gives NoShow, 220 gives ProgramOnly and 219.9 gives
            // Chip.
            const double WidthFull = 360;
            const double WidthNoShow = 290;
            const double WidthProgramOnly = 220;
            if (leftSlotWidth >= WidthFull) return global::RALBENOR.ViewModels.BreadcrumbStage.Full;
            if (leftSlotWidth >= WidthNoShow) return global::RALBENOR.ViewModels.BreadcrumbStage.NoShow;
            if (leftSlotWidth >= WidthProgramOnly) return global::RALBENOR.ViewModels.BreadcrumbStage.ProgramOnly;
            return global::RALBENOR.ViewModels.BreadcrumbStage.Chip;
        }

        public BreadcrumbStage BreadcrumbStage
        {
            get => _breadcrumbStage;
            private set => this.RaiseAndSetIfChanged(ref _breadcrumbStage, value);
        }

        public void UpdateBreadcrumbStage(double leftSlotWidth)
        {
            // The stage setter notifies only when the stage changes, so resizing within one width
            // band raises nothing.
            BreadcrumbStage = StageForWidth(leftSlotWidth);
        }

        private void ParseProgramFullName(string? value)
        {
            // Null or empty clears all three segments. HasBreadcrumb is still raised so the chip
            // hides.
            if (string.IsNullOrEmpty(value))
            {
                BreadcrumbShow = string.Empty;
                BreadcrumbBank = string.Empty;
                BreadcrumbProgram = string.Empty;
                this.RaisePropertyChanged(nameof(HasBreadcrumb));
                return;
            }
            // Splits on '|'. "A|B|C" fills show, bank and program. "A|B" leaves the program empty.
            // In "A|B|C|D", segments after the third are ignored.
            var parts = value.Split('|');
            BreadcrumbShow = parts.Length > 0 ? parts[0] : string.Empty;
            BreadcrumbBank = parts.Length > 1 ? parts[1] : string.Empty;
            BreadcrumbProgram = parts.Length > 2 ? parts[2] : string.Empty;
            this.RaisePropertyChanged(nameof(HasBreadcrumb));
        }

        /// <summary>
        /// Manually refreshes <see cref="ProgramFullName"/>, <see cref="Status"/>, and the 
        /// three breadcrumb segments from <see cref="ShowManager"/> and the configuration store. 
        /// Call this when the top-bar breadcrumb and bottom status bar aren't updating.
        /// </summary>
        public void SyncProgramFullNameFromConfigStore()
        {
            // Any exception while reading the show or configuration is swallowed, so Status and
            // ProgramFullName keep their previous values.
            try
            {
                // Each missing link in the null-conditional chains falls back to an empty string
                // instead of failing.
                var show = ShowManager?.LoadedShow?.Name ?? string.Empty;
                var configState = _configStore?.Current;
                var activeBank = configState?.ActiveBank?.Name ?? string.Empty;
                var activeProgram = configState?.ActiveProgram?.Name ?? string.Empty;
                // Status is overwritten only when a program name exists, so an empty program
                // leaves the last status text in place.
                if (!string.IsNullOrEmpty(activeProgram))
                    Status = activeProgram;
                // The string is always pipe-joined. With nothing loaded it is "||", which is
                // non-empty, so parsing yields three empty segments and HasBreadcrumb becomes
                // false.
                ProgramFullName = $"{show}|{activeBank}|{activeProgram}";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null when there is no program view model, selected bank or selected program. The
        /// OscillationType setter then ignores writes.
        /// </summary>
        public Show.IOscillationManagerViewModel? OscillationManager => ProgramViewModel?.SelectedBank?.SelectedProgram?.GroupManager;

        public IEnumerable<Show.IFaderViewModel> GetFadersForOscillation()
            => FixturesViewModel.SelectedFaders.Where(CanBeAddedToOscillation).ToArray();

        /// <summary>
        /// The only condition is being non-null, so null entries in the selection are dropped and
        /// every other fader qualifies.
        /// </summary>
        public bool CanBeAddedToOscillation(Show.IFaderViewModel? fader) => fader != null;

        /// <summary>
        /// Decide what the OSC Func switch should do given its
        /// pre-mutation state and whether an oscillation group is
        /// currently selected:
        ///   <list type="bullet">
        ///   <item>group selected → retarget the selected group's Func.</item>
        ///   <item>0 → 1..N without a selected group → build a new group
        ///         from the selected faders.</item>
        ///   <item>1..N → any without a selected group → no-op.</item>
        ///   </list>
        /// </summary>
        public static OscillationTypeAction ResolveOscillationTypeAction(int previousType, bool hasSelection)
        {
            // Only a previous type of 0 is treated differently; every non-zero previous type
            // behaves the same. For example, (0, false) gives Create, (0, true) gives Retarget and
            // (3, false) gives None.
            if (previousType == 0)
            {
                return hasSelection ? OscillationTypeAction.Retarget : OscillationTypeAction.Create;
            }
            return hasSelection ? OscillationTypeAction.Retarget : OscillationTypeAction.None;
        }

        /// <summary>
        /// Global Selection > OSC Func binding. Acts on the currently-selected
        /// group if any; otherwise creates a group using the chosen wave
        /// shape, applied to the pre-selected faders. So the user can
        /// pre-pick faders, pick a type, and have it work without
        /// having to pre-create a group first.
        /// </summary>
        public int OscillationType
        {
            get => _oscillationType;
            set
            {
                var manager = OscillationManager;
                // An equal value or a missing manager returns before the backing field is set.
                // With no selected program, the bound control's new value is therefore not stored
                // and the getter keeps returning the old one.
                if (_oscillationType == value || manager is null)
                    return;

                switch (ResolveOscillationTypeAction(_oscillationType, manager.Selected is not null))
                {
                    case OscillationTypeAction.Create:
                        var faders = GetFadersForOscillation();
                        // The speed is taken from OscillationSpeedCalculated at the current speed
                        // index, so that index must be valid for that collection when a group is
                        // created.
                        var speed = RALBENOR.Data.AppConstraints.OscillationSpeedCalculated[OscillationSpeedIndex];
                        // The int is cast to OscillationFunc without a range check, so the value
                        // passed in must be a valid function number.
                        manager.Add(faders, (RALBENOR.Data.Models.OscillationFunc)value, speed);
                        break;
                    case OscillationTypeAction.Retarget:
                        // The null-forgiving operator holds here because Retarget is returned only
                        // when Selected is not null.
                        manager.Selected!.Func = (RALBENOR.Data.Models.OscillationFunc)value;
                        break;
                    case OscillationTypeAction.None:
                        // Nothing to change; RaiseAndSetIfChanged below still
                        // keeps the bound _oscillationType in sync.
                        break;
                }

                // Runs after each of the three actions, so the stored type always reflects the
                // last accepted write once a manager exists.
                this.RaiseAndSetIfChanged(ref _oscillationType, value);
            }
        }

        public int OscillationSpeedIndex
        {
            get => _oscillationSpeedIndex;
            set
            {
                // The field is stored first, so the label below reads the new index. The index
                // must be valid for AppConstraints.OscillationSpeeds.
                this.RaiseAndSetIfChanged(ref _oscillationSpeedIndex, value);
                // Index 0 gives the speed text followed by a trailing space and no suffix. Any
                // other index adds the localised "MainOscillationBarSuffix" text, or the key
                // itself if no translation is found.
                OscillationSpeed = $"{RALBENOR.Data.AppConstraints.OscillationSpeeds[OscillationSpeedIndex]} " +
                                   (OscillationSpeedIndex == 0
                                       ? string.Empty
                                       : $"{Localization.FindLocalizedStringOrReturnTheKey("MainOscillationBarSuffix")}");
            }
        }

        public string OscillationSpeed
        {
            get => _oscillationSpeed;
            set => this.RaiseAndSetIfChanged(ref _oscillationSpeed, value);
        }

        public RALBENOR.Avalonia.ViewModels.Show.IBanksProgramsViewModel? ProgramViewModel
        {
            get => _programViewModel;
            set => this.RaiseAndSetIfChanged(ref _programViewModel, value);
        }

        /// <summary>
        /// Top-bar Fade IN readout binding. Proxies to the currently selected
        /// program's <see cref="Show.IProgramViewModel.FadeIn"/>.
        /// Returns 0 when no program is selected.
        /// </summary>
        public double SelectedProgramFadeIn
        {
            // Reads through the selected bank to its selected program and shows 0 when any link is
            // missing.
            get => ProgramViewModel?.SelectedBank?.SelectedProgram?.FadeIn ?? 0d;
            set
            {
                var program = ProgramViewModel?.SelectedBank?.SelectedProgram;
                // With no selected program the write is dropped and no notification is raised.
                if (program == null) return;
                program.FadeIn = value;
                // Raised here because the value lives on the program; this notification is what
                // makes the top-bar binding read it again.
                this.RaisePropertyChanged(nameof(SelectedProgramFadeIn));
            }
        }

        public IFixturesViewModel FixturesViewModel
        {
            // Throws NullReferenceException until a fixtures view model is assigned. Code that
            // reads this property, such as GetFadersForOscillation, must run only after
            // assignment.
            get => _fixturesViewModel ?? throw new NullReferenceException(nameof(_fixturesViewModel));
            private set => this.RaiseAndSetIfChanged(ref _fixturesViewModel, value);
        }
        public IPreferencesModelView PreferencesViewModel
        {
            get
            {
                return _preferencesViewModelView;
            }
        }
        public ILedMappingPageViewModel LedMappingPageViewModel => _ledMappingPageViewModel;
        public IDevicesPageViewModel DevicesPageViewModel
        {
            get
            {
                // Created on first read with the shared services and this view model, then cached,
                // so later reads return the same instance.
                IDevicesPageViewModel devicesPageViewModel = _devicesPageViewModel
                                                             ?? new DevicesPageViewModel(Services, this);
                _devicesPageViewModel = devicesPageViewModel;
                return devicesPageViewModel;
            }
        }
        /// <summary>
        /// The Art-Net receive page's view model, made on first read: its constructor takes this
        /// view model from the services, which hold it only once this one is built.
        /// </summary>
        public IArtNetDmxReceivePageViewModel ArtNetDmxReceivePageViewModel =>
            _artNetDmxReceivePageViewModel ??= new ArtNetDmxReceivePageViewModel(Services);
        #endregion
    }
}
