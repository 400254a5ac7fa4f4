/*
 * Converts the legacy XML preference files into the JSON settings files, then deletes each XML
 * file it has handled. RunAll runs the preferences migration first, then the scene library, then
 * window and dialog state, which loads preferences.json from the same path and overwrites a few
 * properties on it. The preferences migration builds a fresh Preferences from root attributes and
 * the License and TutorialSettings elements. It then parses the same file again with XmlSerializer
 * to copy nested collections and extra scalars before saving. Each migration does nothing except
 * remove the XML when its JSON file already exists.
 */
namespace RALBENOR.Utils.Migration;

using RALBENOR.Data;
using Serilog;
using System.Globalization;

/// <summary>
/// One-time migration from the legacy XML preference files
/// (Preferences.xml, SceneLibrary.xml, WindowState.xml, SettingsDialog.xml) to the
/// SettingsFileService JSON format (preferences.json, scene-library.json).
///
/// Top-level scalar preferences, the license and the tutorial settings are read
/// directly from XML attributes; the remaining complex structures are merged
/// best-effort via XmlSerializer.
///
/// After successful migration the legacy files are deleted.
/// </summary>
public static class PreferencesMigrator
{
    /// <summary>
    /// Runs all pending migrations in the correct order:
    /// 1. Preferences (XML → JSON)
    /// 2. Scene Library (XML → JSON)
    /// 3. Window and Dialog state (minor UI persistence)
    /// </summary>
    public static void RunAll(
        string prefsJsonPath,
        string prefsXmlPath,
        string scenesJsonPath,
        string scenesXmlPath,
        string? windowXmlPath = null,
        string? settingsDialogXmlPath = null)
    {
        // Preferences must be saved before the window and dialog step, because that step loads
        // preferences.json and rewrites it, so its values land on top of the migrated ones.
        MigratePreferences(prefsJsonPath, prefsXmlPath);
        MigrateSceneLibrary(scenesJsonPath, scenesXmlPath);
        MigrateWindowAndDialogState(prefsJsonPath, windowXmlPath, settingsDialogXmlPath);
    }

    /// <summary>
    /// Migrates Preferences.xml → preferences.json.
    /// Loads top-level scalar preferences via attribute-based XML parsing, then
    /// best-effort merges nested collections (OutputConfigs, AudioConfig, Favourites, etc.)
    /// via XmlSerializer.
    /// </summary>
    public static void MigratePreferences(string jsonPath, string xmlPath)
    {
        // An existing JSON file wins over any XML, so the XML is treated as leftover and removed
        // without being read; a second run after a successful migration only does this cleanup.
        if (File.Exists(jsonPath))
        {
            Log.Information("Preferences JSON already exists, skipping migration: {Path}", jsonPath);
            if (File.Exists(xmlPath))
            {
                Log.Information("Cleaning up stale preferences XML: {Path}", xmlPath);
                DeleteFileQuietly(xmlPath);
            }

            return;
        }

        // With neither file present nothing is written, so no preferences.json is created here.
        if (!File.Exists(xmlPath))
        {
            Log.Information("No preferences XML found, nothing to migrate: {Path}", xmlPath);
            return;
        }

        Log.Information("Migrating preferences from XML to JSON: {XmlPath} → {JsonPath}", xmlPath, jsonPath);

        Preferences prefs;
        try
        {
            var doc = System.Xml.Linq.XDocument.Load(xmlPath);
            var root = doc.Root;
            // With no root there is nothing to read; the file is deleted so later runs do not
            // check it again.
            if (root == null)
            {
                Log.Warning("Preferences XML has no root element, deleting: {Path}", xmlPath);
                DeleteFileQuietly(xmlPath);
                return;
            }

            // Starts from the Preferences defaults, so every attribute or element the readers do
            // not find keeps its default value.
            prefs = new Preferences();

            // ---- Top-level attribute scalars (parsed manually) ----
            ReadPreferenceAttributes(root, prefs);

            // ---- License ----
            ReadLicense(root, prefs);

            // ---- Tutorial settings ----
            ReadTutorialSettings(root, prefs);
        }
        catch (Exception ex)
        {
            // This catch covers both the XDocument load and the three readers; the XML is deleted
            // and no JSON is written, so the old values are dropped rather than retried on each
            // start.
            Log.Warning(ex, "Preferences XML is corrupt, deleting: {Path}", xmlPath);
            DeleteFileQuietly(xmlPath);
            return;
        }

        // ---- Best-effort: complex nested collections via XmlSerializer ----
        MergeXmlSerializedPreferences(xmlPath, prefs);

        // Save to JSON
        SettingsFileService.Save(prefs, jsonPath);

        // The XML is deleted only after Save has returned, so if saving throws the legacy file
        // remains for the next run.
        Log.Information("Preferences migrated to JSON successfully");
        DeleteFileQuietly(xmlPath);
    }

    /// <summary>
    /// Migrates SceneLibrary.xml → scene-library.json.
    /// </summary>
    public static void MigrateSceneLibrary(string jsonPath, string xmlPath)
    {
        // Same rule as for preferences: an existing JSON file means the XML is only cleaned up.
        if (File.Exists(jsonPath))
        {
            Log.Information("Scene library JSON already exists, skipping migration: {Path}", jsonPath);
            if (File.Exists(xmlPath))
            {
                Log.Information("Cleaning up stale scene library XML: {Path}", xmlPath);
                DeleteFileQuietly(xmlPath);
            }

            return;
        }

        if (!File.Exists(xmlPath))
        {
            Log.Information("No scene library XML found, nothing to migrate: {Path}", xmlPath);
            return;
        }

        Log.Information("Migrating scene library from XML to JSON: {XmlPath} → {JsonPath}", xmlPath, jsonPath);

        // DeserializeXmlFile returns null both when the serializer throws and when the root object
        // is not a SceneLibrary.
        var library = DeserializeXmlFile<SceneLibrary>(xmlPath);
        if (library is null)
        {
            // An unreadable library is discarded instead of kept, so this warning fires at most
            // once per file.
            Log.Warning("Scene library XML could not be deserialized, deleting: {Path}", xmlPath);
            DeleteFileQuietly(xmlPath);
            return;
        }

        SettingsFileService.Save(library, jsonPath);
        Log.Information("Scene library migrated to JSON successfully");
        DeleteFileQuietly(xmlPath);
    }

    /// <summary>
    /// Deletes the given legacy files if they exist.
    /// </summary>
    public static void CleanupStaleFiles(params string[] paths)
    {
        // Entries that are null are skipped, so callers can pass optional paths directly.
        foreach (var path in paths)
        {
            if (path != null && File.Exists(path))
            {
                Log.Information("Cleaning up stale file: {Path}", path);
                DeleteFileQuietly(path);
            }
        }
    }

    /// <summary>
    /// Migrates WindowState.xml and SettingsDialog.xml into the preferences.json
    /// since those files now map directly to Preferences properties
    /// (WindowWidth, WindowHeight, WindowPositionX, WindowPositionY, SettingsDialog*).
    /// </summary>
    public static void MigrateWindowAndDialogState(
        string prefsJsonPath,
        string? windowXmlPath,
        string? settingsDialogXmlPath)
    {
        // Set once a file's root element was read, even if none of its elements parsed, which
        // still causes the JSON to be rewritten.
        bool anyModified = false;

        // Load current prefs (may include values from the main migration above)
        var prefs = SettingsFileService.Load<Preferences>(prefsJsonPath);

        // A null path means the caller has no such legacy file; the step is skipped without
        // touching prefs.
        if (windowXmlPath != null && File.Exists(windowXmlPath))
        {
            try
            {
                var doc = System.Xml.Linq.XDocument.Load(windowXmlPath);
                var root = doc.Root;
                if (root != null)
                {
                    // Parsed with the invariant culture; values of zero or below are ignored, so
                    // "0" or "-5" leaves the current width. An absent element casts to null and
                    // fails TryParse.
                    if (double.TryParse((string?)root.Element("Width"), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var w) && w > 0)
                    {
                        prefs.WindowWidth = w;
                    }

                    if (double.TryParse((string?)root.Element("Height"), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var h) && h > 0)
                    {
                        prefs.WindowHeight = h;
                    }

                    // Positions have no range check, so negative coordinates are kept as they are.
                    if (int.TryParse((string?)root.Element("PositionX"), out var px))
                    {
                        prefs.WindowPositionX = px;
                    }

                    if (int.TryParse((string?)root.Element("PositionY"), out var py))
                    {
                        prefs.WindowPositionY = py;
                    }

                    // An absent element gives null and an empty one gives an empty string; both
                    // keep the current LastShow.
                    var lastShow = (string?)root.Element("LastShow");
                    if (!string.IsNullOrEmpty(lastShow))
                    {
                        prefs.LastShow = lastShow;
                    }

                    anyModified = true;
                    Log.Information("Window state migrated from {Path}", windowXmlPath);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to read window state from {Path}", windowXmlPath);
            }

            // Runs whether the read succeeded or threw, so a corrupt window file is dropped rather
            // than retried.
            DeleteFileQuietly(windowXmlPath);
        }

        if (settingsDialogXmlPath != null && File.Exists(settingsDialogXmlPath))
        {
            try
            {
                var doc = System.Xml.Linq.XDocument.Load(settingsDialogXmlPath);
                var root = doc.Root;
                if (root != null)
                {
                    // Dialog sizes are parsed with the current culture, not the invariant one used
                    // for the window size above.
                    if (double.TryParse((string?)root.Element("Width"), out var dw) && dw > 0)
                    {
                        prefs.SettingsDialogWidth = dw;
                    }

                    if (double.TryParse((string?)root.Element("Height"), out var dh) && dh > 0)
                    {
                        prefs.SettingsDialogHeight = dh;
                    }

                    anyModified = true;
                    Log.Information("Settings dialog state migrated from {Path}", settingsDialogXmlPath);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to read settings dialog state from {Path}", settingsDialogXmlPath);
            }

            // Deleted in every case once it existed, like the window file.
            DeleteFileQuietly(settingsDialogXmlPath);
        }

        // When neither file produced a root element, preferences.json is left exactly as it was
        // loaded.
        if (anyModified)
        {
            SettingsFileService.Save(prefs, prefsJsonPath);
        }
    }

    /// <summary>
    /// Manually parses the top-level attribute scalars from Preferences.xml.
    /// Missing or unparsable attributes leave the current value untouched.
    /// </summary>
    internal static void ReadPreferenceAttributes(
        System.Xml.Linq.XElement root,
        Preferences prefs)
    {
        // ---- String properties ----
        prefs.SelectedLanguage = GetAttr(root, "SelectedLanguage") ?? prefs.SelectedLanguage;
        // An attribute present with an empty value returns "" rather than null, so it still
        // replaces the current value; only an absent attribute keeps it.
        prefs.EulaAcceptedVersion = GetAttr(root, "EulaAcceptedVersion") ?? prefs.EulaAcceptedVersion;
        prefs.LatestSeenRalbenorVersion = GetAttr(root, "LatestSeenRalbenorVersion") ?? prefs.LatestSeenRalbenorVersion;
        prefs.LegacyHardwareId = GetAttr(root, "LegacyHardwareId") ?? prefs.LegacyHardwareId;
        prefs.RecieveOscPort = GetAttr(root, "RecieveOscPort") ?? prefs.RecieveOscPort;
        prefs.LicenseOffline = GetAttr(root, "LicenseOffline") ?? prefs.LicenseOffline;
        prefs.OutputDebugFolder = GetAttr(root, "OutputDebugFolder") ?? prefs.OutputDebugFolder;

        // ---- Bool properties ----
        prefs.SendUsageData = ParseAttrBool(root, "SendUsageData") ?? prefs.SendUsageData;
        // bool.TryParse accepts "true" or "false" in any letter case; any other text returns null
        // and keeps the current value.
        prefs.IsFirstLaunch = ParseAttrBool(root, "IsFirstLaunch") ?? prefs.IsFirstLaunch;
        prefs.ShowListOfDevicesAtStartup = ParseAttrBool(root, "ShowListOfDevicesAtStartup") ?? prefs.ShowListOfDevicesAtStartup;
        prefs.CheckUpdateOnStart = ParseAttrBool(root, "CheckUpdateOnStart") ?? prefs.CheckUpdateOnStart;
        prefs.EnableOsc = ParseAttrBool(root, "EnableOsc") ?? prefs.EnableOsc;
        prefs.OutputDebugActive = ParseAttrBool(root, "OutputDebugActive") ?? prefs.OutputDebugActive;
        prefs.CloseLedMappingTip = ParseAttrBool(root, "CloseLedMappingTip") ?? prefs.CloseLedMappingTip;
        prefs.HideLedMappedFixtures = ParseAttrBool(root, "HideLedMappedFixtures") ?? prefs.HideLedMappedFixtures;
        prefs.SceneListViewMode = ParseAttrBool(root, "SceneListViewMode") ?? prefs.SceneListViewMode;

        // ---- Int properties ----
        prefs.PreviewResolutionWidth = ParseAttrInt(root, "PreviewResolutionWidth") ?? prefs.PreviewResolutionWidth;
        // Parsed with the current culture and default integer style, so a value such as "1,920"
        // does not parse and the current value stays.
        prefs.PreviewResolutionHeight = ParseAttrInt(root, "PreviewResolutionHeight") ?? prefs.PreviewResolutionHeight;

        // ---- Double properties ----
        prefs.PatchGridZoomLevel = ParseAttrDouble(root, "PatchGridZoomLevel") ?? prefs.PatchGridZoomLevel;

        // ---- Guid ----
        var guidStr = GetAttr(root, "ApplicationInstanceId");
        // An unparsable GUID leaves ApplicationInstanceId at the value Preferences already holds.
        if (guidStr != null && Guid.TryParse(guidStr, out var guid))
        {
            prefs.ApplicationInstanceId = guid;
        }

        // ---- Enum properties ----
        var enumStr = GetAttr(root, "FixtureAttributeManagerFaderMoveMode");
        // Enum.TryParse is case-sensitive here and also accepts a numeric string such as "3", even
        // when no member has that value.
        if (enumStr != null && Enum.TryParse<RALBENOR.Data.Faders.FaderMoveMode>(enumStr, out var faderMode))
        {
            prefs.FixtureAttributeManagerFaderMoveMode = faderMode;
        }

        var ralbenorStageStr = GetAttr(root, "SelectedUpdateChannel");
        if (ralbenorStageStr != null && Enum.TryParse<RALBENOR.Data.RalbenorStage>(ralbenorStageStr, out var updateChannel))
        {
            prefs.SelectedUpdateChannel = updateChannel;
        }

        var selMethodStr = GetAttr(root, "LedMappingSelectionMethod");
        if (selMethodStr != null && Enum.TryParse<RALBENOR.Data.Models.Selection.SelectionMethod>(selMethodStr, out var selMethod))
        {
            prefs.LedMappingSelectionMethod = selMethod;
        }

        var progSelModeStr = GetAttr(root, "ProgramSelectionMode");
        if (progSelModeStr != null && Enum.TryParse<RALBENOR.Data.Models.ProgramSelectionMode>(progSelModeStr, out var progSelMode))
        {
            prefs.ProgramSelectionMode = progSelMode;
        }
    }

    /// <summary>
    /// Migrates the License element from the legacy XML. Attribute-based parsing for
    /// Key, Email, Voucher, ExpiryString and Policy.
    /// </summary>
    internal static void ReadLicense(
        System.Xml.Linq.XElement root,
        Preferences prefs)
    {
        // Only the first child element named License is read; without one, prefs.License is not
        // changed.
        var licElement = GetElement(root, "License");
        if (licElement == null)
        {
            return;
        }

        var license = new License();
        license.Key = GetAttr(licElement, "Key") ?? license.Key;
        license.Email = GetAttr(licElement, "Email") ?? license.Email;
        license.Voucher = GetAttr(licElement, "Voucher") ?? license.Voucher;
        // Without an ExpiryString attribute, the default Expiry is written back in round-trip "o"
        // format.
        license.ExpiryString = GetAttr(licElement, "ExpiryString") ?? license.Expiry.ToString("o");

        // Policy is an enum stored as its string name
        var policyStr = GetAttr(licElement, "Policy");
        // Policy is stored as the member name; an unknown name leaves the License default policy.
        if (policyStr != null && Enum.TryParse<RALBENOR.Data.LicensePolicyType>(policyStr, out var policy))
        {
            license.Policy = policy;
        }

        // The whole license object is replaced, so no field from the previous prefs.License is
        // carried over.
        prefs.License = license;
    }

    /// <summary>
    /// Migrates the TutorialSettings element. Boolean attribute-based parsing
    /// for the tutorial flags (DontShowTutorials, Completed*Tutorial).
    /// </summary>
    internal static void ReadTutorialSettings(
        System.Xml.Linq.XElement root,
        Preferences prefs)
    {
        var tutorialEl = GetElement(root, "TutorialSettings");
        if (tutorialEl == null)
        {
            return;
        }

        // Every tutorial flag starts from the TutorialSettings default, and each one is replaced
        // only when its attribute is "true" or "false".
        var settings = new TutorialSettings();
        settings.DontShowTutorials = ParseAttrBool(tutorialEl, "DontShowTutorials") ?? settings.DontShowTutorials;
        settings.CompletedMainTutorial = ParseAttrBool(tutorialEl, "CompletedMainTutorial") ?? settings.CompletedMainTutorial;
        settings.CompletedLedMappingTutorial = ParseAttrBool(tutorialEl, "CompletedLedMappingTutorial") ?? settings.CompletedLedMappingTutorial;
        settings.CompletedPatchTutorial = ParseAttrBool(tutorialEl, "CompletedPatchTutorial") ?? settings.CompletedPatchTutorial;
        settings.CompletedProgramsTutorial = ParseAttrBool(tutorialEl, "CompletedProgramsTutorial") ?? settings.CompletedProgramsTutorial;
        settings.CompletedShowsTutorial = ParseAttrBool(tutorialEl, "CompletedShowsTutorial") ?? settings.CompletedShowsTutorial;
        settings.CompletedInputTutorial = ParseAttrBool(tutorialEl, "CompletedInputTutorial") ?? settings.CompletedInputTutorial;
        prefs.TutorialSettings = settings;
    }

    /// <summary>
    /// Best-effort merge of complex nested collections from the legacy Preferences.xml
    /// via XmlSerializer. These include OutputConfigs, AudioConfig, MidiConfig, Favourites,
    /// ShownMessages, OscillatorsLibrary and a few scalars. Failures are logged and
    /// ignored; the attribute-based values are kept.
    /// </summary>
    internal static void MergeXmlSerializedPreferences(string xmlPath, Preferences target)
    {
        // A second, independent parse of the same file; the attribute values are already in
        // target, and any failure here leaves them as they are.
        try
        {
            var legacy = DeserializeXmlFile<Preferences>(xmlPath);
            if (legacy is null)
            {
                // Null also covers a file the serializer rejected, which DeserializeXmlFile has
                // already logged.
                return;
            }

            // Carry over complex nested collections
            if (legacy.OutputConfigs is { Count: > 0 })
            {
                // Only non-empty collections replace the target's, so an empty list in the XML
                // keeps the default list.
                target.OutputConfigs = legacy.OutputConfigs;
            }

            if (legacy.AudioConfig is not null)
            {
                target.AudioConfig = legacy.AudioConfig;
            }

            if (legacy.MidiConfig is not null)
            {
                target.MidiConfig = legacy.MidiConfig;
            }

            if (legacy.Footswitch1 is not null)
            {
                target.Footswitch1 = legacy.Footswitch1;
            }

            if (legacy.Footswitch2 is not null)
            {
                target.Footswitch2 = legacy.Footswitch2;
            }

            if (legacy.Favourites is { Count: > 0 })
            {
                target.Favourites = legacy.Favourites;
            }

            if (legacy.MergeContributorSettings is { Count: > 0 })
            {
                target.MergeContributorSettings = legacy.MergeContributorSettings;
            }

            if (legacy.ShownMessages is { Count: > 0 })
            {
                target.ShownMessages = legacy.ShownMessages;
            }

            if (legacy.OscillatorsLibrary is not null)
            {
                target.OscillatorsLibrary = legacy.OscillatorsLibrary;
            }

            // Scalar carry-forward for anything the manual parser missed
            if (legacy.Fps > 0)
            {
                // Non-positive frame rates are ignored and the default is kept.
                target.Fps = legacy.Fps;
            }

            // The attribute reader sets none of these, so copying them unconditionally swaps
            // constructor defaults for what the serializer produced, which is again the default
            // when an element is absent.
            target.UiRenderingFps = legacy.UiRenderingFps;
            target.ArtNetSendFromPort = legacy.ArtNetSendFromPort;
            target.SelectedArtNetDmxInputDevice = legacy.SelectedArtNetDmxInputDevice;
            target.MidiProvider = legacy.MidiProvider;
            target.DoubleClickHoldTimeSetting = legacy.DoubleClickHoldTimeSetting;
            target.ClickAndHoldTimeSetting = legacy.ClickAndHoldTimeSetting;
            target.MidiDoubleClickHoldTimeSetting = legacy.MidiDoubleClickHoldTimeSetting;
            target.MidiClickAndHoldTimeSetting = legacy.MidiClickAndHoldTimeSetting;
        }
        catch (Exception ex)
        {
            // Reached only for exceptions thrown while copying, because DeserializeXmlFile catches
            // its own failures.
            Log.Warning(ex, "Best-effort XmlSerializer merge failed — attribute-based values already saved");
        }
    }

    /// <summary>
    /// Generic best-effort XmlSerializer deserializer for legacy XML files.
    /// Returns null if deserialization fails.
    /// </summary>
    internal static TValue? DeserializeXmlFile<TValue>(
        string xmlPath)
        where TValue : class
    {
        try
        {
            // The stream is disposed on return or throw, so the file is released before the caller
            // deletes it.
            using var fs = File.OpenRead(xmlPath);
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(TValue));
            // The cast with "as" yields null instead of throwing when the root object is not a
            // TValue.
            return serializer.Deserialize(fs) as TValue;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "XmlSerializer failed to load {Type} from {Path}", typeof(TValue).Name, xmlPath);
            // Every failure, whether a missing file, bad XML or a type mismatch in the serializer,
            // collapses to null, so callers cannot tell them apart.
            return null;
        }
    }

    /// <summary>
    /// Deletes a file, logging a warning on failure instead of throwing.
    /// </summary>
    internal static void DeleteFileQuietly(string path)
    {
        try
        {
            // File.Delete does nothing for a missing file; access or IO errors are logged below
            // and the caller continues.
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to delete file: {Path}", path);
        }
    }

    // ---- Attribute parsing helpers ----

    private static string? GetAttr(System.Xml.Linq.XElement el, string name)
        => (string?)el.Attribute(name);

    /// <summary>
    /// Returns only the first direct child with that name, or null if there is none.
    /// </summary>
    private static System.Xml.Linq.XElement? GetElement(System.Xml.Linq.XElement el, string name)
        => el.Element(name);

    private static bool? ParseAttrBool(System.Xml.Linq.XElement el, string name)
    {
        var str = GetAttr(el, name);
        // Absent or unparsable text both map to null, which callers combine with ?? to keep their
        // current value.
        if (str is null || !bool.TryParse(str, out var val))
        {
            return null;
        }

        return val;
    }

    private static int? ParseAttrInt(System.Xml.Linq.XElement el, string name)
    {
        var str = GetAttr(el, name);
        // Uses the current culture, unlike ParseAttrDouble.
        if (str is null || !int.TryParse(str, out var val))
        {
            return null;
        }

        return val;
    }

    private static double? ParseAttrDouble(System.Xml.Linq.XElement el, string name)
    {
        var str = GetAttr(el, name);
        // Uses the invariant culture, matching how the legacy XML stored decimal values.
        if (str is null || !double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var val))
        {
            // Thousands separators are accepted, so "1,250.5" reads as 1250.5.
            return null;
        }

        return val;
    }
}
