/*
 * Declares the settings surface as plain properties, per-key getter and setter pairs, and separate
 * Save and FlushPendingSave calls. Keyed entries are looked up by display name, USB serial, unit
 * folder or fixture type. Several getters return nullable results, so callers must handle the case
 * where there is no value.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Data.Models.Selection;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.Store;

namespace RALBENOR.Data;

/// <summary>
/// The user's settings (preferences and scene library), read and written through one object
/// (the program's <c>AppSettings</c>).
/// </summary>
public interface IAppSettings
{
    Preferences Preferences { get; }
    /// <summary>
    /// The four database paths are methods rather than properties, so each call produces a fresh
    /// string; only FixturesDatabaseFolder is settable.
    /// </summary>
    string GetTempDatabaseFullName();
    string GetRalbenorDatabaseDownloadFullName();
    string GetDatabaseFullFileName();
    string GetWritableDatabaseFullFileName();
    string FixturesDatabaseFolder { get; set; }
    bool OutputDebugActive { get; set; }
    /// <summary>
    /// Read-only here, unlike OutputDebugActive, so it cannot be changed through this interface.
    /// </summary>
    bool KeepWorkingInBackground { get; }
    string OutputDebugFolder { get; set; }
    FootswitchConfig FootswitchA { get; set; }
    FootswitchConfig FootswitchB { get; set; }
    /// <summary>
    /// The four timings are in milliseconds and are kept separately for footswitch input and MIDI
    /// input.
    /// </summary>
    int FootswitchDoubleClickTimeMs { get; set; }
    int FootswitchClickAndHoldTimeMs { get; set; }
    int MidiDoubleClickTimeMs { get; set; }
    int MidiClickAndHoldTimeMs { get; set; }
    string ApplicationInstanceId { get; }
    void EnsureApplicationInstanceId();
    RalbenorStage SelectedUpdateChannel { get; set; }
    bool HasConfiguredUpdateChannel { get; set; }
    bool AutoDownloadUpdates { get; set; }
    string LatestSeenRalbenorVersion { get; set; }
    string LegacyHardwareId { get; set; }
    string? ApplicationVersionNumber { get; }
    bool SendUsageData { get; set; }
    string EulaAcceptedVersion { get; set; }
    bool IsFirstLaunch { get; set; }
    bool ShowListOfDevicesAtStartup { get; set; }
    void Save();
    /// <summary>
    /// The message string serves as its own key, so the exact text must match between the check and
    /// the set.
    /// </summary>
    bool CheckMessageShown(string message);
    void SetMessageShown(string message);
    IDeviceDescription? SelectedArtNetDmxInputDevice { get; set; }
    string? LicenseVoucher { get; set; }
    string? LicenseEmail { get; set; }
    string LicenseOffline { get; set; }
    License? LicenseParams { get; set; }
    FaderMoveMode FixtureAttributeManagerFaderMoveMode { get; set; }
    RalbenorMode DefaultProgrammerMode { get; set; }
    /// <summary>
    /// Fully qualified because the type lives in RALBENOR.Enums, which this file does not import.
    /// </summary>
    RALBENOR.Enums.MidiProviderType MidiProvider { get; set; }
    MidiConfig MidiConfig { get; set; }
    string SelectedLanguage { get; set; }
    /// <summary>
    /// Byte properties cap these frame rates at 255; ArtNetSendFromPort is a ushort, which matches
    /// the 0–65535 port range.
    /// </summary>
    byte UiRenderingFps { get; set; }
    ushort ArtNetSendFromPort { get; set; }
    byte DinPixieRecordFps { get; set; }
    bool DinPixieRecordFromArtNet { get; set; }
    bool CloseLedMappingTip { get; set; }
    TutorialSettings TutorialSettings { get; }
    SceneVariationStore[] SceneVariations { get; set; }
    OscillationLibraryState OscillatorsLibrary { get; set; }
    SelectionMethod LedMappingSelectionMethod { get; set; }
    int PreviewResolutionWidth { get; set; }
    int PreviewResolutionHeight { get; set; }
    bool PreviewMergeCanvases { get; set; }
    /// <summary>
    /// Per-display entries keyed by display name; the nullable getter leaves the no-entry case to
    /// the caller.
    /// </summary>
    ExternalDisplayPreference? GetExternalDisplayPreference(string displayName);
    void SetExternalDisplayPreference(string displayName, ExternalDisplayPreference preference);
    /// <summary>
    /// Per-device firmware entries keyed by USB serial, with a separate flag pair for a write in
    /// progress.
    /// </summary>
    DinPixieFirmwareSeen? GetDinPixieFirmwareSeen(string usbSerial);
    void SetDinPixieFirmwareSeen(string usbSerial, DinPixieFirmwareSeen seen);
    bool GetDinPixieFirmwareWriteInProgress(string usbSerial);
    void SetDinPixieFirmwareWriteInProgress(string usbSerial, bool inProgress);
    /// <summary>
    /// Keyed by unit folder; the setter accepts a null backup path.
    /// </summary>
    string? GetDinPixiePendingRestore(string unitFolder);
    void SetDinPixiePendingRestore(string unitFolder, string? backupPath);
    void FlushPendingSave();
    AddStripDialogParametersState AddStripDialogParameters { get; set; }
    bool HideLedMappedFixtures { get; set; }
    ProgramSelectionMode ProgramSelectionMode { get; set; }
    bool SceneListViewMode { get; set; }
    double PatchGridZoomLevel { get; set; }
    LicenseTier LastKnownLicenseTier { get; set; }
    string StartupShowName { get; set; }
    bool ObveZa3D { get; set; }
    bool ShowVisualiser { get; set; }
    bool VisualiserGridShown { get; set; }
    bool VisualiserSnap { get; set; }
    bool VisualiserLabelsShown { get; set; }
    VisualiserViewpoint VisualiserViewpoint { get; set; }
    (float Yaw, float Pitch)? VisualiserOrbitAngles { get; set; }
    bool VisualiserPerspective { get; set; }
    /// <summary>
    /// Per-fixture-type visualiser choices, each a getter and setter pair keyed by the fixture type
    /// string; these getters return non-nullable values.
    /// </summary>
    FixtureModelChoice VisualiserModelChoiceOf(string fixtureType);
    void SetVisualiserModelChoice(string fixtureType, FixtureModelChoice choice);
    FixtureModelSize VisualiserModelSizeOf(string fixtureType);
    void SetVisualiserModelSize(string fixtureType, FixtureModelSize size);
    VisualiserInvert VisualiserInvertOf(string fixtureType);
    void SetVisualiserInvert(string fixtureType, VisualiserInvert invert);
}
