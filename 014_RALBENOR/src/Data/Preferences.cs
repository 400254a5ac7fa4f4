using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Threading;
using RALBENOR.Enums;
using Serilog;
using RALBENOR.Audio;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Selection;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.Store;
using RALBENOR.Utils;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Data;

/// <summary>
/// A comprehensive configuration class that manages both persistent and runtime application settings.
/// Provides centralized configuration management for lighting control, network communication,
/// audio processing, MIDI integration, and user interface preferences with property change notifications.
/// </summary>
public partial class Preferences : ReactiveObject, IVersionedSettings
{
    /// <summary>
    /// Initialises the preferences with their default values.
    /// </summary>
    public Preferences()
    {
        // The default receive port is stored as a string, as the property type requires, so 57110
        // is held as "57110".
        RecieveOscPort = 57110.ToString();
        _license = new License();
        // Constructed here so the list is never null before settings are loaded.
        OutputConfigs = new List<OutputConfig>();
        AudioConfig = new AudioConfig();
        MidiConfig = new MidiConfig();
        // The two footswitches differ only by channel index, 0 and 1, and both start normally open
        // with no action bound to any click gesture.
        Footswitch1 = new FootswitchConfig
        {
            ChannelIndex = 0,
            SelectedType = FootswitchType.NormallyOpen,
            SingleClickAction = ActionType.NoAction,
            DoubleClickAction = ActionType.NoAction,
            ClickAndHoldAction = ActionType.NoAction
        };
        Footswitch2 = new FootswitchConfig
        {
            ChannelIndex = 1,
            SelectedType = FootswitchType.NormallyOpen,
            SingleClickAction = ActionType.NoAction,
            DoubleClickAction = ActionType.NoAction,
            ClickAndHoldAction = ActionType.NoAction
        };
    }

    /// <summary>
    /// Persisted settings schema version. Assigned by the caster at load time;
    /// stripped by the caster before save. Runtime callers read but should not write.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Gets or sets whether debug output is written to the output debug folder.
    /// </summary>
    [Reactive]
    private bool _outputDebugActive;
    
    /// <summary>
    /// Gets or sets the path to the output debug folder for logging application debug information.
    /// This folder stores debug output files for troubleshooting and development purposes.
    /// </summary>
    [Reactive]
    private string _outputDebugFolder = string.Empty;
    
    /// <summary>
    /// Gets or sets the currently selected language identifier for the application interface.
    /// This value is persisted across application restarts.
    /// </summary>
    public string SelectedLanguage { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the move mode used by the Fixture Attribute Manager faders when
    /// applying a target value to selected fixtures. Defaults to Linear which keeps
    /// the previous behaviour.
    /// </summary>
    public FaderMoveMode FixtureAttributeManagerFaderMoveMode { get; set; } = FaderMoveMode.Linear;

    /// <summary>
    /// Gets or sets which MIDI input library the application uses. Takes effect on the
    /// next application launch. Defaults to DryWetMidi.
    /// </summary>
    public MidiProviderType MidiProvider { get; set; } = MidiProviderType.DryWetMidi;

    /// <summary>
    /// Gets or sets the default programmer mode (Edit or Live) applied when the
    /// programmer becomes non-empty and the user has not manually toggled mode.
    /// Defaults to Edit.
    /// </summary>
    public RalbenorMode DefaultProgrammerMode { get; set; } = RalbenorMode.Edit;

    /// <summary>
    /// Release channel the user wants to receive. Defaults to <see cref="RalbenorStage"/> Stable.
    /// Persisted as long as the Preferences file survives an install/uninstall.
    /// </summary>
    public RalbenorStage SelectedUpdateChannel { get; set; } = RalbenorStage.Stable;

    /// <summary>
    /// Whether the user has explicitly chosen a release channel via the settings dialog.
    /// False until they interact with the UI; used to decide whether to show the one-shot
    /// nudge for users on a beta/alpha build who have not yet chosen a channel.
    /// </summary>
    public bool HasConfiguredUpdateChannel { get; set; } = false;

    /// <summary>
    /// When true, ralbenor automatically downloads new build artefacts on the user's chosen channel.
    /// False = check-only (notify, but do not download or install without explicit action).
    /// </summary>
    public bool AutoDownloadUpdates { get; set; } = false;

    /// <summary>
    /// The most recent ralbenor version the user has acknowledged in the 'What's New' dialog.
    /// Used to show a one-shot dialog after a successful upgrade.
    /// Empty string means the user has never been shown the dialog (first install or fresh start).
    /// </summary>
    public string LatestSeenRalbenorVersion { get; set; } = string.Empty;

    /// <summary>
    /// Host name captured at first run. Retained for reference; no longer used for
    /// licence identification (which is now account-based via the ralbenor-updater proxy).
    /// </summary>
    public string LegacyHardwareId { get; set; } = string.Empty;

    /// <summary>
    /// Random per-install identifier (GUID) used only for anonymous usage data.
    /// Generated on first launch and carried through updates; regenerated on fresh install.
    /// No relation to the legacy hardware fingerprint or to the licensee's account.
    /// </summary>
    public Guid ApplicationInstanceId { get; set; } = Guid.Empty;

    /// <summary>
    /// Whether the user has opted in to sending anonymous usage data on every launch.
    /// Default: true (opt-out). The user may disable this in Settings at any time.
    /// </summary>
    public bool SendUsageData { get; set; } = true;

    /// <summary>
    /// The <c>UserTermsAndConditionsOfPurchase.CurrentVersion</c> string the user
    /// accepted on first launch. Blank (or set to <c>"pending"</c> by the first-launch
    /// initialiser) triggers <c>FirstLaunchViewModel</c> on every startup until a
    /// real accepted value is recorded.
    /// </summary>
    public string EulaAcceptedVersion { get; set; } = string.Empty;

    /// <summary>
    /// Whether this is the first time the application has been launched.
    /// This property tracks whether the first launch initialization has been completed.
    /// </summary>
    public bool IsFirstLaunch { get; set; } = true;

    /// <summary>
    /// Gets or sets whether the application automatically displays the device list at startup.
    /// This property controls if the device manager view is shown when the application launches.
    /// </summary>
    public bool ShowListOfDevicesAtStartup { get; set; } = true;
    
    /// <summary>
    /// Gets or sets whether the application automatically checks for updates when starting.
    /// This property controls if the application performs an automatic update check at launch.
    /// </summary>
    public bool CheckUpdateOnStart { get; set; } = true;
    
    /// <summary>
    /// Enables or disables OSC message reception from a user configured UDP socket.
    /// </summary>
    public bool EnableOsc { get; set; } = true;
    
    /// <summary>
    /// The last OSC port that has been connected to when a connection was successfully made through the option to choose a specified port.
    /// </summary>
    public string RecieveOscPort { get; set; }
    
    /// <summary>
    /// The last selected Art-Net DMX input device that was successfully connected to.
    /// Persists the device ID between sessions for automatic reconnection.
    /// </summary>
    public string SelectedArtNetDmxInputDevice { get; set; }

    private License _license;
    
    /// <summary>
    /// Stores the product key Ralbenor requires to unlock features and maintain continuity of service
    /// </summary>
    public License License
    {
        get => _license;
        // Assigning a new licence raises a property change notification so listeners can save it;
        // changes made inside the existing licence object do not pass through this setter.
        set => this.RaiseAndSetIfChanged(ref _license, value);
    }
    
    /// <summary>
    /// Stores an offline backup of RALBENOR's license lifecycle, licence type and entitlements
    /// </summary>
    public string LicenseOffline { get; set; } 
    
    /// <summary>
    /// Gets or sets whether the LED mapping initial help tip has been closed by the user.
    /// This property tracks if the tip message should be displayed when the LED mapping button is accessed.
    /// </summary>
    public bool CloseLedMappingTip { get; set; } = false;
    
    /// <summary>
    /// Gets or sets the list of Output Configurations.
    ///
    /// OutputConfigs are container that contain a list of OutputStates and a name, such as "My Composition V225"
    /// An OutputState contains parameters from the OutputDisplayWindowViewModel and the OutputDisplayWindow such as WindowPosition
    /// </summary>
    [Reactive]
    private List<OutputConfig> _outputConfigs;

    /// <summary>
    /// Gets or sets the list of favourite entries.
    /// </summary>
    [Reactive]
    private List<FavouriteEntry> _favourites;
    
    /// <summary>
    /// The byte value representing the frame rate (FPS) for rendering the UI during a live show.
    /// This is a byte to save disk writes. 
    /// </summary>
    public byte UiRenderingFps { get; set; } = RALBENOR.Utils.Utils.ConvertMillisecondsToFps(50);
    
    /// <summary>
    /// The target packets per second for a given DMX port.
    /// </summary>
    [Reactive]
    private int _fps = 44;
    
    /// <summary>
    /// The port ArtNet outputs DMX from.
    /// </summary>
    public ushort ArtNetSendFromPort { get; set; } = 0;

    /// <summary>
    /// Frames per second the DIN Pixie write loop ticks at when the channel has an
    /// active recording target. Encoded as a byte for the same reason as the other
    /// FPS fields — to keep Preferences serialisation small, since it persists on
    /// most preferences-save events.
    /// </summary>
    public byte DinPixieRecordFps { get; set; }

    /// <summary>
    /// Record mode for DinPixie devices only. When true, each ArtNet receive for a
    /// target universe triggers an immediate forwarded write so changes appear with
    /// ~0 ms latency at the cost of outbound USB rate; when false, the configurable
    /// <see cref="DinPixieRecordFps"/> tick drives the write loop, decoupling write
    /// rate from ArtNet receive arrival for cleaner captures. Captured streaming
    /// driver art writes never participate in the reactive loop regardless of this
    /// setting.
    /// </summary>
    public bool DinPixieRecordFromArtNet { get; set; }

    /// <summary>
    /// Stores per-contributor priority and per-channel bounds for RALBENOR's state merge.
    /// Keys are <see cref="RALBENOR.Interfaces.State.IMergeContributor.Id"/>; missing entries
    /// are filled from the contributor's code-default at registration time and persisted
    /// on the next save.
    /// </summary>
    public List<MergeContributorSettings> MergeContributorSettings { get; set; } = [];

    /// <summary>
    /// Stores keys of one-off UI messages the user has already seen and chosen
    /// not to be shown again. Available to any view or message-showing engine
    /// that needs per-message suppression.
    /// </summary>
    public List<string> ShownMessages { get; set; } = [];
    
    /// <summary>
    /// The persisted library of user-defined oscillation presets. Wraps a flat list of
    /// <see cref="OscillationPreset"/> records; mutations fire PropertyChanged so the
    /// Preferences save debounce picks them up.
    /// </summary>
    public OscillationLibraryStore OscillatorsLibrary { get; set; } = new OscillationLibraryStore();

    /// <summary>
    /// The last selected fixture database folder path.
    /// This is sent to the server during license checks to indicate which database is in use.
    /// </summary>
    public string? FixturesDatabaseFolder { get; set; }

    /// <summary>
    /// Gets or sets the audio configuration.
    /// </summary>
    [Reactive]
    private AudioConfig _audioConfig;

    /// <summary>
    /// Gets or sets the MIDI configuration.
    /// </summary>
    [Reactive]
    private MidiConfig _midiConfig;

    /// <summary>
    /// These backing fields bypass the setters, so the defaults of 500, 500, 250 and 500 ms are not
    /// clamped; they already lie inside the 1 to 1000 range the setters enforce.
    /// </summary>
    private int _doubleClickHoldTimeSetting = 500;
    private int _clickAndHoldTimeSetting = 500;
    private int _midiDoubleClickHoldTimeSetting = 250;
    private int _midiClickAndHoldTimeSetting = 500;

    /// <summary>
    /// Gets or sets the maximum time interval in milliseconds within which two consecutive actions (such as mouse clicks or gesture)
    /// are interpreted as a double-click (or double-tap on touch devices).
    /// </summary>
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public int DoubleClickHoldTimeSetting
    {
        get => _doubleClickHoldTimeSetting;
        set
        {
            // Values outside 1 to 1000 ms are clamped before they are stored, so 0 becomes 1 and
            // 5000 becomes 1000; a zero or negative window can never be stored. The clamped value
            // is compared with the current one, so assigning 2000 while 1000 is already stored
            // raises no change notification.
            var ct = Math.Clamp(value, 1, 1000);
            this.RaiseAndSetIfChanged(ref _doubleClickHoldTimeSetting, ct);
        }
    }
    
    /// <summary>
    /// Gets or sets the minimum time interval in milliseconds required to distinguish between a click and a click-and-hold action.
    /// </summary>
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public int ClickAndHoldTimeSetting
    {
        get => _clickAndHoldTimeSetting;
        set
        {
            // Clamped to 1 to 1000 ms, as for the double-click window, so a hold threshold of 0 or
            // above one second is never stored.
            var ct = Math.Clamp(value, 1, 1000);
            this.RaiseAndSetIfChanged(ref _clickAndHoldTimeSetting, ct);
        }
    }

    /// <summary>
    /// Same as <see cref="DoubleClickHoldTimeSetting"/>, but for MIDI.
    /// </summary>
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public int MidiDoubleClickHoldTimeSetting
    {
        get => _midiDoubleClickHoldTimeSetting;
        set
        {
            // Clamped to 1 to 1000 ms, the same range as the non-MIDI setting, even though this
            // one defaults to 250.
            var ct = Math.Clamp(value, 1, 1000);
            this.RaiseAndSetIfChanged(ref _midiDoubleClickHoldTimeSetting, ct);
        }
    }
    
    /// <summary>
    /// Same as <see cref="ClickAndHoldTimeSetting"/>, but for MIDI.
    /// </summary>
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public int MidiClickAndHoldTimeSetting
    {
        get => _midiClickAndHoldTimeSetting;
        set
        {
            // Clamped to 1 to 1000 ms, the same range as the non-MIDI click-and-hold setting.
            var ct = Math.Clamp(value, 1, 1000);
            this.RaiseAndSetIfChanged(ref _midiClickAndHoldTimeSetting, ct);
        }
    }

    /// <summary>
    /// Configuration of the first footswitch input channel.
    /// </summary>
    [Reactive]
    private FootswitchConfig _footswitch1;

    /// <summary>
    /// Configuration of the second footswitch input channel.
    /// </summary>
    [Reactive]
    private FootswitchConfig _footswitch2;
    
    /// <summary>
    /// Stores the selected radio buttons for the 'Add a Strip' onscreen control dialog.
    /// </summary>
    public AddStripDialogParametersState AddStripDialogParameters { get; set; } = new AddStripDialogParametersState();

    /// <summary>
    /// Whether the interactive walkthrough has been completed or dismissed. Once
    /// true the tour never auto-launches; the user can manually replay it from
    /// the Help menu.
    /// </summary>
    [SuppressMessage("ReSharper", "PropertyCanBeMadeInitOnly.Global")]
    public TutorialSettings TutorialSettings { get; set; } = new TutorialSettings();
    
    /// <summary>
    /// Stores the selection method a user has selected when using LED mapping
    /// </summary>
    public SelectionMethod LedMappingSelectionMethod { get; set; }

    /// <summary>
    /// Represents the default resolution width used for output rendering.
    /// </summary>
    [SuppressMessage("ReSharper", "UseNameofExpressionForPartOfTheString")]
    [SuppressMessage("ReSharper", "WithExpressionModifiesAllMembers")]
    public int PreviewResolutionWidth { get; set; } = 1920;

    /// <summary>
    /// Represents the default resolution height used for output rendering.
    /// </summary>
    [SuppressMessage("ReSharper", "UseNameofExpressionForPartOfTheString")]
    [SuppressMessage("ReSharper", "WithExpressionModifiesAllMembers")]
    public int PreviewResolutionHeight { get; set; } = 1080;

    /// <summary>
    /// When true, the output rendering pipeline composites every output's pixels onto
    /// a single shared merged canvas at the output's fixed dimensions
    /// (Constants.FixedOutputWidth × FixedOutputHeight); each output then renders from
    /// the merged pixel buffer (translated to its own viewport) instead of building its
    /// own per-output BackgroundColour + FixtureGeometry blend. Default <c>false</c> preserves
    /// existing per-output rendering unless the user opts in.
    /// </summary>
    public bool PreviewMergeCanvases { get; set; }

    /// <summary>
    /// Per-output display preferences keyed by RalbenorDisplayInfo.ID.
    /// Stores last-used layout, content, and geometry adjustments.
    /// </summary>
    public Dictionary<string, ExternalDisplayPreference> ExternalDisplayPreferences { get; set; } = [];

    /// <summary>
    /// Last reported firmware version per DIN Pixie, keyed by serial number.
    /// Used to surface a "firmware update recommended" indicator on the device
    /// view when a USB-connected DIN Pixie reports an outdated firmware build.
    /// Stored as parsed build numbers per Constants.DinPixieMinimumFirmwareBuild
    /// — trailing letters on the firmware version (e.g. "017c") are stripped on
    /// parse since RALBENOR never sends firmware updates, so suffix variants must not
    /// trigger the indicator. Persisted as plain preferences state; cleared
    /// per-device when the touchscreen manual-OTA path writes an MT firmware
    /// image, since MT exposes no version probe and we want the indicator to
    /// revert to "RALBENOR has no record of this device's firmware" rather than
    /// surface a stale number from before the MT update.
    /// </summary>
    public ConcurrentDictionary<string, DinPixieFirmwareSeen> DinPixieFirmwareSeen {
        get;
        // A null assignment, such as a missing or null JSON value, yields an empty map instead of
        // null, so callers never need a null check. A non-null map is copied into a new one, so
        // serial keys always compare case-insensitively whatever comparer the incoming map used,
        // and later changes to the passed-in map do not reach this one. If the incoming map holds
        // two serials differing only in case, the copy throws because the keys collide.
        set => field = value == null
            ? new ConcurrentDictionary<string, DinPixieFirmwareSeen>(StringComparer.OrdinalIgnoreCase)
            : new ConcurrentDictionary<string, DinPixieFirmwareSeen>(value, StringComparer.OrdinalIgnoreCase);
    } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Persistent write-in-progress flag for any DIN Pixie firmware update. Written
    /// by <see cref="RALBENOR.App.DinPixieFirmwareUpdater"/> on Windows / macOS / Linux
    /// before triggering the bootloader (touch, arm64 .deb, or local cmd.exe bundle
    /// for x86_64 .deb on Windows), and cleared once RALBENOR's subsequent inventory
    /// scan observes the device back in RALBENOR mode with its post-update version
    /// stamp. A non-null value for a serial means a touchscreen firmware flash
    /// is in flight: server discovery accepts the cross-device MAC announcement
    /// arriving from the identity swap (USB driver re-enumerates the Pixie under
    /// its partner's ethernet MAC during recovery) and routes it to the
    /// destined device's pending restore, instead of treating the announcement
    /// as a foreign MAC and dropping it. The flag also disables receive-thread
    /// health alerts for the serial during the in-flight window, which throws
    /// away the short-lived user-perceived inactive-device alert that would
    /// otherwise briefly fire on a touchscreen flash. Stored UTC; the auto-
    /// expire pass discards entries older than Constants.DinPixieWriteInProgress
    /// Timeout (10 minutes) so an orphaned flag — e.g. the user closes RALBENOR
    /// mid-flash and then removes the device before relaunching — stops
    /// suppressing genuine MAC drift from the device's announcements.
    /// Stamping the DateTime rather than a bool gives us live observability (the
    /// UI can display "updating since Xs ago") without re-reading the device,
    /// and a free side-effect: future concurrent-update detection can check
    /// whether any other serial is currently in a relaunch window.
    /// </summary>
    public ConcurrentDictionary<string, DateTime> DinPixieFirmwareWriteInProgress {
        get;
        // Same rule as the firmware-seen map: null becomes an empty case-insensitive map, and a
        // given map is copied so the case-insensitive comparer always applies. A serial written in
        // upper case and looked up in lower case finds the same timestamp. Two keys differing only
        // in case in the incoming map make the copy throw.
        set => field = value == null
            ? new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase)
            : new ConcurrentDictionary<string, DateTime>(value, StringComparer.OrdinalIgnoreCase);
    } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Authoritative record of which RALBENOR channel a serial was assigned to before a
    /// self-trigger firmware flash, surviving RALBENOR restarts. Written by <see cref="RALBENOR.App.DinPixieFirmwareUpdater"/>
    /// on every flash start; cleared once <c>promoteIfCommitted</c> persists
    /// <c>(serial, channel)</c> to <c>pixieSettings.dinPixies</c> (the durable record), once
    /// provisional retention converges when promotion did not persist (the integrity check
    /// failed or the disk wasn't writable), OR by the auto-expire pass when the entry has been
    /// parked past <c>Constants.DinPixielatedIdentityResistanceMinutes</c> with no destination
    /// observed. A non-null value combined with a serial
    /// present in the discovered inventory lets the on-resolution path suppress
    /// <c>contributor.AddToState</c> for the channel and (for desktop Pixies)
    /// drive <c>DisableAutoSwap</c> on the identity-swap service until the
    /// reconciler converges — preventing a <c>SaveUserPixie</c>-induced reorder
    /// from stripping the device's MAC and breaking the swap service's pairing.
    ///
    /// Lives in Preferences rather than in <c>DinPixie</c> state because runtime
    /// state is destroyed on graceful shutdown; if RALBENOR closes during recovery,
    /// the marker must survive so the next launch's auto-resume knows which
    /// channel the device was holding and can re-suppress channel persistence
    /// until the drift is corrected.
    /// </summary>
    public ConcurrentDictionary<string, string> DinPixiePendingRestore {
        get;
        // Same rule again: null becomes an empty case-insensitive map, and any other map is copied
        // under the case-insensitive comparer, so pending restores keyed by serial match
        // regardless of letter case.
        set => field = value == null
            ? new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new ConcurrentDictionary<string, string>(value, StringComparer.OrdinalIgnoreCase);
    } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets or sets the value indicating whether LED-mapped fixtures are hidden from the programmer.
    /// When set to true, fixtures that are part of an LED mapping configuration are excluded from the programmer view.
    /// This will be used in more sophisticated screen mapping that won't require entire fixtures as a minimum.
    /// </summary>
    public bool HideLedMappedFixtures { get; set; }

    /// <summary>
    /// How program buttons are matched to recalled scenes during cue playback.
    /// </summary>
    public ProgramSelectionMode ProgramSelectionMode { get; set; } = ProgramSelectionMode.IdWithFallback;
    
    /// <summary>
    /// Indicates whether the Scene List is rendered as a ListView (true) or DataGrid (false).
    /// </summary>
    public bool SceneListViewMode { get; set; }

    /// <summary>
    /// Default zoom in the patch editor when the user switches mode to Patch.
    /// Displayed cell width is max(14px floor, zoom × column height for Exa sizing heuristics).
    /// </summary>
    public double PatchGridZoomLevel { get; set; } = 12d;

    /// <summary>
    /// Server-asserted license tier on the last successful status check. Consumers
    /// outside a session (therefore dialogs, adders, services, startup gates)
    /// read this rather than <see cref="License.LicenseTier"/>. Defaults to
    /// <see cref="LicenseTier.None"/> so an unlicensed install is treated as
    /// unlicensed until the first server response lands.
    /// </summary>
    public LicenseTier LastKnownLicenseTier { get; set; }

    /// <summary>
    /// Indicates the last recorded width of the main application window.
    /// </summary>
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public double WindowWidth {
        get;
        // This setter raises no change notification, unlike the reactive properties, so window
        // geometry changes alone do not prompt listeners to save.
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Indicates the last recorded height of the main application window.
    /// </summary>
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    public double WindowHeight {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    }
    
    /// <summary>
    /// Indicates the last recorded X position of the main application window.
    /// </summary>
    public int WindowPositionX {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    }
    
    /// <summary>
    /// Indicates the last recorded Y position of the main application window.
    /// </summary>
    public int WindowPositionY {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Quicklink to allow users to reopen the last show they had opened
    /// </summary>
    public string LastShow
    {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    } = string.Empty;
    
    /// <summary>
    /// The name of the show that was active and will be restored when the application is next started.
    /// </summary>
    public string StartupShowName
    {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    } = string.Empty;
    
    /// <summary>
    /// Whether the host machine's 3D GPU pipeline has been verified end-to-end: a GL context
    /// is created and a sample output window rendered through GlFramebuffer +
    /// GlContextBlitRenderer + GlScreen. Set by the first-launch graphics check.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public bool ObveZa3D {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Whether the visualiser should be rendered on the main patch screen. Default is off.
    /// </summary>
    public bool ShowVisualiser {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Whether the visualiser floor grid is visible.
    /// </summary>
    public bool VisualiserGridShown {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    } = true;

    /// <summary>
    /// Whether the visualiser snaps drags and orbits to fixed increments.
    /// </summary>
    public bool VisualiserSnap {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    } = true;

    /// <summary>
    /// Whether per-fixture banner-name labels are shown above each fixture in the visualiser.
    /// </summary>
    public bool VisualiserLabelsShown {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    } = true;

    /// <summary>
    /// Current camera preset, persisted so the view restores on next launch.
    /// </summary>
    public VisualiserViewpoint VisualiserViewpoint {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Whether the visualiser camera is actively orbiting fixtures, persisted so the
    /// state survives restart.
    /// </summary>
    public bool VisualiserOrbiting {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Azimuth angle (radians) of the orbit camera, persisted so it spins from the same
    /// place after restart instead of re-seeding it.
    /// </summary>
    public float? VisualiserOrbitYaw {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Elevation angle (radians) of the orbit camera, persisted alongside
    /// <see cref="VisualiserOrbitYaw"/>.
    /// </summary>
    public float? VisualiserOrbitPitch {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Whether the visualiser projection is perspective (true) or plan (false), persisted so
    /// the projection chosen for a fixture location view survives restart.
    /// </summary>
    public bool VisualiserPerspective {
        get;
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Per-manufacturer visualiser model choice, persisted so a fixture's chosen model
    /// survives restart. Keyed by ManufacturerId; falls back to
    /// <see cref="FixtureModelChoice.Iex"/> for manufacturers the user has not yet chosen.
    /// </summary>
    public Dictionary<string, FixtureModelChoice> VisualiserModelChoices {
        get;
        // Null becomes an empty map, so lookups never need a null check. The copy uses an ordinal,
        // case-sensitive comparer, unlike the serial-keyed maps above, so two manufacturer ids
        // differing only in case stay separate entries. Later changes to the map that was passed
        // in do not reach this one.
        set => field = value == null
            ? new Dictionary<string, FixtureModelChoice>(StringComparer.Ordinal)
            : new Dictionary<string, FixtureModelChoice>(value, StringComparer.Ordinal);
    } = new Dictionary<string, FixtureModelChoice>(StringComparer.Ordinal);

    /// <summary>
    /// Per-manufacturer visualiser model size, persisted so a fixture's chosen size
    /// survives restart. Keyed by ManufacturerId; falls back to
    /// <see cref="FixtureModelSize.Large"/> for manufacturers the user has not yet chosen.
    /// </summary>
    public Dictionary<string, FixtureModelSize> VisualiserModelSizes {
        get;
        // Same rule as the model-choice map: null becomes an empty ordinal map, and any other map
        // is copied under the case-sensitive comparer.
        set => field = value == null
            ? new Dictionary<string, FixtureModelSize>(StringComparer.Ordinal)
            : new Dictionary<string, FixtureModelSize>(value, StringComparer.Ordinal);
    } = new Dictionary<string, FixtureModelSize>(StringComparer.Ordinal);

    /// <summary>
    /// Per-manufacturer visualiser invert state, persisted so the invert applied to a
    /// fixture survives restart. Keyed by ManufacturerId; falls back to
    /// <see cref="VisualiserInvert.None"/> for manufacturers the user has not yet inverted.
    /// </summary>
    public Dictionary<string, VisualiserInvert> VisualiserInverts {
        get;
        // Same rule as the model-choice map: null becomes an empty ordinal map, and any other map
        // is copied under the case-sensitive comparer.
        set => field = value == null
            ? new Dictionary<string, VisualiserInvert>(StringComparer.Ordinal)
            : new Dictionary<string, VisualiserInvert>(value, StringComparer.Ordinal);
    } = new Dictionary<string, VisualiserInvert>(StringComparer.Ordinal);

    /// <summary>
    /// Last-known width of the modeless Settings dialog. Persisted so it reopens at
    /// the size the user left it at; 0 (the default) means never set, and the caller
    /// falls back to its own preferred size.
    /// </summary>
    public double SettingsDialogWidth {
        get => field;
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Last-known height of the modeless Settings dialog. Persisted so it reopens at
    /// the size the user left it at; 0 (the default) means never set, and the caller
    /// falls back to its own preferred size.
    /// </summary>
    public double SettingsDialogHeight {
        get => field;
        set { if (!Equals(field, value)) { field = value; } }
    }

    /// <summary>
    /// Gets the Remote Control panel's user-editable preferences. Owns the layout
    /// mode (fader / grid) and the chosen save / load shows; the device-level
    /// IP-and-port pairing (<see cref="RemoteControlPreferences.Access"/>) lives
    /// with the Access settings tile and is consumed by
    /// <see cref="RALBENOR.Services.IRemoteControlAccessibility"/> rather than the panel
    /// itself. The Remote Control panel subscribes to the <see cref="RemoteControl"/>
    /// object's property-changed stream and retriggers its reload with the new
    /// selections.
    /// </summary>
    public RemoteControlPreferences RemoteControl
    {
        get => field;
        // A plain setter with no notification, so replacing the whole remote-control object does
        // not signal listeners; only changes raised by the object itself are seen.
        set => field = value;
    } = new RemoteControlPreferences();
}
