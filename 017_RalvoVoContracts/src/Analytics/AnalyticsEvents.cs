/*
 * Defines the fixed catalogue of analytics events as public static readonly AnalyticsEventDef
 * fields. Each field holds a snake_case Name, an AnalyticsSection, a short Display label, a longer
 * Description and a list of property definitions. Property definitions name the keys an event may
 * carry. Some of them also set EnumKeysOnly, and a few supply a Map that turns a raw key into a
 * readable label. Nothing here sends or stores events; it only declares what each one looks like.
 */
namespace RalvoVo.Contracts.Analytics;

/// <summary>
/// The class is static, so every definition is built once when the type is initialised and then
/// shared by all code that reads it.
/// </summary>
public static class AnalyticsEvents
{
    /// <summary>
    /// This is the shared empty property list for every event with no properties. Array.Empty hands
    /// back one cached instance, so all those events point at the same list. It must stay above the
    /// first event that uses it: static field initialisers run in textual order, and an event
    /// declared before it would receive null.
    /// </summary>
    private static readonly IReadOnlyList<AnalyticsPropertyDef> None = Array.Empty<AnalyticsPropertyDef>();

    /// <summary>
    /// Uses named arguments throughout. The Map turns each raw "type" key into a label; for
    /// example, a recorded "none" reads as "Move (no arrangement)" and "grid" reads as "Grid". The
    /// Description lists only three shapes, while the map also holds the fourth key, "none".
    /// </summary>
    public static readonly AnalyticsEventDef ArrangementTypeSelected = new(
        Name: "arrangement_type_selected",
        Section: AnalyticsSection.LedMapping,
        Display: "Chose canvas arrangement",
        Description: "Picked an arrangement shape for the LED Mapping canvas (Line, Ellipse or Grid)",
        Properties: new[]
        {
            new AnalyticsPropertyDef("type", EnumKeysOnly: true, Map: new Dictionary<string, string>
            {
                ["line"] = "Line",
                ["ellipse"] = "Ellipse",
                ["grid"] = "Grid",
                ["none"] = "Move (no arrangement)",
            }),
        });

    /// <summary>
    /// This one-line form passes the same five arguments positionally, in the order the named
    /// definitions list them. Three of them are strings, so swapping Name, Display or Description
    /// would still compile but would mislabel the event.
    /// </summary>
    public static readonly AnalyticsEventDef PixelColorModeChanged       = new("pixel_color_mode_changed",          AnalyticsSection.LedMapping, "Changed pixel colour mode",     "Switched between RGB, HSV or scientific colour space", None);
    public static readonly AnalyticsEventDef MergeCanvasesToggled        = new("merge_canvases_toggled",            AnalyticsSection.LedMapping, "Toggled canvas merge",          "Enabled or disabled combining multiple canvases",      None);
    public static readonly AnalyticsEventDef LedSizeChanged              = new("led_size_changed",                  AnalyticsSection.LedMapping, "Resized LED indicators",        "Adjusted the on-canvas size of each LED",              None);
    public static readonly AnalyticsEventDef PreviewResolutionChanged    = new("preview_resolution_changed",        AnalyticsSection.LedMapping, "Changed preview resolution",    "Adjusted the canvas preview render resolution",        None);
    public static readonly AnalyticsEventDef SnapPointsToggled           = new("snap_points_toggled",               AnalyticsSection.LedMapping, "Toggled snap points",           "Enabled or disabled snap-to-point on the canvas",      None);
    public static readonly AnalyticsEventDef PreviewOpacityChanged       = new("preview_opacity_changed",           AnalyticsSection.LedMapping, "Adjusted preview opacity",      "Changed the canvas preview overlay opacity",           None);
    public static readonly AnalyticsEventDef DataOverlayToggled          = new("data_overlay_toggled",              AnalyticsSection.LedMapping, "Toggled data overlay",          "Showed or hid the data-direction overlay on the canvas", None);
    public static readonly AnalyticsEventDef PixelLockToggled            = new("pixel_lock_toggled",                AnalyticsSection.LedMapping, "Toggled pixel lock",            "Locked or unlocked pixel positions on the canvas",     None);
    public static readonly AnalyticsEventDef FullscreenToggled           = new("fullscreen_toggled",                AnalyticsSection.LedMapping, "Toggled canvas fullscreen",     "Entered or exited canvas fullscreen",                  None);
    public static readonly AnalyticsEventDef CanvasRenamed               = new("canvas_renamed",                    AnalyticsSection.LedMapping, "Renamed a canvas",              "Renamed an LED Mapping canvas",                        None);
    public static readonly AnalyticsEventDef SnapToGridToggled           = new("snap_to_grid_toggled",              AnalyticsSection.LedMapping, "Toggled snap-to-grid",          "Enabled or disabled snap-to-grid on the canvas",       None);
    /// <summary>
    /// "strategy" is flagged EnumKeysOnly but passes Map: null explicitly, so unlike "type" above
    /// no labels are supplied for its keys. The Description names Standard and Sticky as the
    /// choices.
    /// </summary>
    public static readonly AnalyticsEventDef SelectionStrategyChanged    = new("selection_strategy_changed",        AnalyticsSection.LedMapping, "Changed selection strategy",    "Switched the canvas selection strategy (Standard / Sticky)",
        new[] { new AnalyticsPropertyDef("strategy", EnumKeysOnly: true, Map: null) });
    /// <summary>
    /// Filed under LedMapping even though it concerns scene automation controls. Section membership
    /// comes only from this argument.
    /// </summary>
    public static readonly AnalyticsEventDef AutomationControlsToggled   = new("automation_controls_toggled",       AnalyticsSection.LedMapping, "Toggled automation controls",   "Showed or hid scene automation controls",              None);
    /// <summary>
    /// This and AudioReactiveEnabled both pass None, so neither records which scene parameter was
    /// affected or whether the feature was turned on or off.
    /// </summary>
    public static readonly AnalyticsEventDef OscillatorEnabled           = new("oscillator_enabled",                AnalyticsSection.LedMapping, "Toggled oscillator",            "Toggled an oscillator on a scene parameter",           None);
    public static readonly AnalyticsEventDef AudioReactiveEnabled        = new("audio_reactive_enabled",            AnalyticsSection.LedMapping, "Toggled audio-reactive",        "Toggled audio-reactivity on a scene parameter",        None);

    // Shows
    public static readonly AnalyticsEventDef ShowLoaded = new(
        Name: "show_loaded",
        Section: AnalyticsSection.Shows,
        Display: "Opened a show",
        Description: "Loaded a show file",
        Properties: None);

    /// <summary>
    /// Like ShowLoaded, it has no properties, so it does not identify the show file.
    /// </summary>
    public static readonly AnalyticsEventDef ShowSaved = new(
        Name: "show_saved",
        Section: AnalyticsSection.Shows,
        Display: "Saved a show",
        Description: "Wrote the active show to disk",
        Properties: None);

    // Programs
    public static readonly AnalyticsEventDef ProgramChanged = new(
        Name: "program_changed",
        Section: AnalyticsSection.Programs,
        Display: "Switched program",
        Description: "Activated a different program in the current bank",
        Properties: None);

    /// <summary>
    /// Every Programs event, from ProgramChanged through ProgramCreated, passes None. A record
    /// therefore says only that the action happened, not which program or bank it touched.
    /// </summary>
    public static readonly AnalyticsEventDef ProgramDuplicated = new(
        Name: "program_duplicated",
        Section: AnalyticsSection.Programs,
        Display: "Duplicated a program",
        Description: "Copied an existing program",
        Properties: None);

    /// <summary>
    /// No property carries the new fade duration, so only the fact of a change is described.
    /// </summary>
    public static readonly AnalyticsEventDef ProgramFadeChanged = new(
        Name: "program_fade_changed",
        Section: AnalyticsSection.Programs,
        Display: "Adjusted fade time",
        Description: "Changed a program's fade-in/out duration",
        Properties: None);

    public static readonly AnalyticsEventDef BankChanged = new(
        Name: "bank_changed",
        Section: AnalyticsSection.Programs,
        Display: "Switched bank",
        Description: "Activated a different bank of programs",
        Properties: None);

    public static readonly AnalyticsEventDef ProgramDeleted = new(
        Name: "program_deleted",
        Section: AnalyticsSection.Programs,
        Display: "Deleted a program",
        Description: "Removed a program from the show",
        Properties: None);

    public static readonly AnalyticsEventDef ProgramCreated = new(
        Name: "program_created",
        Section: AnalyticsSection.Programs,
        Display: "Created a program",
        Description: "Added a new program to the show",
        Properties: None);

    // Scenes
    public static readonly AnalyticsEventDef SceneApplied = new(
        Name: "scene_applied",
        Section: AnalyticsSection.Scenes,
        Display: "Applied a scene",
        Description: "Activated a stored scene",
        Properties: None);

    /// <summary>
    /// Passes None, so which parameter changed is not part of this event. Compare AttributeEdited,
    /// which names the channel_type and field.
    /// </summary>
    public static readonly AnalyticsEventDef SceneParameterChanged = new(
        Name: "scene_parameter_changed",
        Section: AnalyticsSection.Scenes,
        Display: "Edited a scene parameter",
        Description: "Changed a parameter inside a scene",
        Properties: None);

    public static readonly AnalyticsEventDef SceneDeleted = new(
        Name: "scene_deleted",
        Section: AnalyticsSection.Scenes,
        Display: "Deleted a scene",
        Description: "Removed a scene from the show",
        Properties: None);

    /// <summary>
    /// Unlike the Fixtures ViewModeChanged, this toggle carries no mode property, so the resulting
    /// view is not recorded.
    /// </summary>
    public static readonly AnalyticsEventDef SceneViewModeToggled = new(
        Name: "scene_view_mode_toggled",
        Section: AnalyticsSection.Scenes,
        Display: "Toggled scene view",
        Description: "Switched the scenes panel view mode",
        Properties: None);

    /// <summary>
    /// This is the only Scenes event with a property. "format" is flagged EnumKeysOnly and omits
    /// Map, so it takes whatever default the AnalyticsPropertyDef constructor gives that parameter.
    /// </summary>
    public static readonly AnalyticsEventDef VideoAdded = new(
        Name: "video_added",
        Section: AnalyticsSection.Scenes,
        Display: "Added a video scene",
        Description: "Imported a video as a scene",
        Properties: new[] { new AnalyticsPropertyDef("format", EnumKeysOnly: true) });

    public static readonly AnalyticsEventDef SceneSavedAsVariation = new(
        Name: "scene_saved_as_variation",
        Section: AnalyticsSection.Scenes,
        Display: "Saved scene as variation",
        Description: "Saved the current scene as a variation",
        Properties: None);

    public static readonly AnalyticsEventDef SceneThumbnailCaptured = new(
        Name: "scene_thumbnail_captured",
        Section: AnalyticsSection.Scenes,
        Display: "Captured scene thumbnail",
        Description: "Captured a thumbnail for a scene",
        Properties: None);

    // Fixtures
    public static readonly AnalyticsEventDef FixturePatched = new(
        Name: "fixture_patched",
        Section: AnalyticsSection.Fixtures,
        Display: "Patched a fixture",
        Description: "Patched a fixture into the universe",
        Properties: new[]
        {
            new AnalyticsPropertyDef("manufacturer", EnumKeysOnly: true),
            new AnalyticsPropertyDef("name", EnumKeysOnly: true),
        });

    /// <summary>
    /// It has the same two properties as FixturePatched. The Description is worded per fixture
    /// found in a loaded show rather than per patch action.
    /// </summary>
    public static readonly AnalyticsEventDef FixtureInShow = new(
        Name: "fixture_in_show",
        Section: AnalyticsSection.Fixtures,
        Display: "Fixture in a show",
        Description: "A fixture present in a show that was loaded",
        Properties: new[]
        {
            new AnalyticsPropertyDef("manufacturer", EnumKeysOnly: true),
            new AnalyticsPropertyDef("name", EnumKeysOnly: true),
        });

    public static readonly AnalyticsEventDef FixtureDuplicated = new(
        Name: "fixture_duplicated",
        Section: AnalyticsSection.Fixtures,
        Display: "Duplicated a fixture",
        Description: "Copied an existing fixture",
        Properties: None);

    public static readonly AnalyticsEventDef GroupCreated = new(
        Name: "group_created",
        Section: AnalyticsSection.Fixtures,
        Display: "Created a fixture group",
        Description: "Grouped fixtures together",
        Properties: None);

    public static readonly AnalyticsEventDef HighlightModeToggled = new(
        Name: "highlight_mode_toggled",
        Section: AnalyticsSection.Fixtures,
        Display: "Toggled highlight mode",
        Description: "Enabled or disabled fixture highlight",
        Properties: None);

    /// <summary>
    /// Kept apart from NavigateToUniverse below: per their Descriptions, this one covers selecting
    /// a universe and the other covers jumping to its patch view. Neither records which universe.
    /// </summary>
    public static readonly AnalyticsEventDef SelectedUniverseChanged = new(
        Name: "selected_universe_changed",
        Section: AnalyticsSection.Fixtures,
        Display: "Switched universe",
        Description: "Selected a different DMX universe",
        Properties: None);

    public static readonly AnalyticsEventDef NavigateToUniverse = new(
        Name: "navigate_to_universe",
        Section: AnalyticsSection.Fixtures,
        Display: "Navigated to a universe",
        Description: "Jumped to a different universe's patch view",
        Properties: None);

    /// <summary>
    /// There is one event per patch view, so the chosen view is in the Name itself rather than in a
    /// property as in ViewModeChanged below. ViewModeChanged's "universe" and "channel" keys line
    /// up with this event and ChannelViewOpened.
    /// </summary>
    public static readonly AnalyticsEventDef UniverseViewOpened = new(
        Name: "universe_view_opened",
        Section: AnalyticsSection.Fixtures,
        Display: "Opened Universe view",
        Description: "Switched the Fixtures patch grid to Universe view",
        Properties: None);

    public static readonly AnalyticsEventDef ChannelViewOpened = new(
        Name: "channel_view_opened",
        Section: AnalyticsSection.Fixtures,
        Display: "Opened Channel view",
        Description: "Switched the Fixtures patch grid to Channel view",
        Properties: None);

    // Pre-split combined-toggle event retained so historical data keeps its name.
    public static readonly AnalyticsEventDef ViewModeChanged = new(
        Name: "view_mode_changed",
        Section: AnalyticsSection.Fixtures,
        Display: "Switched patch view (legacy)",
        Description: "Pre-split combined Universe/Channel toggle",
        Properties: new[]
        {
            new AnalyticsPropertyDef("mode", EnumKeysOnly: true, Map: new Dictionary<string, string>
            {
                ["universe"] = "Universe view",
                ["channel"]  = "Channel view",
            }),
        });

    /// <summary>
    /// The Description covers removing one or more fixtures, yet no count property is defined, so
    /// single and multiple deletes are described the same way.
    /// </summary>
    public static readonly AnalyticsEventDef FixtureDeleted = new(
        Name: "fixture_deleted",
        Section: AnalyticsSection.Fixtures,
        Display: "Deleted a fixture",
        Description: "Removed one or more fixtures from the patch",
        Properties: None);

    /// <summary>
    /// Filed under Fixtures although the Description places it on the LED Mapping page. pixel_count
    /// and strip_count are both flagged EnumKeysOnly, and neither supplies a Map.
    /// </summary>
    public static readonly AnalyticsEventDef FixtureAdded = new(
        Name: "fixture_added",
        Section: AnalyticsSection.Fixtures,
        Display: "Added LED fixtures",
        Description: "Added LED-strip fixtures from the LED Mapping page",
        Properties: new[]
        {
            new AnalyticsPropertyDef("pixel_count", EnumKeysOnly: true),
            new AnalyticsPropertyDef("strip_count", EnumKeysOnly: true),
        });

    /// <summary>
    /// A separate Name from FixtureDeleted, for clearing every fixture in a universe at once.
    /// </summary>
    public static readonly AnalyticsEventDef FixturesInUniverseDeleted = new(
        Name: "fixtures_in_universe_deleted",
        Section: AnalyticsSection.Fixtures,
        Display: "Cleared a universe",
        Description: "Deleted all fixtures in a universe",
        Properties: None);

    /// <summary>
    /// The optional removal of member fixtures mentioned in the Description has no property, so
    /// both outcomes are described identically.
    /// </summary>
    public static readonly AnalyticsEventDef GroupDeleted = new(
        Name: "group_deleted",
        Section: AnalyticsSection.Fixtures,
        Display: "Deleted a fixture group",
        Description: "Removed a fixture group (and optionally its fixtures)",
        Properties: None);

    public static readonly AnalyticsEventDef GroupUngrouped = new(
        Name: "group_ungrouped",
        Section: AnalyticsSection.Fixtures,
        Display: "Ungrouped fixtures",
        Description: "Dissolved a fixture group",
        Properties: None);

    public static readonly AnalyticsEventDef GroupRenamed = new(
        Name: "group_renamed",
        Section: AnalyticsSection.Fixtures,
        Display: "Renamed a fixture group",
        Description: "Renamed a fixture group",
        Properties: None);

    public static readonly AnalyticsEventDef CustomFixtureEditorOpened = new(
        Name: "custom_fixture_editor_opened",
        Section: AnalyticsSection.Fixtures,
        Display: "Opened custom fixture editor",
        Description: "Opened the custom fixture editor",
        Properties: None);

    /// <summary>
    /// No property identifies the saved definition, unlike FixturePatched, which carries
    /// manufacturer and name.
    /// </summary>
    public static readonly AnalyticsEventDef CustomFixtureSaved = new(
        Name: "custom_fixture_saved",
        Section: AnalyticsSection.Fixtures,
        Display: "Saved a custom fixture",
        Description: "Saved a fixture definition in the custom editor",
        Properties: None);

    // Attribute Manager
    public static readonly AnalyticsEventDef AttributeTabSelected = new(
        Name: "attribute_tab_selected",
        Section: AnalyticsSection.AttributeMgr,
        Display: "Opened Attribute Manager tab",
        Description: "Switched to a tab inside the Attribute Manager",
        Properties: new[] { new AnalyticsPropertyDef("tab", EnumKeysOnly: true) });

    /// <summary>
    /// Filed under AttributeMgr even though it concerns the Automation panel. It shares the "tab"
    /// key with AttributeTabSelected, so only the event Name tells the two apart.
    /// </summary>
    public static readonly AnalyticsEventDef AutomationTabSelected = new(
        Name: "automation_tab_selected",
        Section: AnalyticsSection.AttributeMgr,
        Display: "Opened Automation tab",
        Description: "Switched to a tab inside the Automation panel",
        Properties: new[] { new AnalyticsPropertyDef("tab", EnumKeysOnly: true) });

    /// <summary>
    /// Sent with every attribute-tab switch after the tab kind's own picked event.
    /// </summary>
    public static readonly AnalyticsEventDef TabSwitched = new(
        Name: "tab_switched",
        Section: AnalyticsSection.AttributeMgr,
        Display: "Switched tab",
        Description: "Switched an attribute tab; carries the tab kind and the picked attribute",
        Properties: new[] { new AnalyticsPropertyDef("tab", EnumKeysOnly: true), new AnalyticsPropertyDef("attribute") });

    /// <summary>
    /// The channel_type and field keys let one Name cover every Attribute Manager control, instead
    /// of one event per control.
    /// </summary>
    public static readonly AnalyticsEventDef AttributeEdited = new(
        Name: "attribute_edited",
        Section: AnalyticsSection.AttributeMgr,
        Display: "Edited an attribute",
        Description: "Adjusted an Attribute Manager control",
        Properties: new[]
        {
            new AnalyticsPropertyDef("channel_type", EnumKeysOnly: true),
            new AnalyticsPropertyDef("field",        EnumKeysOnly: true),
        });

    public static readonly AnalyticsEventDef AutomationToggled = new(
        Name: "automation_toggled",
        Section: AnalyticsSection.AttributeMgr,
        Display: "Toggled automation",
        Description: "Enabled or disabled automation",
        Properties: None);

    // I/O
    public static readonly AnalyticsEventDef OutputDevicesActive = new(
        Name: "output_devices_active",
        Section: AnalyticsSection.Io,
        Display: "Output devices active",
        Description: "Snapshot of currently active output devices",
        Properties: None);

    /// <summary>
    /// Both snapshot events in this section, this one and OutputDevicesActive, pass None, so their
    /// contents are not described by this catalogue.
    /// </summary>
    public static readonly AnalyticsEventDef ConfigurationSnapshot = new(
        Name: "configuration_snapshot",
        Section: AnalyticsSection.Io,
        Display: "Configuration snapshot",
        Description: "Snapshot of RALBENOR configuration taken at app start",
        Properties: None);

    public static readonly AnalyticsEventDef ExternalDisplayAttached = new(
        Name: "external_display_attached",
        Section: AnalyticsSection.Io,
        Display: "External display attached",
        Description: "An external display was plugged in",
        Properties: None);

    /// <summary>
    /// One Name covers both MIDI and audio input changes, and no property says which kind of device
    /// was switched.
    /// </summary>
    public static readonly AnalyticsEventDef InputDeviceChanged = new(
        Name: "input_device_changed",
        Section: AnalyticsSection.Io,
        Display: "Changed input device",
        Description: "Switched MIDI or audio input device",
        Properties: None);

    // I/O - Receive
    public static readonly AnalyticsEventDef SourceNodeSelected = new(
        Name: "source_node_selected",
        Section: AnalyticsSection.Io,
        Display: "Selected a receive source",
        Description: "Selected an Art-Net sender to monitor on the Receive page",
        Properties: None);

    public static readonly AnalyticsEventDef HoldToggled = new(
        Name: "hold_toggled",
        Section: AnalyticsSection.Io,
        Display: "Toggled receive hold",
        Description: "Paused or resumed the live DMX receive view",
        Properties: None);

    // Master
    public static readonly AnalyticsEventDef MasterSpeedChanged = new(
        Name: "master_speed_changed",
        Section: AnalyticsSection.Master,
        Display: "Adjusted master speed",
        Description: "Changed the global master speed multiplier",
        Properties: None);

    public static readonly AnalyticsEventDef MasterBpmTapped = new(
        Name: "master_bpm_tapped",
        Section: AnalyticsSection.Master,
        Display: "Tapped master BPM",
        Description: "Used tap-tempo to set the master BPM",
        Properties: None);

    // Preferences — `tab` carries the enum key of the visited tab.
    public static readonly AnalyticsEventDef PreferencesTabVisited = new(
        Name: "preferences_tab_visited",
        Section: AnalyticsSection.Preferences,
        Display: "Opened Preferences tab",
        Description: "Navigated to a preferences tab",
        Properties: new[] { new AnalyticsPropertyDef("tab", EnumKeysOnly: true) });

    // Lifecycle — page navigation + session boundaries.
    public static readonly AnalyticsEventDef AppStarted = new(
        Name: "app_started",
        Section: AnalyticsSection.Lifecycle,
        Display: "Launched RALBENOR",
        Description: "RALBENOR application started",
        Properties: None);

    /// <summary>
    /// Paired with AppStarted. Neither carries properties.
    /// </summary>
    public static readonly AnalyticsEventDef AppExited = new(
        Name: "app_exited",
        Section: AnalyticsSection.Lifecycle,
        Display: "Closed RALBENOR",
        Description: "RALBENOR application exited",
        Properties: None);

    /// <summary>
    /// "page" is the only property; it is flagged EnumKeysOnly and gives no Map, so no readable
    /// page labels are defined here.
    /// </summary>
    public static readonly AnalyticsEventDef PageViewed = new(
        Name: "page_viewed",
        Section: AnalyticsSection.Lifecycle,
        Display: "Viewed a page",
        Description: "Navigated to a top-level page",
        Properties: new[]
        {
            new AnalyticsPropertyDef("page", EnumKeysOnly: true),
        });

    // In-app feedback form.
    public static readonly AnalyticsEventDef FeedbackFormOpened = new(
        Name: "feedback_form_opened",
        Section: AnalyticsSection.Lifecycle,
        Display: "Opened feedback form",
        Description: "Opened the in-app feedback form",
        Properties: None);

    /// <summary>
    /// Per the Descriptions, abandoning and submitting are the two ways a form opened via
    /// FeedbackFormOpened can end.
    /// </summary>
    public static readonly AnalyticsEventDef FeedbackFormAbandoned = new(
        Name: "feedback_form_abandoned",
        Section: AnalyticsSection.Lifecycle,
        Display: "Abandoned feedback form",
        Description: "Closed the feedback form without submitting",
        Properties: None);

    public static readonly AnalyticsEventDef FeedbackFormSubmitted = new(
        Name: "feedback_form_submitted",
        Section: AnalyticsSection.Lifecycle,
        Display: "Submitted feedback form",
        Description: "Submitted the in-app feedback form",
        Properties: None);

    // Help — in-app help topic selection.
    public static readonly AnalyticsEventDef HelpTopicOpened = new(
        Name: "help_topic_opened",
        Section: AnalyticsSection.Lifecycle,
        Display: "Opened help topic",
        Description: "Opened an in-app help / tutorial topic",
        Properties: None);

    /// <summary>
    /// Declared after the Lifecycle block but assigned AnalyticsSection.Master, so it groups with
    /// MasterSpeedChanged and MasterBpmTapped whatever its place in the file.
    /// </summary>
    public static readonly AnalyticsEventDef MasterLevelChanged = new(
        Name: "master_level_changed",
        Section: AnalyticsSection.Master,
        Display: "Adjusted master level",
        Description: "Changed the global master output level",
        Properties: None);

    /// <summary>
    /// Assigned to AttributeMgr though it sits near the end. Its single "property" definition
    /// passes true as a positional second argument instead of naming the parameter.
    /// </summary>
    public static readonly AnalyticsEventDef AudioTriggerConfigured = new(
        Name: "audio_trigger_configured",
        Section: AnalyticsSection.AttributeMgr,
        Display: "Configured audio trigger",
        Description: "Set an audio-reactive trigger property on the selected faders",
        Properties: new[] { new AnalyticsPropertyDef("property", true) });

    /// <summary>
    /// This and the two Preferences events after it carry no property, so the chosen language,
    /// channel or on/off state is not defined, unlike PreferencesTabVisited's "tab" key.
    /// </summary>
    public static readonly AnalyticsEventDef LanguageChanged = new(
        Name: "language_changed",
        Section: AnalyticsSection.Preferences,
        Display: "Changed language",
        Description: "Changed the app display language",
        Properties: None);

    public static readonly AnalyticsEventDef UpdateChannelChanged = new(
        Name: "update_channel_changed",
        Section: AnalyticsSection.Preferences,
        Display: "Changed update channel",
        Description: "Switched the app update channel (stable / preview)",
        Properties: None);

    public static readonly AnalyticsEventDef AutoDownloadUpdatesToggled = new(
        Name: "auto_download_updates_toggled",
        Section: AnalyticsSection.Preferences,
        Display: "Toggled auto-download updates",
        Description: "Enabled or disabled automatic update downloads",
        Properties: None);
}
