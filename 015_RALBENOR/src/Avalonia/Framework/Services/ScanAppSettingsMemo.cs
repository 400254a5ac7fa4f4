/*
 * Wraps another settings object so that each memoised setting reads from it until a value is
 * assigned here, after which the assigned value is served from an in-memory dictionary. Property
 * getters go through M and setters through S, both keyed by the calling member's name, so a
 * property's get and set share one entry. Per-item settings build keys from a fixed prefix plus
 * the caller's argument, and each getter/setter pair uses the same prefix. Read-only members, the
 * database path methods, TutorialSettings and Preferences bypass the dictionary and go straight to
 * the wrapped settings.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Data;
using License = RALBENOR.Data.License;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.Selection;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.Store;

namespace RALBENOR.Avalonia.Framework.Services;

/// <summary>
/// <see cref="IAppSettings"/> wrapper that keeps every write in memory and reads
/// through to the wrapped settings until a value has been written. Nothing is
/// persisted: <see cref="Save"/> and <see cref="FlushPendingSave"/> do nothing.
/// </summary>
internal sealed class ScanAppSettingsMemo : IAppSettings, IDisposable
{
    /// <summary>
    /// Source of every value not yet written here; no setter or Set method of it is called anywhere
    /// in this class, so writes never reach it.
    /// </summary>
    private readonly IAppSettings inner;
    /// <summary>
    /// Entries are added or replaced but never removed, so a written value hides the inner one for
    /// the rest of this object's life. Values are stored boxed as object, which is why M casts them
    /// back to T.
    /// </summary>
    private readonly Dictionary<string, object?> cache = new();

    public ScanAppSettingsMemo(IAppSettings inner)
    {
        this.inner = inner;
    }

    /// <summary>Memoised setting with default. [key] is also the property name.</summary>
    private T M<T>(T value, [System.Runtime.CompilerServices.CallerMemberName] string key = "")
    {
        // The inner value is an argument, so the wrapped getter still runs on every read even when
        // a cached entry wins. Example: after FootswitchDoubleClickTimeMs = 300, the entry
        // "FootswitchDoubleClickTimeMs" holds 300 and every later get returns 300 whatever the
        // inner settings report. A stored null also counts as written: TryGetValue succeeds and
        // null is returned, hiding a non-null inner value for nullable settings such as
        // SelectedArtNetDmxInputDevice.
        return cache.TryGetValue(key, out var cached) ? (T)cached! : value;
    }

    /// <summary>
    /// Inside a property setter CallerMemberName yields the property name, the same string the
    /// getter passes to M, so both meet on one entry. The Set methods pass the key explicitly
    /// because their own names differ from their getters.
    /// </summary>
    private void S<T>(T value, [System.Runtime.CompilerServices.CallerMemberName] string key = "")
    {
        cache[key] = value;
    }

    public string FixturesDatabaseFolder { get => M(inner.FixturesDatabaseFolder); set => S(value); }
    /// <summary>
    /// Not memoised; each call returns whatever the wrapped settings compute at that moment.
    /// </summary>
    public string GetTempDatabaseFullName() => inner.GetTempDatabaseFullName();
    public string GetDatabaseFullFileName() => inner.GetDatabaseFullFileName();
    public string GetWritableDatabaseFullFileName() => inner.GetWritableDatabaseFullFileName();
    public string GetRalbenorDatabaseDownloadFullName() => inner.GetRalbenorDatabaseDownloadFullName();

    public bool OutputDebugActive { get => M(inner.OutputDebugActive); set => S(value); }
    public string OutputDebugFolder { get => M(inner.OutputDebugFolder); set => S(value); }

    public RALBENOR.Data.Footswitch.FootswitchConfig FootswitchA { get => M(inner.FootswitchA); set => S(value); }
    public RALBENOR.Data.Footswitch.FootswitchConfig FootswitchB { get => M(inner.FootswitchB); set => S(value); }
    public int FootswitchDoubleClickTimeMs { get => M(inner.FootswitchDoubleClickTimeMs); set => S(value); }
    public int FootswitchClickAndHoldTimeMs { get => M(inner.FootswitchClickAndHoldTimeMs); set => S(value); }

    public int MidiDoubleClickTimeMs { get => M(inner.MidiDoubleClickTimeMs); set => S(value); }
    public int MidiClickAndHoldTimeMs { get => M(inner.MidiClickAndHoldTimeMs); set => S(value); }

    /// <summary>
    /// Read-only values pass straight through; with no setter there is nothing to shadow them.
    /// </summary>
    public string ApplicationInstanceId => inner.ApplicationInstanceId;
    /// <summary>
    /// Creates no id through this wrapper, so ApplicationInstanceId reflects only what the wrapped
    /// settings already hold.
    /// </summary>
    public void EnsureApplicationInstanceId() { }

    public bool SendUsageData { get => M(inner.SendUsageData); set => S(value); }
    public string EulaAcceptedVersion { get => M(inner.EulaAcceptedVersion); set => S(value); }
    public bool IsFirstLaunch { get => M(inner.IsFirstLaunch); set => S(value); }
    public bool ShowListOfDevicesAtStartup { get => M(inner.ShowListOfDevicesAtStartup); set => S(value); }
    public string ApplicationVersionNumber => inner.ApplicationVersionNumber;
    public IDeviceDescription? SelectedArtNetDmxInputDevice { get => M(inner.SelectedArtNetDmxInputDevice); set => S(value); }
    public string LatestSeenRalbenorVersion { get => M(inner.LatestSeenRalbenorVersion); set => S(value); }
    public string LegacyHardwareId { get => M(inner.LegacyHardwareId); set => S(value); }
    public RalbenorStage SelectedUpdateChannel { get => M(inner.SelectedUpdateChannel); set => S(value); }
    public bool HasConfiguredUpdateChannel { get => M(inner.HasConfiguredUpdateChannel); set => S(value); }
    public bool AutoDownloadUpdates { get => M(inner.AutoDownloadUpdates); set => S(value); }

    public string LicenseVoucher { get => M(inner.LicenseVoucher); set => S(value); }
    public string LicenseEmail { get => M(inner.LicenseEmail); set => S(value); }
    public string LicenseOffline { get => M(inner.LicenseOffline); set => S(value); }
    public License LicenseParams { get => M(inner.LicenseParams); set => S(value); }

    public FaderMoveMode FixtureAttributeManagerFaderMoveMode { get => M(inner.FixtureAttributeManagerFaderMoveMode); set => S(value); }
    public SceneVariationStore[] SceneVariations { get => M(inner.SceneVariations); set => S(value); }

    public RALBENOR.Enums.MidiProviderType MidiProvider { get => M(inner.MidiProvider); set => S(value); }
    public RALBENOR.Data.Enums.RalbenorMode DefaultProgrammerMode { get => M(inner.DefaultProgrammerMode); set => S(value); }
    public MidiConfig MidiConfig { get => M(inner.MidiConfig); set => S(value); }
    public string SelectedLanguage { get => M(inner.SelectedLanguage); set => S(value); }

    public byte UiRenderingFps { get => M(inner.UiRenderingFps); set => S(value); }
    public ushort ArtNetSendFromPort { get => M(inner.ArtNetSendFromPort); set => S(value); }
    public byte DinPixieRecordFps { get => M(inner.DinPixieRecordFps); set => S(value); }
    public bool DinPixieRecordFromArtNet { get => M(inner.DinPixieRecordFromArtNet); set => S(value); }
    public bool CloseLedMappingTip { get => M(inner.CloseLedMappingTip); set => S(value); }
    /// <summary>
    /// Returned directly from the wrapped settings rather than memoised, the same as Preferences.
    /// </summary>
    public TutorialSettings TutorialSettings => inner.TutorialSettings;
    public AddStripDialogParametersState AddStripDialogParameters { get => M(inner.AddStripDialogParameters); set => S(value); }
    public OscillationLibraryState OscillatorsLibrary { get => M(inner.OscillatorsLibrary); set => S(value); }

    /// <summary>
    /// A message counts as shown if this wrapper recorded it or the wrapped settings already report
    /// it. One marked shown only through this wrapper is never passed on to the inner settings.
    /// </summary>
    public bool CheckMessageShown(string key) =>
        cache.ContainsKey(MessageShownKey(key)) || inner.CheckMessageShown(key);
    /// <summary>
    /// Only the key's presence is checked later; the stored true itself is never read.
    /// </summary>
    public void SetMessageShown(string key) { cache[MessageShownKey(key)] = true; }

    public Preferences Preferences => inner.Preferences;
    public SelectionMethod LedMappingSelectionMethod { get => M(inner.LedMappingSelectionMethod); set => S(value); }
    public int PreviewResolutionWidth { get => M(inner.PreviewResolutionWidth); set => S(value); }
    public int PreviewResolutionHeight { get => M(inner.PreviewResolutionHeight); set => S(value); }
    public bool PreviewMergeCanvases { get => M(inner.PreviewMergeCanvases); set => S(value); }
    /// <summary>
    /// The key is the getter's name plus the device id, e.g. id "out-2" gives
    /// "GetExternalDisplayPreference:out-2". A colon cannot appear in a C# identifier, so these
    /// keys never collide with property-name keys.
    /// </summary>
    public ExternalDisplayPreference GetExternalDisplayPreference(string outputDeviceId) =>
        M(inner.GetExternalDisplayPreference(outputDeviceId), "GetExternalDisplayPreference:" + outputDeviceId);
    /// <summary>
    /// Must build exactly the same key string as the getter; any other prefix would store a value
    /// the getter never finds.
    /// </summary>
    public void SetExternalDisplayPreference(string outputDeviceId, ExternalDisplayPreference preference) =>
        S(preference, "GetExternalDisplayPreference:" + outputDeviceId);
    public DinPixieFirmwareSeen GetDinPixieFirmwareSeen(string deviceId) =>
        M(inner.GetDinPixieFirmwareSeen(deviceId), "GetDinPixieFirmwareSeen:" + deviceId);
    public void SetDinPixieFirmwareSeen(string deviceId, DinPixieFirmwareSeen firmware) =>
        S(firmware, "GetDinPixieFirmwareSeen:" + deviceId);
    public bool GetDinPixieFirmwareWriteInProgress(string deviceId) =>
        M(inner.GetDinPixieFirmwareWriteInProgress(deviceId), "GetDinPixieFirmwareWriteInProgress:" + deviceId);
    public void SetDinPixieFirmwareWriteInProgress(string deviceId, bool inProgress) =>
        S(inProgress, "GetDinPixieFirmwareWriteInProgress:" + deviceId);
    public string? GetDinPixiePendingRestore(string deviceId) =>
        M(inner.GetDinPixiePendingRestore(deviceId), "GetDinPixiePendingRestore:" + deviceId);
    public void SetDinPixiePendingRestore(string deviceId, string? metadataJson) =>
        S(metadataJson, "GetDinPixiePendingRestore:" + deviceId);
    /// <summary>
    /// Cached values are lost when this object is released, because neither this method nor Save
    /// hands them to the wrapped settings.
    /// </summary>
    public void FlushPendingSave() { }
    public bool HideLedMappedFixtures { get => M(inner.HideLedMappedFixtures); set => S(value); }
    public ProgramSelectionMode ProgramSelectionMode { get => M(inner.ProgramSelectionMode); set => S(value); }
    public bool SceneListViewMode { get => M(inner.SceneListViewMode); set => S(value); }
    public double PatchGridZoomLevel { get => M(inner.PatchGridZoomLevel); set => S(value); }
    public RALBENOR.Data.Enums.LicenseTier LastKnownLicenseTier { get => M(inner.LastKnownLicenseTier); set => S(value); }
    public string StartupShowName { get => M(inner.StartupShowName); set => S(value); }

    public bool ObveZa3D { get => M(inner.ObveZa3D); set => S(value); }
    public bool ShowVisualiser { get => M(inner.ShowVisualiser); set => S(value); }
    public bool VisualiserGridShown { get => M(inner.VisualiserGridShown); set => S(value); }
    public bool VisualiserSnap { get => M(inner.VisualiserSnap); set => S(value); }
    public bool VisualiserLabelsShown { get => M(inner.VisualiserLabelsShown); set => S(value); }
    public RALBENOR.Data.Enums.VisualiserViewpoint VisualiserViewpoint { get => M(inner.VisualiserViewpoint); set => S(value); }
    public bool VisualiserPerspective { get => M(inner.VisualiserPerspective); set => S(value); }
    /// <summary>
    /// Assigning null stores a null entry, which M then returns as null instead of the inner
    /// angles.
    /// </summary>
    public (float, float)? VisualiserOrbitAngles { get => M(inner.VisualiserOrbitAngles); set => S(value); }
    public RALBENOR.Data.Enums.FixtureModelChoice VisualiserModelChoiceOf(string key) =>
        M(inner.VisualiserModelChoiceOf(key), "VisualiserModelChoiceOf:" + key);
    public void SetVisualiserModelChoice(string key, RALBENOR.Data.Enums.FixtureModelChoice choice) =>
        S(choice, "VisualiserModelChoiceOf:" + key);
    public RALBENOR.Data.Enums.FixtureModelSize VisualiserModelSizeOf(string key) =>
        M(inner.VisualiserModelSizeOf(key), "VisualiserModelSizeOf:" + key);
    public void SetVisualiserModelSize(string key, RALBENOR.Data.Enums.FixtureModelSize size) =>
        S(size, "VisualiserModelSizeOf:" + key);
    public RALBENOR.Data.Enums.VisualiserInvert VisualiserInvertOf(string modelKey) =>
        M(inner.VisualiserInvertOf(modelKey), "VisualiserInvertOf:" + modelKey);
    public void SetVisualiserInvert(string modelKey, RALBENOR.Data.Enums.VisualiserInvert value) =>
        S(value, "VisualiserInvertOf:" + modelKey);

    public void Save() { }
    public void Dispose() { }

    /// <summary>
    /// The prefix keeps message keys apart from property entries and the other per-item prefixes,
    /// so a message key equal to a property name cannot overwrite that property's value.
    /// </summary>
    private static string MessageShownKey(string key) => "CheckMessageShown:" + key;
}
