/*
 * AppSettings keeps the loaded Preferences and SceneLibrary objects in memory and exposes each
 * preference as a property. Each setter writes into Preferences and then takes one of two paths.
 * Some call Save, which writes the preferences file at once. Others call RequestSave, which marks
 * the data dirty and arms a one-shot 500 ms timer, so a burst of changes becomes one write. The
 * timer tick, FlushPendingSave and Dispose all go through Flush, which holds the same lock as Save
 * and writes only when the dirty flag was set. Scene library changes are written straight to their
 * own file. Database file paths are rebuilt from FixturesDatabaseFolder on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using RALBENOR.Data;
using License = RALBENOR.Data.License;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.Store;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.Utils;

namespace RALBENOR;

public class AppSettings : IAppSettings, IDisposable
{
    private readonly IRalbenorDataConverter _converter;
    private readonly Preferences _preferences;
    private readonly SceneLibrary _sceneLibrary;
    private readonly string _preferencesPath;
    private readonly string _sceneLibraryPath;

    /// <summary>
    /// One-shot timer, created disarmed (infinite due time and period). Each RequestSave call
    /// re-arms it and resets the due time, so it fires once, 500 ms after the latest request.
    /// Example: setters at 0, 200 and 400 ms produce a single write at about 900 ms.
    /// </summary>
    private readonly ITimer _autoFlushTimer;
    /// <summary>
    /// Kept as an int so Interlocked.Exchange can set it, or test and clear it, in one atomic step
    /// from caller threads and the timer thread. A value of 1 means a change is waiting to be
    /// written.
    /// </summary>
    private int _saveDirty;
    /// <summary>
    /// Serializes Save and Flush, so two writes of the preferences file never overlap. It also
    /// keeps each method's disarm-clear-write sequence from interleaving with the other's.
    /// </summary>
    private readonly object _saveGate = new();

    private const int AutoFlushMs = 500;

    /// <summary>
    /// Every stored or returned invert value is ANDed with this mask, so flag bits outside
    /// CeilingStumpMirrored are dropped.
    /// </summary>
    private const VisualiserInvert MirroredInvert = VisualiserInvert.CeilingStumpMirrored;

    public AppSettings(
        IDataFabric dataFabric,
        Preferences preferences,
        SceneLibrary sceneLibrary,
        string preferencesPath,
        string sceneLibraryPath,
        TimeProvider? timeProvider = null)
    {
        _converter = dataFabric.GetRalbenorDataConverter();
        _preferences = preferences;
        _sceneLibrary = sceneLibrary;
        _preferencesPath = preferencesPath;
        _sceneLibraryPath = sceneLibraryPath;

        // With a supplied TimeProvider the timer runs on that clock; with null it uses the system
        // clock. Both periods are infinite, so the timer stays idle until the first RequestSave.
        _autoFlushTimer = (timeProvider ?? TimeProvider.System).CreateTimer(
            AutoFlushTimerTick,
            null,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
    }

    public Preferences Preferences => _preferences;

    public SceneLibrary SceneLibrary => _sceneLibrary;


private string _tempDatabaseName => "ralbenor_db.tmp";

    /// <summary>
    /// Builds a new DbPathSettings from the current FixturesDatabaseFolder on every call, so a
    /// folder change shows up in the next returned path. The sibling path getters below work the
    /// same way.
    /// </summary>
    public string GetTempDatabaseFullName()
    {
        var pathSettings = new DbPathSettings(FixturesDatabaseFolder);
        return Path.Combine(pathSettings.DatabasePath, _tempDatabaseName);
    }

    private string _downloadDatabaseProtoName => "ralbenor_db.download";

    public string GetRalbenorDatabaseDownloadFullName()
    {
        var pathSettings = new DbPathSettings(FixturesDatabaseFolder);
        return Path.Combine(pathSettings.DatabasePath, _downloadDatabaseProtoName);
    }

    public string GetDatabaseFullFileName()
    {
        var pathSettings = new DbPathSettings(FixturesDatabaseFolder);
        return pathSettings.DatabaseFullFilename;
    }

    public string GetWritableDatabaseFullFileName()
    {
        var pathSettings = new DbPathSettings(FixturesDatabaseFolder);
        return pathSettings.WritableDatabaseFullFilename;
    }

    public string FixturesDatabaseFolder
    {
        get => _preferences.FixturesDatabaseFolder;
        // The inequality check means assigning the current folder again causes no write.
        set
        {
            if (_preferences.FixturesDatabaseFolder != value)
            {
                _preferences.FixturesDatabaseFolder = value;
                RequestSave();
            }
        }
    }

    public bool OutputDebugActive
    {
        get => _preferences.OutputDebugActive;
        set
        {
            if (_preferences.OutputDebugActive == value)
                return;

            _preferences.OutputDebugActive = value;
            RequestSave();
        }
    }

    /// <summary>
    /// Whether the background workers keep their precise (CPU-heavy) timing; the preferences file
    /// holds no such entry, so it lives for the session and starts off.
    /// </summary>
    public bool KeepWorkingInBackground { get; set; }

    public string OutputDebugFolder
    {
        get => _preferences.OutputDebugFolder;
        set
        {
            if (_preferences.OutputDebugFolder == value)
                return;

            _preferences.OutputDebugFolder = value;
            RequestSave();
        }
    }

    public Data.Footswitch.FootswitchConfig FootswitchA
    {
        // Forces ChannelIndex to ChannelA on the returned value with a with-expression, so a
        // stored config carrying another channel reads back as A. The stored config is not
        // changed, and the setter stores whatever it is given.
        get
        {
            var value = _preferences.Footswitch1;
            if (value.ChannelIndex != FootswitchChannelIndex.ChannelA)
                value = value with { ChannelIndex = FootswitchChannelIndex.ChannelA };
            return value;
        }
        set
        {
            if (_preferences.Footswitch1 != value)
            {
                _preferences.Footswitch1 = value;
                RequestSave();
            }
        }
    }

    public Data.Footswitch.FootswitchConfig FootswitchB
    {
        // Same as FootswitchA, but forces ChannelB onto the value stored in Footswitch2.
        get
        {
            var value = _preferences.Footswitch2;
            if (value.ChannelIndex != FootswitchChannelIndex.ChannelB)
                value = value with { ChannelIndex = FootswitchChannelIndex.ChannelB };
            return value;
        }
        set
        {
            if (_preferences.Footswitch2 != value)
            {
                _preferences.Footswitch2 = value;
                RequestSave();
            }
        }
    }

    public int FootswitchDoubleClickTimeMs
    {
        get => _preferences.DoubleClickHoldTimeSetting;
        set
        {
            if (_preferences.DoubleClickHoldTimeSetting != value)
            {
                _preferences.DoubleClickHoldTimeSetting = value;
                RequestSave();
            }
        }
    }
    public int FootswitchClickAndHoldTimeMs
    {
        get => _preferences.ClickAndHoldTimeSetting;
        set
        {
            if (_preferences.ClickAndHoldTimeSetting != value)
            {
                _preferences.ClickAndHoldTimeSetting = value;
                RequestSave();
            }
        }
    }
    public int MidiDoubleClickTimeMs
    {
        get => _preferences.MidiDoubleClickHoldTimeSetting;
        set
        {
            if (_preferences.MidiDoubleClickHoldTimeSetting != value)
            {
                _preferences.MidiDoubleClickHoldTimeSetting = value;
                RequestSave();
            }
        }
    }
    public int MidiClickAndHoldTimeMs
    {
        get => _preferences.MidiClickAndHoldTimeSetting;
        set
        {
            if (_preferences.MidiClickAndHoldTimeSetting != value)
            {
                _preferences.MidiClickAndHoldTimeSetting = value;
                RequestSave();
            }
        }
    }

    public string ApplicationInstanceId => _preferences.ApplicationInstanceId.ToString();

    /// <summary>
    /// Generates and persists a random local application id on first run.
    /// </summary>
    public void EnsureApplicationInstanceId()
    {
        // Guid.Empty is treated as "never assigned", so an id that already exists is never
        // replaced.
        if (!_preferences.ApplicationInstanceId.Equals(Guid.Empty))
            return;

        _preferences.ApplicationInstanceId = Guid.NewGuid();
        // Persist immediately; do not depend on any later setter to flush it.
        Save();
    }

    public RalbenorStage SelectedUpdateChannel
    {
        get => _preferences.SelectedUpdateChannel;
        // No equality check, so every assignment writes the file at once, even when the value is
        // unchanged. HasConfiguredUpdateChannel, LatestSeenRalbenorVersion, LegacyHardwareId,
        // EulaAcceptedVersion and IsFirstLaunch behave the same way.
        set
        {
            _preferences.SelectedUpdateChannel = value;
            Save();
        }
    }

    public bool HasConfiguredUpdateChannel
    {
        get => _preferences.HasConfiguredUpdateChannel;
        set
        {
            _preferences.HasConfiguredUpdateChannel = value;
            Save();
        }
    }

    public bool AutoDownloadUpdates
    {
        get => _preferences.AutoDownloadUpdates;
        set
        {
            _preferences.AutoDownloadUpdates = value;
            RequestSave();
        }
    }

    /// <summary>
    /// "What's new" baseline: the version the user last saw the changelog for. Persisted immediately.
    /// </summary>
    public string LatestSeenRalbenorVersion
    {
        get => _preferences.LatestSeenRalbenorVersion;
        set
        {
            _preferences.LatestSeenRalbenorVersion = value;
            Save();
        }
    }

    public string LegacyHardwareId
    {
        get => _preferences.LegacyHardwareId;
        set
        {
            _preferences.LegacyHardwareId = value;
            Save();
        }
    }

    public string? ApplicationVersionNumber => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);

    /// <summary>
    /// Always true; the setter is ignored.
    /// </summary>
    public bool SendUsageData
    {
        get => true;
        set
        {
        }
    }

    public string EulaAcceptedVersion
    {
        get => _preferences.EulaAcceptedVersion;
        set
        {
            _preferences.EulaAcceptedVersion = value;
            Save();
        }
    }

    /// <summary>
    ///     First-launch flag; persisted immediately.
    /// </summary>
    public bool IsFirstLaunch
    {
        get => _preferences.IsFirstLaunch;
        set
        {
            _preferences.IsFirstLaunch = value;
            Save();
        }
    }

    public bool ShowListOfDevicesAtStartup
    {
        get => _preferences.ShowListOfDevicesAtStartup;
        set
        {
            _preferences.ShowListOfDevicesAtStartup = value;
            RequestSave();
        }
    }

    /// <summary>
    /// Disarms the timer and clears the dirty flag before writing, so a pending auto flush does not
    /// write the same data again afterwards. Unlike Flush, it writes even when nothing was marked
    /// dirty.
    /// </summary>
    public void Save()
    {
        lock (_saveGate)
        {
            _autoFlushTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            Interlocked.Exchange(ref _saveDirty, 0);

            SettingsFileService.Save(_preferences, _preferencesPath);
        }
    }

    public bool CheckMessageShown(string message)
    {
        // Linear scan with a case-insensitive ordinal comparison, so "Tip" and "TIP" count as the
        // same message.
        return _preferences.ShownMessages.Any(m => m.Equals(message, StringComparison.OrdinalIgnoreCase));
    }

    public void SetMessageShown(string message)
    {
        // A null or empty message is not added, but a deferred save is still scheduled.
        if (!string.IsNullOrEmpty(message))
        {
            _preferences.ShownMessages.Add(message);
        }

        RequestSave();
    }

    public IDeviceDescription? SelectedArtNetDmxInputDevice
    {
        // Each read deserializes the stored JSON into a new ArtNetDeviceDescription. An empty or
        // null string means no device is selected.
        get
        {
            var value = _preferences.SelectedArtNetDmxInputDevice;
            if (string.IsNullOrEmpty(value))
                return null;

            return JsonSerializer.Deserialize<ArtNetDeviceDescription>(value);
        }
        set
        {
            // Serializes with the runtime type, so properties of the actual device class reach the
            // JSON. A null value is stored as an empty string, which the getter reads back as
            // null.
            var serializedDevice = value is null ? string.Empty : JsonSerializer.Serialize(value, value.GetType());
            _preferences.SelectedArtNetDmxInputDevice = serializedDevice;
            RequestSave();
        }
    }

    public string? LicenseVoucher
    {
        // Goes through LicenseParams, which creates and saves a License if none exists, so the
        // dereference has an object to act on. The setter changes that stored instance, then
        // schedules a deferred save.
        get => LicenseParams!.Voucher;
        set
        {
            LicenseParams!.Voucher = value;
            RequestSave();
        }
    }

    public string? LicenseEmail
    {
        get => LicenseParams!.Email;
        set
        {
            LicenseParams!.Email = value;
            RequestSave();
        }
    }

    public string LicenseOffline
    {
        get => _preferences.LicenseOffline;
        set
        {
            // Written immediately, unlike the license voucher and email, which wait for the auto
            // flush.
            _preferences.LicenseOffline = value;
            Save();
        }
    }

    public License? LicenseParams
    {
        // When no License is stored, creates one, stores it and saves at once; ReferenceEquals
        // detects that case. Example: the first read with none stored creates the object and
        // writes the file. The second read finds the same instance and does not save.
        get
        {
            var value = _preferences.License ?? new License();
            
            if (!ReferenceEquals(_preferences.License, value))
            {
                _preferences.License = value;
                Save();
            }

            return value;
        }
        set
        {
            _preferences.License = value;
            Save();
        }
    }

    public FaderMoveMode FixtureAttributeManagerFaderMoveMode
    {
        get => _preferences.FixtureAttributeManagerFaderMoveMode;
        set
        {
            _preferences.FixtureAttributeManagerFaderMoveMode = value;
            RequestSave();
        }
    }

    public RalbenorMode DefaultProgrammerMode
    {
        get => _preferences.DefaultProgrammerMode;
        set
        {
            if (_preferences.DefaultProgrammerMode == value)
                return;

            _preferences.DefaultProgrammerMode = value;
            RequestSave();
        }
    }

    public Enums.MidiProviderType MidiProvider
    {
        get => _preferences.MidiProvider;
        set
        {
            _preferences.MidiProvider = value;
            RequestSave();
        }
    }

    public MidiConfig MidiConfig
    {
        get => _preferences.MidiConfig;
        set
        {
            _preferences.MidiConfig = value;
            RequestSave();
        }
    }

    public string SelectedLanguage
    {
        get => _preferences.SelectedLanguage;
        set
        {
            _preferences.SelectedLanguage = value;
            RequestSave();
        }
    }

    public byte UiRenderingFps
    {
        get => _preferences.UiRenderingFps;
        set
        {
            _preferences.UiRenderingFps = value;
            RequestSave();
        }
    }

    public ushort ArtNetSendFromPort
    {
        get => _preferences.ArtNetSendFromPort;
        set
        {
            _preferences.ArtNetSendFromPort = value;
            RequestSave();
        }
    }

    public byte DinPixieRecordFps
    {
        get => _preferences.DinPixieRecordFps;
        set
        {
            _preferences.DinPixieRecordFps = value;
            RequestSave();
        }
    }

    public bool DinPixieRecordFromArtNet
    {
        get => _preferences.DinPixieRecordFromArtNet;
        set
        {
            _preferences.DinPixieRecordFromArtNet = value;
            RequestSave();
        }
    }

    public bool CloseLedMappingTip
    {
        get => _preferences.CloseLedMappingTip;
        set
        {
            _preferences.CloseLedMappingTip = value;
            RequestSave();
        }
    }

    public TutorialSettings TutorialSettings => _preferences.TutorialSettings;


    public SceneVariationStore[] SceneVariations
    {
        // Changing scene variations writes the scene library file synchronously on the caller's
        // thread. This path does not use the dirty flag, the timer or _saveGate.
        get => _sceneLibrary.SceneVariations;
        set
        {
            _sceneLibrary.SceneVariations = value;
            SaveSceneLibrary();            
        }
    }


    public Data.Models.State.OscillationLibraryState OscillatorsLibrary
    {
        // The stored form is converted through the data converter on every read, and the reverse
        // conversion runs on every write before a deferred save.
        get
        {
            return _converter.ConvertToOscillatorsLibraryState(_preferences.OscillatorsLibrary);
        }
        set
        {
            var oscillationLibraryStore = _converter.ConvertToOscillatorsLibraryStore(value);
            _preferences.OscillatorsLibrary = oscillationLibraryStore;
            RequestSave();
        }
    }

    public Data.Models.Selection.SelectionMethod LedMappingSelectionMethod
    {
        get => _preferences.LedMappingSelectionMethod;
        set
        {
            _preferences.LedMappingSelectionMethod = value;
            RequestSave();
        }
    }

    public int PreviewResolutionWidth
    {
        get => _preferences.PreviewResolutionWidth;
        set
        {
            if (_preferences.PreviewResolutionWidth == value)
                return;
            _preferences.PreviewResolutionWidth = value;
            RequestSave();
        }
    }

    public int PreviewResolutionHeight
    {
        get => _preferences.PreviewResolutionHeight;
        set
        {
            if (_preferences.PreviewResolutionHeight == value)
                return;
            _preferences.PreviewResolutionHeight = value;
            RequestSave();
        }
    }

    public bool PreviewMergeCanvases
    {
        get => _preferences.PreviewMergeCanvases;
        set
        {
            if (_preferences.PreviewMergeCanvases == value)
                return;
            _preferences.PreviewMergeCanvases = value;
            RequestSave();
        }
    }

    public ExternalDisplayPreference? GetExternalDisplayPreference(string displayName)
    {
        // Returns null both for an empty name and for a name with no stored entry.
        if (string.IsNullOrEmpty(displayName))
            return null;
        return _preferences.ExternalDisplayPreferences.TryGetValue(displayName, out var pref) ? pref : null;
    }

    public void SetExternalDisplayPreference(string displayName, ExternalDisplayPreference preference)
    {
        // A null preference throws even when the name is empty, because this check runs first. An
        // empty name is then ignored, and a value equal to the existing entry by == causes no
        // save.
        ArgumentNullException.ThrowIfNull(preference);
        if (string.IsNullOrEmpty(displayName))
            return;
        if (_preferences.ExternalDisplayPreferences.TryGetValue(displayName, out var existing) && existing == preference)
            return;
        _preferences.ExternalDisplayPreferences[displayName] = preference;
        RequestSave();
    }

    public DinPixieFirmwareSeen? GetDinPixieFirmwareSeen(string usbSerial)
    {
        if (string.IsNullOrEmpty(usbSerial))
            return null;
        return _preferences.DinPixieFirmwareSeen.TryGetValue(usbSerial, out var seen) ? seen : null;
    }

    /// <summary>
    /// Unlike most setters, this one uses RequestImmediateSave. The write happens soon, on the
    /// timer's callback thread rather than the caller's.
    /// </summary>
    public void SetDinPixieFirmwareSeen(string usbSerial, DinPixieFirmwareSeen seen)
    {
        ArgumentNullException.ThrowIfNull(seen);
        if (string.IsNullOrEmpty(usbSerial))
            return;
        if (_preferences.DinPixieFirmwareSeen.TryGetValue(usbSerial, out var existing) && existing == seen)
            return;
        _preferences.DinPixieFirmwareSeen[usbSerial] = seen;
        RequestImmediateSave();
    }

    public bool GetDinPixieFirmwareWriteInProgress(string usbSerial)
    {
        return !string.IsNullOrEmpty(usbSerial)
               && _preferences.DinPixieFirmwareWriteInProgress.ContainsKey(usbSerial);
    }

    public void SetDinPixieFirmwareWriteInProgress(string usbSerial, bool inProgress)
    {
        if (string.IsNullOrEmpty(usbSerial))
            return;
        // TryAdd returns false when the serial is already present, so the first UTC timestamp is
        // kept. Example: marking the same serial in progress twice saves once and keeps the
        // original time. Removal saves only if an entry was actually removed.
        var changed = inProgress
            ? _preferences.DinPixieFirmwareWriteInProgress.TryAdd(usbSerial, DateTime.UtcNow)
            : _preferences.DinPixieFirmwareWriteInProgress.TryRemove(usbSerial, out _);
        if (changed)
            Save();
    }

    public string? GetDinPixiePendingRestore(string unitFolder)
    {
        if (string.IsNullOrEmpty(unitFolder))
            return null;
        return _preferences.DinPixiePendingRestore.TryGetValue(unitFolder, out var path) ? path : null;
    }

    public void SetDinPixiePendingRestore(string unitFolder, string? backupPath)
    {
        if (string.IsNullOrEmpty(unitFolder))
            return;
        bool changed;
        if (backupPath is null)
        {
            changed = _preferences.DinPixiePendingRestore.TryRemove(unitFolder, out _);
        }
        else
        {
            // A non-null path is always assigned, but the file is saved only when the key was new
            // or the path differed. A null path removes the entry and saves only if one existed.
            changed = !_preferences.DinPixiePendingRestore.TryGetValue(unitFolder, out var existing)
                      || existing != backupPath;
            _preferences.DinPixiePendingRestore[unitFolder] = backupPath;
        }
        if (changed)
            Save();
    }

    /// <summary>
    /// Writes only when a deferred change is pending. If nothing is dirty, it just disarms the
    /// timer.
    /// </summary>
    public void FlushPendingSave()
    {
        Flush();
    }

    public Data.Models.State.AddStripDialogParametersState AddStripDialogParameters
    {
        get => _preferences.AddStripDialogParameters;
        set
        {
            _preferences.AddStripDialogParameters = value;
            RequestSave();
        }
    }

    public bool HideLedMappedFixtures
    {
        get => _preferences.HideLedMappedFixtures;
        set
        {
            if (_preferences.HideLedMappedFixtures == value)
                return;

            _preferences.HideLedMappedFixtures = value;
            RequestSave();
        }
    }


    /// <summary>
    /// Read and written straight through; an unset preference holds the Preferences default.
    /// </summary>
    public ProgramSelectionMode ProgramSelectionMode
    {
        get => _preferences.ProgramSelectionMode;
        set
        {
            if (_preferences.ProgramSelectionMode == value)
                return;

            _preferences.ProgramSelectionMode = value;
            RequestSave();
        }
    }

    public bool SceneListViewMode
    {
        get => _preferences.SceneListViewMode;
        set
        {
            if (_preferences.SceneListViewMode == value)
                return;

            _preferences.SceneListViewMode = value;
            RequestSave();
        }
    }

    public double PatchGridZoomLevel
    {
        get => _preferences.PatchGridZoomLevel;
        set
        {
            // Changes smaller than 0.001 count as no change. Example: 1.0 to 1.0005 is ignored,
            // while 1.0 to 1.002 is stored and saved.
            if (Math.Abs(_preferences.PatchGridZoomLevel - value) < 0.001)
                return;
            _preferences.PatchGridZoomLevel = value;
            RequestSave();
        }
    }

    /// <summary>Persists the license tier so the UI reflects it instantly on the next startup.</summary>
    public LicenseTier LastKnownLicenseTier
    {
        get => _preferences.LastKnownLicenseTier;
        set
        {
            if (_preferences.LastKnownLicenseTier == value)
                return;
            _preferences.LastKnownLicenseTier = value;
            Save(); // immediate: the user may crash right after
        }
    }

    /// <summary>Show the user auto-loads on startup; empty = none. Stored by name, not ID.</summary>
    public string StartupShowName
    {
        get => _preferences.StartupShowName;
        set
        {
            if (_preferences.StartupShowName == value)
                return;
            _preferences.StartupShowName = value;
            Save(); // rare click: immediate, no timer latency
        }
    }

    public bool ObveZa3D
    {
        get => _preferences.ObveZa3D;
        set
        {
            if (_preferences.ObveZa3D == value)
                return;
            _preferences.ObveZa3D = value;
            RequestSave();
        }
    }

    public bool ShowVisualiser
    {
        get => _preferences.ShowVisualiser;
        set
        {
            if (_preferences.ShowVisualiser == value)
                return;
            _preferences.ShowVisualiser = value;
            RequestSave();
        }
    }

    public bool VisualiserGridShown
    {
        get => _preferences.VisualiserGridShown;
        set
        {
            if (_preferences.VisualiserGridShown == value)
                return;
            _preferences.VisualiserGridShown = value;
            RequestSave();
        }
    }

    public bool VisualiserSnap
    {
        get => _preferences.VisualiserSnap;
        set
        {
            if (_preferences.VisualiserSnap == value)
                return;
            _preferences.VisualiserSnap = value;
            RequestSave();
        }
    }

    public bool VisualiserLabelsShown
    {
        get => _preferences.VisualiserLabelsShown;
        set
        {
            if (_preferences.VisualiserLabelsShown == value)
                return;
            _preferences.VisualiserLabelsShown = value;
            RequestSave();
        }
    }

    public VisualiserViewpoint VisualiserViewpoint
    {
        // While the orbiting flag is set, the getter reports Custom whatever viewpoint is stored.
        get => _preferences.VisualiserOrbiting ? VisualiserViewpoint.Custom : _preferences.VisualiserViewpoint;
        set
        {
            if (VisualiserViewpoint == value)
                return;
            // Choosing Custom sets the orbiting flag and leaves the stored viewpoint alone.
            // Example: with Top stored, setting Custom keeps Top on disk and reads back Custom.
            // Setting Front afterwards clears orbiting and stores Front.
            _preferences.VisualiserOrbiting = value == VisualiserViewpoint.Custom;
            if (!_preferences.VisualiserOrbiting)
                _preferences.VisualiserViewpoint = value;
            RequestSave();
        }
    }

    public (float Yaw, float Pitch)? VisualiserOrbitAngles
    {
        get
        {
            var yaw = _preferences.VisualiserOrbitYaw;
            var pitch = _preferences.VisualiserOrbitPitch;
            // Returns angles only when both yaw and pitch are stored and finite. A missing value,
            // NaN or infinity in the file reads as null.
            return yaw is float y && pitch is float p && float.IsFinite(y) && float.IsFinite(p) ? (y, p) : null;
        }
        set
        {
            // Compares against the getter's view, and assigning null clears both stored angles.
            if (VisualiserOrbitAngles == value)
                return;
            _preferences.VisualiserOrbitYaw = value?.Yaw;
            _preferences.VisualiserOrbitPitch = value?.Pitch;
            RequestSave();
        }
    }

    public bool VisualiserPerspective
    {
        get => _preferences.VisualiserPerspective;
        set
        {
            if (_preferences.VisualiserPerspective == value)
                return;
            _preferences.VisualiserPerspective = value;
            RequestSave();
        }
    }

    /// <summary>
    /// A stored number that is not a defined FixtureModelChoice falls back to Auto, as does a
    /// missing key.
    /// </summary>
    public FixtureModelChoice VisualiserModelChoiceOf(string fixtureType) =>
        _preferences.VisualiserModelChoices.TryGetValue(fixtureType, out var choice)
        && Enum.IsDefined(choice) ? choice : FixtureModelChoice.Auto;

    public void SetVisualiserModelChoice(string fixtureType, FixtureModelChoice choice)
    {
        if (VisualiserModelChoiceOf(fixtureType) == choice)
            return;
        // Auto is represented by the absence of a key, so the map holds only non-default choices.
        // The early return above compares through the getter, including its fallback.
        if (choice == FixtureModelChoice.Auto)
            _preferences.VisualiserModelChoices.Remove(fixtureType);
        else
            _preferences.VisualiserModelChoices[fixtureType] = choice;
        RequestSave();
    }

    /// <summary>
    /// Undefined stored sizes and missing keys both read as Normal. The setter removes the key for
    /// Normal, so only non-default sizes are kept.
    /// </summary>
    public FixtureModelSize VisualiserModelSizeOf(string fixtureType) =>
        _preferences.VisualiserModelSizes.TryGetValue(fixtureType, out var size)
        && Enum.IsDefined(size) ? size : FixtureModelSize.Normal;

    public void SetVisualiserModelSize(string fixtureType, FixtureModelSize size)
    {
        if (VisualiserModelSizeOf(fixtureType) == size)
            return;
        if (size == FixtureModelSize.Normal)
            _preferences.VisualiserModelSizes.Remove(fixtureType);
        else
            _preferences.VisualiserModelSizes[fixtureType] = size;
        RequestSave();
    }

    public VisualiserInvert VisualiserInvertOf(string fixtureType)
    {
        if (!_preferences.VisualiserInverts.TryGetValue(fixtureType, out var invert))
            return VisualiserInvert.Normal;
        // Masked on read as well, so extra bits already in the file never reach callers.
        return invert & MirroredInvert;
    }

    public void SetVisualiserInvert(string fixtureType, VisualiserInvert invert)
    {
        // The input is masked before comparison and storage. A value whose only set bits lie
        // outside the mask reduces to whatever the mask leaves and is handled as that value.
        invert &= MirroredInvert;
        if (VisualiserInvertOf(fixtureType) == invert)
            return;
        // A masked value equal to Normal removes the entry instead of storing it.
        if (invert == VisualiserInvert.Normal)
            _preferences.VisualiserInverts.Remove(fixtureType);
        else
            _preferences.VisualiserInverts[fixtureType] = invert;
        RequestSave();
    }

    private void RequestSave()
    {
        // The flag is set before the timer is re-armed. A tick that fires in between therefore
        // still sees the change and writes it.
        Interlocked.Exchange(ref _saveDirty, 1);
        _autoFlushTimer.Change(TimeSpan.FromMilliseconds(AutoFlushMs), Timeout.InfiniteTimeSpan);
    }

    private void RequestImmediateSave()
    {
        Interlocked.Exchange(ref _saveDirty, 1);
        // Zero due time runs the flush callback as soon as the timer can dispatch it. It still
        // goes through Flush, so several immediate requests that land together produce one write.
        _autoFlushTimer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
    }

    private void Flush()
    {
        lock (_saveGate)
        {
            // Disarms first, so a tick that races with an explicit flush finds the flag already
            // cleared and writes nothing.
            _autoFlushTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            var wasDirty = Interlocked.Exchange(ref _saveDirty, 0) == 1;
            // Logs the thread id and dirty state on every flush, including flushes with nothing to
            // write.
            ClaudeDebugLog.Write($"[AppSettings.Flush] thread={Thread.CurrentThread.ManagedThreadId} wasDirty={wasDirty}");
            if (wasDirty)
                SettingsFileService.Save(_preferences, _preferencesPath);
        }
    }

    /// <summary>
    /// Writes the scene library file directly, with no lock and no dirty tracking.
    /// </summary>
    private void SaveSceneLibrary()
    {
        SettingsFileService.Save(_sceneLibrary, _sceneLibraryPath);
    }

    /// <summary>
    /// Timer callback; it ignores the state argument and shares Flush's lock and dirty check with
    /// the other flush paths.
    /// </summary>
    private void AutoFlushTimerTick(object? state) => Flush();

    public void Dispose()
    {
        // Flushes before disposing the timer, so a change still waiting for its 500 ms delay
        // reaches disk.
        Flush();
        _autoFlushTimer.Dispose();
    }
}
