using System;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Stable <c>AutomationId</c> strings for every interactive or assertable control on the
/// Avalonia surface: the single contract between the app (which stamps them onto controls)
/// and the automation project (which selects them).
///
/// Constants are grouped by surface and name the one control they stamp. A few values are
/// parameterized because one element stamps many instances (a fixture, a fader, a patch
/// universe, a stage object); those take the varying part as a parameter rather than
/// collapsing to a single shared id. Values must stay stable across releases: an existing id
/// is never renamed without updating the automation project in the same change.
/// </summary>
public static class AutomationIds
{
    // AppTopBar.

    /// <summary>The run/edit mode indicator.</summary>
    public const string TopBarModePill = "TopBar.ModePill";

    /// <summary>The carry-over chip.</summary>
    public const string TopBarCarryOver = "TopBar.CarryOver";

    /// <summary>The Live segment of the run/edit mode toggle — taps switch to run mode.</summary>
    public const string TopBarModeLive = "TopBar.Mode.Live";

    /// <summary>The Edit segment of the run/edit mode toggle — taps enter edit mode.</summary>
    public const string TopBarModeEdit = "TopBar.Mode.Edit";

    /// <summary>The connected-hardware (USB) status indicator.</summary>
    public const string TopBarUsb = "TopBar.Usb";

    /// <summary>The network-output status indicator.</summary>
    public const string TopBarNetwork = "TopBar.Network";

    /// <summary>The MIDI status indicator.</summary>
    public const string TopBarMidiLearn = "TopBar.MidiLearn";

    /// <summary>The more-menu button.</summary>
    public const string TopBarMore = "TopBar.More";

    /// <summary>The "Feedback" item in the more-menu.</summary>
    public const string TopBarMoreFeedback = "TopBar.More.Feedback";

    // Main — the breadcrumb.
    public const string BreadcrumbShow = "Breadcrumb.Show";
    /// <summary>
    /// Each breadcrumb segment gets its own id so a test can tell the Show, Bank and Program levels
    /// apart without reading their text.
    /// </summary>
    public const string BreadcrumbBank = "Breadcrumb.Bank";
    public const string BreadcrumbProgram = "Breadcrumb.Program";
    public const string BreadcrumbChip = "Breadcrumb.Chip";
    public const string BreadcrumbChipShow = "Breadcrumb.Chip.Show";
    public const string BreadcrumbChipBank = "Breadcrumb.Chip.Bank";
    public const string BreadcrumbChipProgram = "Breadcrumb.Chip.Program";

    // Main — Live / Edit banners.

    /// <summary>The Edit-mode blind-edit banner.</summary>
    public const string EditBlind = "Edit.Blind";

    /// <summary>The unsaved-changes pill shown while editing.</summary>
    public const string UnsavedPill = "Unsaved.Pill";

    /// <summary>The unsaved-changes pill's "Review" button.</summary>
    public const string EditReview = "Edit.Review";

    /// <summary>The unsaved-changes pill's "Discard" button — reverts every unsaved change.</summary>
    public const string EditDiscardAll = "Edit.DiscardAll";

    /// <summary>The jump notice.</summary>
    public const string LiveJumpNotice = "LiveJumpNotice";

    /// <summary>The jump notice's "Back to Live" button.</summary>
    public const string LiveJumpNoticeBack = "LiveJumpNotice.BackToLive";

    /// <summary>The jump notice's dismiss button.</summary>
    public const string LiveJumpNoticeDismiss = "LiveJumpNotice.Dismiss";

    // Main — Edit-mode Save button & toast.
    public const string Save = "Save";
    /// <summary>
    /// The saved confirmation has its own id, separate from Save, so a test can wait for the toast
    /// after tapping the button.
    /// </summary>
    public const string SavedPill = "Saved.Pill";

    // Main — Live / Edit mode banners.
    public const string ModeBannerLive = "ModeBanner.Live";
    /// <summary>
    /// The Live and Edit banners have separate ids, so a test can check which mode is shown by
    /// finding one id rather than reading banner text.
    /// </summary>
    public const string ModeBannerEdit = "ModeBanner.Edit";

    // Main — the "Save failed" panel.
    public const string SaveRetry = "Save.Retry";
    /// <summary>
    /// Retry and Dismiss both sit under the "Save." prefix, but the dismiss value adds ".Failed",
    /// so it cannot be confused with the Save button's own id.
    /// </summary>
    public const string SaveFailedDismiss = "Save.Failed.Dismiss";

    // Exit dialog — the review confirm shown before the editor closes.
    public const string ExitDialog = "ExitDialog";

    /// <summary>An exit-dialog row.</summary>
    public const string ExitDialogRow = "ExitDialog.Row";

    /// <summary>A row's keep-it tick.</summary>
    public const string ExitDialogRowKeep = "ExitDialog.Row.Keep";
    /// <summary>
    /// The four exit-dialog buttons share the "ExitDialog." prefix with the root id and differ only
    /// in the last segment, so each must stay unique inside that dialog.
    /// </summary>
    public const string ExitDialogSave = "ExitDialog.Save";
    public const string ExitDialogDiscard = "ExitDialog.Discard";
    public const string ExitDialogStay = "ExitDialog.Stay";
    public const string ExitDialogClose = "ExitDialog.Close";

    // Exit dialog — the grouping summary, setup panel, picker, filter and per-group rows.
    /// <summary>The exit-dialog grouping summary line.</summary>
    public const string ExitDialogSummary = "ExitDialog.Summary";

    /// <summary>The one-line setup summary row.</summary>
    public const string ExitDialogSetupRow = "ExitDialog.SetupRow";

    /// <summary>The collapsible "Change details" / "Hide details" toggle.</summary>
    public const string ExitDialogSetupToggle = "ExitDialog.SetupToggle";

    /// <summary>The group-by picker's segments.</summary>
    public const string ExitDialogGroupByProgram = "ExitDialog.GroupBy.Program";

    /// <summary>
    /// The three group-by segments share the "ExitDialog.GroupBy." prefix; a new grouping should
    /// follow the same pattern so tests can build the id from the grouping name.
    /// </summary>
    public const string ExitDialogGroupByFixture = "ExitDialog.GroupBy.Fixture";
    public const string ExitDialogGroupByAttribute = "ExitDialog.GroupBy.Attribute";

    /// <summary>The filter box.</summary>
    public const string ExitDialogFilter = "ExitDialog.Filter";

    /// <summary>The master Select all / Select none toggle.</summary>
    public const string ExitDialogSelectAll = "ExitDialog.SelectAll";

    /// <summary>A group row's expander.</summary>
    public const string ExitDialogGroupExpand = "ExitDialog.Group.Expand";

    /// <summary>A group row's keep-it tick.</summary>
    public const string ExitDialogGroupKeep = "ExitDialog.Group.Keep";

    // Main — the left navigation rail.
    public const string NavMain = "Nav.Main";
    /// <summary>
    /// The rail items use the "Nav." prefix and the pages below use "Page."; a rail item and the
    /// page it opens share the last segment, so a test can pair them by name.
    /// </summary>
    public const string NavMapping = "Nav.Mapping";
    public const string NavPatch = "Nav.Patch";
    public const string NavPrograms = "Nav.Programs";
    public const string NavInput = "Nav.Input";

    /// <summary>The rail's Settings item.</summary>
    public const string NavSettings = "Nav.Settings";

    /// <summary>The update dot on <see cref="NavSettings"/>.</summary>
    public const string NavSettingsUpdateDot = "Nav.Settings.UpdateDot";

    // MainView — the pages.
    public const string PageMain = "Page.Main";
    /// <summary>
    /// Each page root has its own id, separate from the rail item that opens it, so a test can
    /// check that the page actually appeared.
    /// </summary>
    public const string PageMapping = "Page.Mapping";
    public const string PagePatch = "Page.Patch";
    public const string PagePrograms = "Page.Programs";
    public const string PageInput = "Page.Input";
    /// <summary>
    /// "Pages" is the container for every page, and no other id has exactly this value; the page
    /// tabs below extend it as "Pages.&lt;Name&gt;Tab".
    /// </summary>
    public const string Pages = "Pages";

    // MainView — the page tabs.
    public const string PagesMainTab = "Pages.MainTab";
    /// <summary>
    /// The tab values end in "Tab" and do not repeat the "Page." prefix, so tab ids never collide
    /// with page-root ids.
    /// </summary>
    public const string PagesProgramsTab = "Pages.ProgramsTab";
    public const string PagesPatchTab = "Pages.PatchTab";
    public const string PagesInputTab = "Pages.InputTab";
    public const string PagesMappingTab = "Pages.MappingTab";

    // MainView — the getting-started overlay.

    /// <summary>The getting-started panel's root.</summary>
    public const string QuickStart = "Main.QuickStart";

    /// <summary>The getting-started Patch button.</summary>
    public const string QuickStartPatch = "QuickStart.Patch";

    /// <summary>The getting-started Settings button.</summary>
    public const string QuickStartSettings = "QuickStart.Settings";

    /// <summary>The getting-started board's stage-head cell.</summary>
    public const string QuickStartStageHead = "QuickStart.StageHead";

    /// <summary>The getting-started board's Beam cell.</summary>
    public const string QuickStartStageBeam = "QuickStart.StageBeam";

    /// <summary>The getting-started board's Lens cell.</summary>
    public const string QuickStartStageLens = "QuickStart.StageLens";

    /// <summary>The getting-started board's pool cell.</summary>
    public const string QuickStartStagePool = "QuickStart.StagePool";

    /// <summary>The visualiser root.</summary>
    public const string Visualiser = "Main.Visualiser";

    /// <summary>The Controls/Visualiser switch.</summary>
    public const string MainViewSwitch = "Main.ViewSwitch";

    /// <summary>The Controls half of the switch.</summary>
    public const string MainViewFaders = "Main.ViewSwitch.Faders";

    /// <summary>The Visualiser half of the switch.</summary>
    public const string MainViewVisualiser = "Main.ViewSwitch.Visualiser";

    /// <summary>The faders overlay root on the visualiser.</summary>
    public const string VisualiserFaderPopup = "Main.Visualiser.Faders";

    /// <summary>The overlay's close control.</summary>
    public const string VisualiserFaderPopupClose = "Main.Visualiser.Faders.Close";

    /// <summary>The overlay's move-handle.</summary>
    public const string VisualiserFaderPopupGrip = "Main.Visualiser.Faders.Grip";

    /// <summary>The overlay's hint line.</summary>
    public const string VisualiserFaderPopupHint = "Main.Visualiser.Faders.Hint";

    /// <summary>The fixture menu's "Faders" item.</summary>
    public const string VisualiserFixtureMenuFaders = "Visualiser.FixtureMenu.Faders";

    /// <summary>The Visualiser's build-mode rail.</summary>
    public const string VisualiserBuildRail = "Visualiser.BuildRail";

    /// <summary>The rail's Stage icon.</summary>
    public const string VisualiserRailStaging = "Visualiser.Rail.Staging";

    /// <summary>The rail's Truss icon.</summary>
    public const string VisualiserRailTruss = "Visualiser.Rail.Truss";

    /// <summary>The build panel.</summary>
    public const string VisualiserBuildPanel = "Visualiser.BuildPanel";

    /// <summary>The build panel's close affordance.</summary>
    public const string VisualiserBuildPanelClose = "Visualiser.BuildPanel.Close";

    /// <summary>The Deck tile.</summary>
    public const string VisualiserTileDeck = "Visualiser.Tile.Deck";

    /// <summary>The Floor tile.</summary>
    public const string VisualiserTileFloor = "Visualiser.Tile.Floor";

    /// <summary>The Truss tile.</summary>
    public const string VisualiserTileTruss = "Visualiser.Tile.Truss";

    /// <summary>The block-panel editor root.</summary>
    public const string VisualiserBlockPanel = "Visualiser.BlockPanel";

    /// <summary>The block-panel editor's delete-this-block affordance.</summary>
    public const string VisualiserDeleteBlock = "Visualiser.DeleteBlock";

    /// <summary>The block-panel dimension fields.</summary>
    public const string VisualiserBlockLength = "Visualiser.BlockLength";

    /// <summary>
    /// Length, width, depth and height share one doc comment; they take separate values so a test
    /// can write one dimension without touching the others.
    /// </summary>
    public const string VisualiserBlockWidth = "Visualiser.BlockWidth";
    public const string VisualiserBlockDepth = "Visualiser.BlockDepth";
    public const string VisualiserBlockHeight = "Visualiser.BlockHeight";

    /// <summary>The block-panel rotation.</summary>
    public const string VisualiserBlockRotation = "Visualiser.BlockRotation";

    /// <summary>The fixture edit panel root.</summary>
    public const string VisualiserFixturePanel = "Visualiser.FixturePanel";

    /// <summary>The fixture rotation editor.</summary>
    public const string VisualiserFixtureRotation = "Visualiser.FixtureRotation";

    /// <summary>The fixture Facing control.</summary>
    public const string VisualiserFixtureFacing = "Visualiser.FixtureFacing";

    /// <summary>
    /// From here to the block lock, each fixture-panel control takes its own "Visualiser." id with
    /// no shared index, so adding a control means adding a constant, not reusing one.
    /// </summary>
    public const string VisualiserFixtureTilt = "Visualiser.FixtureTilt";
    public const string VisualiserFixtureLength = "Visualiser.FixtureLength";
    public const string VisualiserFixtureTapeFaces = "Visualiser.FixtureTapeFaces";
    public const string VisualiserFixtureTurn = "Visualiser.FixtureTurn";
    public const string VisualiserFixtureShapeStraight = "Visualiser.FixtureShapeStraight";
    public const string VisualiserFixtureShapeFromMapping = "Visualiser.FixtureShapeFromMapping";
    public const string VisualiserFixtureHang = "Visualiser.FixtureHang";
    public const string VisualiserFixtureStand = "Visualiser.FixtureStand";
    public const string VisualiserFixtureInvertPan = "Visualiser.FixtureInvertPan";
    public const string VisualiserFixtureInvertTilt = "Visualiser.FixtureInvertTilt";
    public const string VisualiserFixtureBeam = "Visualiser.FixtureBeam";
    public const string VisualiserFixtureModel = "Visualiser.FixtureModel";
    public const string VisualiserFixtureLook = "Visualiser.FixtureLook";
    public const string VisualiserFixtureSize = "Visualiser.FixtureSize";
    public const string VisualiserFixtureLock = "Visualiser.FixtureLock";
    /// <summary>
    /// The block lock lives with the fixture controls but carries "BlockLock", keeping its value
    /// apart from VisualiserFixtureLock.
    /// </summary>
    public const string VisualiserBlockLock = "Visualiser.BlockLock";

    // Visualiser — the view picker.
    public const string VisualiserViewPicker = "Visualiser.ViewPicker";
    /// <summary>
    /// The four camera views share the "Visualiser.View." prefix, while the picker itself is
    /// "Visualiser.ViewPicker", so the picker is never matched by a prefix search for a view.
    /// </summary>
    public const string VisualiserViewFront = "Visualiser.View.Front";
    public const string VisualiserViewTop = "Visualiser.View.Top";
    public const string VisualiserViewSide = "Visualiser.View.Side";
    public const string VisualiserViewOrbit = "Visualiser.View.Orbit";

    /// <summary>The perspective toggle.</summary>
    public const string VisualiserPerspective = "Visualiser.Perspective";

    /// <summary>The camera's own controls.</summary>
    public const string VisualiserViewControls = "Visualiser.ViewControls";

    /// <summary>Zoom the stage out a step — the inverse of <see cref="VisualiserZoomIn"/>.</summary>
    public const string VisualiserZoomOut = "Visualiser.ZoomOut";

    /// <summary>The current zoom percentage.</summary>
    public const string VisualiserZoomPercent = "Visualiser.ZoomPercent";

    /// <summary>Zoom in a step.</summary>
    public const string VisualiserZoomIn = "Visualiser.ZoomIn";

    /// <summary>Frame the whole scene back into view.</summary>
    public const string VisualiserFit = "Visualiser.Fit";

    /// <summary>The ground grid's visibility toggle.</summary>
    public const string VisualiserGrid = "Visualiser.Grid";

    /// <summary>The snap toggle.</summary>
    public const string VisualiserSnap = "Visualiser.Snap";

    /// <summary>The fixture-name labels' visibility toggle.</summary>
    public const string VisualiserLabels = "Visualiser.Labels";

    /// <summary>The settings window root.</summary>
    public const string SettingsDialog = "Settings";

    /// <summary>The settings page picker.</summary>
    public const string SettingsPages = "Settings.Pages";

    /// <summary>
    /// SettingsAccount, SettingsContent and SettingsClose are separate from the "...Tab" ids below;
    /// "Settings.Account" and "Settings.AccountTab" name two different controls.
    /// </summary>
    public const string SettingsAccount = "Settings.Account";
    public const string SettingsContent = "Settings.Content";
    public const string SettingsClose = "Settings.Close";

    /// <summary>The settings window's tab list.</summary>
    public const string SettingsTabs = "Settings.Tabs";

    /// <summary>The Output page.</summary>
    public const string SettingsOutputTab = "Settings.OutputTab";

    /// <summary>The Audio page.</summary>
    public const string SettingsAudioTab = "Settings.AudioTab";

    /// <summary>The Footswitch page.</summary>
    public const string SettingsFootswitchTab = "Settings.FootswitchTab";

    /// <summary>The MIDI page.</summary>
    public const string SettingsMidiTab = "Settings.MidiTab";

    /// <summary>The Merge page.</summary>
    public const string SettingsMergeTab = "Settings.MergeTab";

    /// <summary>The Account page.</summary>
    public const string SettingsAccountTab = "Settings.AccountTab";

    /// <summary>The Fixtures page.</summary>
    public const string SettingsFixturesTab = "Settings.FixturesTab";

    /// <summary>The Output page's "Also show devices at app startup" toggle.</summary>
    public const string SettingsShowDevicesAtStartup = "Settings.ShowDevicesAtStartup";

    /// <summary>The Output page's "Rescan" button.</summary>
    public const string SettingsRescanDevices = "Settings.RescanDevices";

    /// <summary>The Output page's device-list search box.</summary>
    public const string SettingsOutputSearch = "Settings.OutputSearch";

    /// <summary>The device list's sort-by-Name menu row.</summary>
    public const string SettingsOutputSortName = "Settings.OutputSort.Name";

    /// <summary>The device list's sort-by-Output menu row.</summary>
    public const string SettingsOutputSortOutput = "Settings.OutputSort.Output";

    /// <summary>The device list's sort-by-Destination menu row.</summary>
    public const string SettingsOutputSortDestination = "Settings.OutputSort.Destination";

    /// <summary>The device list's built-in group toggle.</summary>
    public const string SettingsOutputBuiltInGroup = "Settings.OutputBuiltInGroup";

    /// <summary>The search box's clear (×) affordance.</summary>
    public const string SettingsOutputClearSearch = "Settings.OutputClearSearch";

    /// <summary>Frames-per-second setting (Settings → Output).</summary>
    public const string SettingsFps = "Settings.Fps";

    /// <summary>A device row's Configure button.</summary>
    public const string SettingsDeviceConfigure = "Settings.Device.Configure";

    /// <summary>A device row's enable toggle.</summary>
    public const string SettingsDeviceEnabled = "Settings.Device.Enabled";

    /// <summary>A device row's output-debugging toggle.</summary>
    public const string SettingsOutputDebug = "Settings.OutputDebug";

    /// <summary>A device row's debug folder link.</summary>
    public const string SettingsOutputDebugFolder = "Settings.OutputDebug.Folder";

    /// <summary>A device row's debug browse button.</summary>
    public const string SettingsOutputDebugBrowse = "Settings.OutputDebug.Browse";

    /// <summary>The Back control leaving a device's configure page for the Output device list.</summary>
    public const string SettingsDeviceBack = "Settings.Device.Back";

    // Device configure page — tabs.
    public const string DeviceTabs = "Device.Tabs";
    /// <summary>
    /// The device tabs use the "Device." prefix and no "Settings." segment, because they live on a
    /// device's configure page rather than on a settings page.
    /// </summary>
    public const string DeviceConfigTab = "Device.ConfigTab";
    public const string DeviceSettingsTab = "Device.SettingsTab";
    public const string DeviceDevicesTab = "Device.DevicesTab";
    public const string DeviceFirmwareTab = "Device.FirmwareTab";
    public const string DeviceShowTab = "Device.ShowTab";
    public const string DeviceRdmTab = "Device.RdmTab";
    public const string DeviceSendTab = "Device.SendTab";
    public const string DeviceStandaloneTab = "Device.StandaloneTab";

    // Config tab.
    public const string DeviceGetParameters = "Device.GetParameters";
    /// <summary>
    /// Get, Set and Defaults are separate buttons; a test that reads parameters back must use
    /// DeviceGetParameters, not DeviceSetParameters.
    /// </summary>
    public const string DeviceSetParameters = "Device.SetParameters";
    public const string DeviceSetDefaults = "Device.SetDefaults";
    public const string DeviceWebConfiguration = "Device.WebConfiguration";
    public const string DeviceFactoryReset = "Device.FactoryReset";

    // Settings tab.
    public const string DeviceDmxRepeatRate = "Device.DmxRepeatRate";
    /// <summary>
    /// The device Settings-tab ids sit directly under "Device." with no tab segment, so each name
    /// here must stay unique across every device tab.
    /// </summary>
    public const string DeviceTrsMode = "Device.TrsMode";
    public const string DeviceCustomLedColour = "Device.CustomLedColour";
    public const string DeviceLedColour = "Device.LedColour";
    public const string DeviceSubDeviceConfigure = "Device.SubDevice.Configure";
    public const string DevicePackageShow = "Device.PackageShow";
    public const string DeviceSaveBin = "Device.SaveBin";
    public const string DeviceBreakTime = "Device.BreakTime";
    public const string DeviceMarkAfterBreak = "Device.MarkAfterBreak";
    public const string DeviceRefreshRate = "Device.RefreshRate";
    public const string DevicePersonality = "Device.Personality";

    // Pixel device settings.
    public const string DeviceLedPatchSize = "Device.LedPatchSize";
    /// <summary>
    /// The numbered ids (Dmx1Start, PixelCount2, PixelProtocol1 and so on) pair with outputs one
    /// and two; the digit is part of the fixed string, not built from an index.
    /// </summary>
    public const string DeviceDmx1Start = "Device.Dmx1Start";
    public const string DeviceDmx2Start = "Device.Dmx2Start";
    public const string DevicePixelCount1 = "Device.PixelCount1";
    public const string DevicePixelCount2 = "Device.PixelCount2";
    public const string DeviceLedStripType = "Device.LedStripType";
    public const string DeviceCustomProtocol = "Device.CustomProtocol";
    public const string DeviceBit0HighTime = "Device.Bit0HighTime";
    public const string DeviceBit1HighTime = "Device.Bit1HighTime";
    public const string DevicePeriod = "Device.Period";
    public const string DeviceResetTime = "Device.ResetTime";
    public const string DeviceShowOnDmxLoss = "Device.ShowOnDmxLoss";
    public const string DeviceBlackoutOnDmxLoss = "Device.BlackoutOnDmxLoss";
    public const string DevicePixelOrder = "Device.PixelOrder";
    public const string DeviceUniverse1 = "Device.Universe1";
    public const string DevicePixelProtocol1 = "Device.PixelProtocol1";
    /// <summary>
    /// DevicePixelOrder1 and DevicePixelOrder2 sit next to the unnumbered DevicePixelOrder and are
    /// separate ids, so a test must pick the one the device page shows.
    /// </summary>
    public const string DevicePixelOrder1 = "Device.PixelOrder1";
    public const string DevicePixelProtocol2 = "Device.PixelProtocol2";
    public const string DevicePixelOrder2 = "Device.PixelOrder2";

    // Settings → Audio → Input toolbar
    public const string SettingsAudioInput = "Settings.Audio.Input";
    public const string SettingsAudioRefresh = "Settings.Audio.Refresh";
    public const string SettingsAudioClock = "Settings.Audio.Clock";
    public const string SettingsAudioRealign = "Settings.Audio.Realign";
    /// <summary>
    /// The constant name leaves out "Audio", but the value carries "Settings.Audio.", as the other
    /// audio toolbar ids do; tests match on the value.
    /// </summary>
    public const string SettingsSpectrumView = "Settings.Audio.SpectrumView";
    public const string SettingsAutoBeat = "Settings.Audio.AutoBeat";
    public const string SettingsAudioLog = "Settings.Audio.Log";

    // Settings → Audio → Triggers
    public const string SettingsTriggerAdd = "Settings.Trigger.Add";
    /// <summary>
    /// The trigger ids have no index, so when several triggers exist a test has to pick the row
    /// before it finds these controls.
    /// </summary>
    public const string SettingsTriggerName = "Settings.Trigger.Name";
    public const string SettingsTriggerGain = "Settings.Trigger.Gain";
    public const string SettingsTriggerMode = "Settings.Trigger.Mode";
    public const string SettingsTriggerRemove = "Settings.Trigger.Remove";

    // Settings → MIDI page.
    public const string SettingsMidiInput = "Settings.Midi.Input";
    /// <summary>
    /// All MIDI page ids share "Settings.Midi.", which keeps them apart from SettingsMidiTab
    /// ("Settings.MidiTab") and from SettingsMidiProvider on the general page.
    /// </summary>
    public const string SettingsMidiRescan = "Settings.Midi.Rescan";
    public const string SettingsMidiSync = "Settings.Midi.Sync";
    public const string SettingsMidiTapTempoChannel = "Settings.Midi.TapTempoChannel";
    public const string SettingsMidiBankChannel = "Settings.Midi.BankChannel";
    public const string SettingsMidiProgramChannel = "Settings.Midi.ProgramChannel";
    public const string SettingsMidiProgramSelection = "Settings.Midi.ProgramSelection";
    public const string SettingsMidiDoubleClickTime = "Settings.Midi.DoubleClickTime";
    public const string SettingsMidiHoldTime = "Settings.Midi.HoldTime";

    // Settings → Footswitch page (one per footswitch)
    public const string SettingsFootswitchAType = "Settings.Footswitch.A.Type";
    /// <summary>
    /// Footswitch ids put the letter A or B in the value as its own segment, so both footswitches
    /// can be on screen at once without sharing an id.
    /// </summary>
    public const string SettingsFootswitchASingleClick = "Settings.Footswitch.A.SingleClick";
    public const string SettingsFootswitchADoubleClick = "Settings.Footswitch.A.DoubleClick";
    public const string SettingsFootswitchAHold = "Settings.Footswitch.A.Hold";
    public const string SettingsFootswitchBType = "Settings.Footswitch.B.Type";
    public const string SettingsFootswitchBSingleClick = "Settings.Footswitch.B.SingleClick";
    public const string SettingsFootswitchBDoubleClick = "Settings.Footswitch.B.DoubleClick";
    public const string SettingsFootswitchBHold = "Settings.Footswitch.B.Hold";
    /// <summary>
    /// The double-click and hold times have no letter segment, so one setting covers both
    /// footswitches.
    /// </summary>
    public const string SettingsFootswitchDoubleClickTime = "Settings.Footswitch.DoubleClickTime";
    public const string SettingsFootswitchHoldTime = "Settings.Footswitch.HoldTime";
    /// <summary>
    /// The library-version ids sit under the Footswitch heading but carry no "Footswitch" segment
    /// in their values.
    /// </summary>
    public const string SettingsReloadLibraryVersions = "Settings.ReloadLibraryVersions";
    public const string SettingsUseLibraryVersion = "Settings.UseLibraryVersion";

    // Settings — the account card.

    /// <summary>The "Upgrade to Premium" button.</summary>
    public const string AccountUpgrade = "Account.Upgrade";

    /// <summary>The email input.</summary>
    public const string AccountEmail = "Account.Email";

    /// <summary>The voucher input.</summary>
    public const string AccountVoucher = "Account.Voucher";

    /// <summary>The Activate button.</summary>
    public const string AccountActivate = "Account.Activate";

    /// <summary>The "Don't have the voucher?" link.</summary>
    public const string AccountFindCode = "Account.FindCode";

    /// <summary>The banner's dismiss (×) button.</summary>
    public const string AccountDismissBanner = "Account.DismissBanner";

    /// <summary>The copy-voucher button.</summary>
    public const string AccountCopyVoucher = "Account.CopyVoucher";

    /// <summary>The copy-voucher button's "Copied" state.</summary>
    public const string AccountCopyVoucherDone = "Account.CopyVoucher.Done";

    /// <summary>The hardware-ID copy button.</summary>
    public const string AccountCopyHardwareId = "Account.CopyHardwareId";

    /// <summary>The same button's "Copied" state read back.</summary>
    public const string AccountCopyHardwareIdDone = "Account.CopyHardwareId.Done";

    /// <summary>The deactivate button.</summary>
    public const string AccountDeactivate = "Account.Deactivate";

    /// <summary>The "Check license" row.</summary>
    public const string AccountCheckLicense = "Account.CheckLicense";

    /// <summary>The "Manage your account on the website" link.</summary>
    public const string AccountManageOnWebsite = "Account.ManageOnWebsite";

    /// <summary>The account page's back arrow.</summary>
    public const string AccountBack = "Account.Back";

    // Settings tabs.
    /// <summary>The settings window's remote tab.</summary>
    public const string SettingsRemoteTab = "Settings.RemoteTab";

    /// <summary>The settings window's updates tab.</summary>
    public const string SettingsUpdatesTab = "Settings.UpdatesTab";

    /// <summary>The settings window's general tab.</summary>
    public const string SettingsGeneralTab = "Settings.GeneralTab";

    /// <summary>The settings window's About tab.</summary>
    public const string SettingsAboutTab = "Settings.AboutTab";

    // Remote tab.
    /// <summary>The remote tab strip.</summary>
    public const string RemoteTabs = "Remote.Tabs";

    /// <summary>
    /// The DMX tab sits under "Remote."; its fields below add a ".Dmx." segment, so the tab id and
    /// field ids never clash.
    /// </summary>
    public const string RemoteDmxTab = "Remote.DmxTab";

    /// <summary>DMX enable checkbox.</summary>
    public const string RemoteDmxEnabled = "Remote.Dmx.Enabled";

    /// <summary>DMX network field.</summary>
    public const string RemoteDmxNetwork = "Remote.Dmx.Network";

    /// <summary>DMX universe field.</summary>
    public const string RemoteDmxUniverse = "Remote.Dmx.Universe";

    /// <summary>An action row's channel picker.</summary>
    public const string RemoteActionChannel = "Remote.Action.Channel";

    // PixieSend — the DMX send page.
    public const string PixieSendSource = "PixieSend.Source";
    /// <summary>
    /// Output and OutputSection are different controls; the section id covers the surrounding
    /// group, not the picker.
    /// </summary>
    public const string PixieSendOutput = "PixieSend.Output";
    public const string PixieSendOutputSection = "PixieSend.OutputSection";

    /// <summary>The send page's universe picker.</summary>
    public const string PixieSendUniverse = "PixieSend.Universe";

    /// <summary>
    /// The send page's test pattern uses "PixieSend." and stays apart from DinPixieTestPattern on
    /// the DIN Pixie page.
    /// </summary>
    public const string PixieSendTestPattern = "PixieSend.TestPattern";

    // Program panel.
    public const string ProgramsList = "Programs.List";
    /// <summary>
    /// The program panel ids use the plural "Programs."; ProgramFadeIn further down uses the
    /// singular "Program.", so the two prefixes must not be merged.
    /// </summary>
    public const string ProgramsAdd = "Programs.Add";
    public const string ProgramsCopy = "Programs.Copy";
    public const string ProgramsRename = "Programs.Rename";
    public const string ProgramsDelete = "Programs.Delete";
    public const string ProgramsPrevious = "Programs.Previous";
    public const string ProgramsNext = "Programs.Next";
    /// <summary>
    /// The bank previous and next buttons are grouped with the program panel here but take the
    /// "Banks." prefix, as the bank panel does.
    /// </summary>
    public const string BanksPrevious = "Banks.Previous";
    public const string BanksNext = "Banks.Next";

    // Bank panel.
    public const string BanksList = "Banks.List";
    /// <summary>
    /// The bank panel says "New" and "Duplicate" where the program panel says "Add" and "Copy";
    /// tests rely on these exact words.
    /// </summary>
    public const string BanksNew = "Banks.New";
    public const string BanksDuplicate = "Banks.Duplicate";
    public const string BanksRename = "Banks.Rename";
    public const string BanksDelete = "Banks.Delete";
    public const string BanksAutorun = "Banks.Autorun";

    /// <summary>The bank's loop toggle.</summary>
    public const string BanksLoop = "Banks.Loop";

    /// <summary>The Groups tab's add button.</summary>
    public const string GroupsAdd = "Groups.Add";

    /// <summary>The Groups tab's delete button.</summary>
    public const string GroupsDelete = "Groups.Delete";

    /// <summary>The Groups tab's group list.</summary>
    public const string GroupsList = "Groups.List";

    /// <summary>The Groups tab's search box.</summary>
    public const string GroupsSearch = "Groups.Search";

    /// <summary>The Groups tab's search toggle.</summary>
    public const string GroupsSearchOpen = "Groups.SearchOpen";

    /// <summary>The Groups tab's clear-picking button.</summary>
    public const string GroupsPickedClear = "Groups.PickedClear";

    /// <summary>The Groups tab's select-all toggle.</summary>
    public const string GroupsSelectAll = "Groups.SelectAll";

    /// <summary>The Palettes tab's add button.</summary>
    public const string PalettesAdd = "Palettes.Add";

    /// <summary>The Palettes tab's list.</summary>
    public const string PalettesList = "Palettes.List";

    /// <summary>The Palettes tab's search box.</summary>
    public const string PalettesSearch = "Palettes.Search";

    /// <summary>The Palettes tab's select-all toggle.</summary>
    public const string PalettesSelectAll = "Palettes.SelectAll";

    /// <summary>The Palettes tab's delete button.</summary>
    public const string PalettesDelete = "Palettes.Delete";

    /// <summary>The Palettes tab's clear-selection button.</summary>
    public const string PalettesClearSelection = "Palettes.ClearSelection";

    /// <summary>The Palettes tab's clear-search button.</summary>
    public const string PalettesClearSearch = "Palettes.ClearSearch";

    /// <summary>A palette row's context menu — Update.</summary>
    public const string PaletteMenuUpdate = "Palette.Menu.Update";

    /// <summary>A palette row's context menu — Unlink palette.</summary>
    public const string PaletteMenuUnlink = "Palette.Menu.Unlink";

    /// <summary>A palette row's context menu — Rename.</summary>
    public const string PaletteMenuRename = "Palette.Menu.Rename";

    /// <summary>A palette row's context menu — Delete.</summary>
    public const string PaletteMenuDelete = "Palette.Menu.Delete";

    /// <summary>
    /// The palette rename edit box has its own id, separate from the generic ListItemEditBox.
    /// </summary>
    public const string PaletteEditBox = "Palette.EditBox";

    // Palette save dialog.
    public const string PaletteSaveDialog = "PaletteSave.Dialog";
    /// <summary>
    /// The save dialog's controls share the "PaletteSave." prefix, as does PaletteSaveFamily, which
    /// appends ":" and an AttributeCategory name.
    /// </summary>
    public const string PaletteSaveName = "PaletteSave.Name";
    public const string PaletteSaveOk = "PaletteSave.Ok";
    public const string PaletteSaveCancel = "PaletteSave.Cancel";
    public const string PaletteSaveClose = "PaletteSave.Close";
    /// <summary>
    /// Spot and EachFixture are the two position-save choices; each has its own id so a test can
    /// pick one.
    /// </summary>
    public const string PaletteSavePositionSpot = "PaletteSave.Position.Spot";
    public const string PaletteSavePositionEachFixture = "PaletteSave.Position.EachFixture";

    // List items.
    public const string ListItemRename = "ListItem.Rename";
    /// <summary>
    /// These list-item ids hold no row index, so a test scopes them to the row it wants first.
    /// </summary>
    public const string ListItemDelete = "ListItem.Delete";
    public const string ListItemEditBox = "ListItem.EditBox";

    // Faders toolbar.
    public const string FadersClear = "Faders.Clear";
    /// <summary>
    /// The fader toolbar ids share "Faders."; the single-fader helper uses "Fader:" with a colon,
    /// so the two never overlap.
    /// </summary>
    public const string FadersZoom = "Faders.Zoom";
    public const string FadersScale = "Faders.Scale";
    public const string FadersFullscreen = "Faders.Fullscreen";
    public const string FadersShowPercent = "Faders.ShowPercent";
    public const string FadersHideLedMapped = "Faders.HideLedMapped";
    public const string FadersLock = "Faders.Lock";
    public const string FadersInvert = "Faders.Invert";
    /// <summary>
    /// The constant is named FixtureRows but its value is "Fixtures.Rows" (plural); tests look for
    /// the value.
    /// </summary>
    public const string FixtureRows = "Fixtures.Rows";

    /// <summary>The "Value" context-menu item.</summary>
    public const string FaderMenuSetValue = "Fader.Menu.SetValue";

    /// <summary>The "Select the same" context-menu item.</summary>
    public const string FaderMenuSelectTheSame = "Fader.Menu.SelectTheSame";

    /// <summary>The context-menu item binding this fader to VST.</summary>
    public const string FaderMenuBindToVst = "Fader.Menu.BindToVst";

    /// <summary>The context-menu item adding this fader to an oscillator.</summary>
    public const string FaderMenuAddToOscillator = "Fader.Menu.AddToOscillator";

    /// <summary>The context-menu item removing this fader from an oscillator.</summary>
    public const string FaderMenuRemoveFromOscillator = "Fader.Menu.RemoveFromOscillator";

    /// <summary>The properties panel's tab strip.</summary>
    public const string AttributesTabs = "Attributes.Tabs";

    /// <summary>The Attributes panel's Intensity tab.</summary>
    public const string AttributesIntensityTab = "Attributes.IntensityTab";

    /// <summary>The Attributes panel's Position tab.</summary>
    public const string AttributesPositionTab = "Attributes.PositionTab";

    /// <summary>The Attributes panel's Colour tab.</summary>
    public const string AttributesColourTab = "Attributes.ColourTab";

    /// <summary>The Attributes panel's Gobo tab.</summary>
    public const string AttributesGoboTab = "Attributes.GoboTab";

    /// <summary>The Attributes panel's Beam tab.</summary>
    public const string AttributesBeamTab = "Attributes.BeamTab";

    /// <summary>The Attributes panel's Misc tab.</summary>
    public const string AttributesMiscTab = "Attributes.MiscTab";

    /// <summary>The fixture faders' mode dropdown.</summary>
    public const string AttributesMode = "Attributes.Mode";

    /// <summary>The attributes chip.</summary>
    public const string AttributesChip = "Attributes.Chip";

    /// <summary>A row's Low / Range / High controls.</summary>
    public const string AttributesRowLow = "Attributes.Row.Low";

    /// <summary>
    /// Range and High go with AttributesRowLow and carry no row index, so a test scopes them to a
    /// row first.
    /// </summary>
    public const string AttributesRowRange = "Attributes.Row.Range";
    public const string AttributesRowHigh = "Attributes.Row.High";

    /// <summary>The 0/25/50/75/100% dimmer shortcuts.</summary>
    public const string AttributesDimmer0 = "Attributes.Dimmer.0";

    /// <summary>
    /// The last segment of each dimmer value is the percentage the button sets: 25, 50, 75 or 100.
    /// </summary>
    public const string AttributesDimmer25 = "Attributes.Dimmer.25";
    public const string AttributesDimmer50 = "Attributes.Dimmer.50";
    public const string AttributesDimmer75 = "Attributes.Dimmer.75";
    public const string AttributesDimmer100 = "Attributes.Dimmer.100";

    /// <summary>A shutter row.</summary>
    public const string AttributesShutter = "Attributes.Shutter";

    /// <summary>A strobe row's mode buttons and speed slider.</summary>
    public const string AttributesStrobeMode = "Attributes.StrobeMode";

    /// <summary>
    /// The speed slider pairs with AttributesStrobeMode but takes a separate id so a test can drive
    /// it alone.
    /// </summary>
    public const string AttributesStrobeSpeed = "Attributes.StrobeSpeed";

    /// <summary>A fine-movement row.</summary>
    public const string AttributesFineMovement = "Attributes.FineMovement";

    /// <summary>An "Aim at point" button.</summary>
    public const string AttributesAimAtPoint = "Attributes.AimAtPoint";

    /// <summary>A pan/tilt speed band's Low/High shortcuts and fader.</summary>
    public const string AttributesPanTiltSpeedLow = "Attributes.PanTiltSpeed.Low";

    /// <summary>
    /// The middle fader is the bare "Attributes.PanTiltSpeed"; the Low and High shortcuts extend it
    /// with ".Low" and ".High", so a prefix search on the fader id also finds them.
    /// </summary>
    public const string AttributesPanTiltSpeed = "Attributes.PanTiltSpeed";
    public const string AttributesPanTiltSpeedHigh = "Attributes.PanTiltSpeed.High";

    /// <summary>A mix band's Max CRI / Pure row.</summary>
    public const string AttributesMixMaxCri = "Attributes.Mix.MaxCri";

    /// <summary>
    /// Pure pairs with MaxCri under "Attributes.Mix." as the other half of that row.
    /// </summary>
    public const string AttributesMixPure = "Attributes.Mix.Pure";

    /// <summary>A colour-wheel band.</summary>
    public const string AttributesColourWheel = "Attributes.ColourWheel";

    /// <summary>Per-colour channel controls.</summary>
    public const string AttributesRed = "Attributes.Red";

    /// <summary>
    /// Each colour channel takes its own "Attributes." id named for the colour, so a fixture that
    /// shows several channels exposes several ids at once.
    /// </summary>
    public const string AttributesGreen = "Attributes.Green";
    public const string AttributesBlue = "Attributes.Blue";
    public const string AttributesWhite = "Attributes.White";

    /// <summary>
    /// Amber, UV and Lime follow the same one-id-per-colour rule as red, green, blue and white.
    /// </summary>
    public const string AttributesAmber = "Attributes.Amber";

    public const string AttributesUv = "Attributes.Uv";
    public const string AttributesLime = "Attributes.Lime";

    /// <summary>
    /// Cyan, magenta and yellow get their own ids, separate from the RGB ones, so a fixture that
    /// shows both kinds has no clash.
    /// </summary>
    public const string AttributesCyan = "Attributes.Cyan";

    public const string AttributesMagenta = "Attributes.Magenta";

    public const string AttributesYellow = "Attributes.Yellow";

    /// <summary>Colour-correction and tint faders.</summary>
    public const string AttributesCto = "Attributes.Cto";

    /// <summary>
    /// The correction faders use short codes in their values (Ctb, Ctc, Ctp) that match the
    /// constant names; Tint sits with them.
    /// </summary>
    public const string AttributesCtb = "Attributes.Ctb";
    public const string AttributesCtc = "Attributes.Ctc";
    public const string AttributesCtp = "Attributes.Ctp";
    public const string AttributesTint = "Attributes.Tint";

    /// <summary>A gel swatch.</summary>
    public const string AttributesGelSwatch = "Attributes.GelSwatch";

    /// <summary>A multicolour chip's swatch.</summary>
    public const string AttributesMulticolour = "Attributes.Multicolour";

    /// <summary>A free-colour value band.</summary>
    public const string AttributesUserColour = "Attributes.UserColour";

    /// <summary>The colour wheel's tile cluster.</summary>
    public const string AttributesWheelTiles = "Attributes.Wheel.Tiles";

    /// <summary>The wheel's mode column.</summary>
    public const string AttributesWheelMode = "Attributes.Wheel.Mode";

    /// <summary>The wheel's speed slider.</summary>
    public const string AttributesWheelSpeed = "Attributes.Wheel.Speed";

    /// <summary>The wheel's clockwise button.</summary>
    public const string AttributesWheelCw = "Attributes.Wheel.Cw";

    /// <summary>The wheel's counterclockwise button.</summary>
    public const string AttributesWheelCcw = "Attributes.Wheel.Ccw";

    /// <summary>An iris band's mode and level controls.</summary>
    public const string AttributesIrisMode = "Attributes.IrisMode";

    /// <summary>
    /// The iris level fader is "Attributes.Iris", separate from the mode id above.
    /// </summary>
    public const string AttributesIris = "Attributes.Iris";

    /// <summary>A preset shortcut button.</summary>
    public const string AttributesPreset = "Attributes.Preset";

    /// <summary>The Automation page's tab strip.</summary>
    public const string AutomationTabs = "Automation.Tabs";

    /// <summary>The property panel's side-tab switch.</summary>
    public const string TabsSwitch = "Tabs.Switch";

    /// <summary>The Automation page's Oscillators tab.</summary>
    public const string AutomationOscillatorsTab = "Automation.OscillatorsTab";

    /// <summary>The Automation page's Audio tab.</summary>
    public const string AutomationAudioTab = "Automation.AudioTab";

    /// <summary>The Automation page's MIDI tab.</summary>
    public const string AutomationMidiTab = "Automation.MidiTab";

    /// <summary>The Automation page's VST tab.</summary>
    public const string AutomationVstTab = "Automation.VstTab";

    /// <summary>The oscillator waveform button.</summary>
    public const string OscillatorWaveform = "Oscillators.Waveform";

    /// <summary>The oscillator list.</summary>
    public const string OscillatorList = "Oscillators.List";

    /// <summary>The oscillator remove (×) button.</summary>
    public const string OscillatorRemove = "Oscillators.Remove";

    /// <summary>The oscillator Speed row.</summary>
    public const string OscillatorSpeed = "Oscillators.Speed";

    /// <summary>The oscillator tab strip.</summary>
    public const string OscillatorTabs = "Oscillators.Tabs";

    /// <summary>The Program tab.</summary>
    public const string OscillatorProgramTab = "Oscillators.ProgramTab";

    /// <summary>The Library tab.</summary>
    public const string OscillatorLibraryTab = "Oscillators.LibraryTab";

    /// <summary>The Play shortcut.</summary>
    public const string OscillatorPlay = "Oscillators.Play";

    /// <summary>The Stop shortcut — the inverse of <see cref="OscillatorPlay"/>.</summary>
    public const string OscillatorStop = "Oscillators.Stop";

    /// <summary>The Stop-all shortcut.</summary>
    public const string OscillatorStopAll = "Oscillators.StopAll";

    /// <summary>The add-to-library shortcut.</summary>
    public const string OscillatorAddToLibrary = "Oscillators.AddToLibrary";

    /// <summary>The "Slower" row.</summary>
    public const string OscillatorSlower = "Oscillators.Slower";

    /// <summary>The "Faster" row.</summary>
    public const string OscillatorFaster = "Oscillators.Faster";

    /// <summary>The Chase row.</summary>
    public const string OscillatorChase = "Oscillators.Chase";

    /// <summary>The Shape row.</summary>
    public const string OscillatorShape = "Oscillators.Shape";

    /// <summary>The Phase row.</summary>
    public const string OscillatorPhase = "Oscillators.Phase";

    /// <summary>The Amount row.</summary>
    public const string OscillatorAmount = "Oscillators.Amount";

    /// <summary>The Library tab's own list and its apply button.</summary>
    public const string OscillatorLibraryList = "Oscillators.Library.List";

    /// <summary>
    /// Apply belongs to the Library tab list and sits under "Oscillators.Library.", separate from
    /// the Program tab rows.
    /// </summary>
    public const string OscillatorLibraryApply = "Oscillators.Library.Apply";

    /// <summary>The Library tab's rows.</summary>
    public const string OscillatorLibraryWaveform = "Oscillators.Library.Waveform";

    /// <summary>
    /// The Library rows repeat the Program tab row names under "Oscillators.Library."; that segment
    /// keeps the two tabs' rows apart.
    /// </summary>
    public const string OscillatorLibrarySlower = "Oscillators.Library.Slower";
    public const string OscillatorLibraryFaster = "Oscillators.Library.Faster";
    public const string OscillatorLibraryChase = "Oscillators.Library.Chase";

    /// <summary>The Library tab's Shape row.</summary>
    public const string OscillatorLibraryShape = "Oscillators.Library.Shape";

    /// <summary>
    /// Phase has no doc comment of its own and follows the same Library-row rule as its neighbours.
    /// </summary>
    public const string OscillatorLibraryPhase = "Oscillators.Library.Phase";

    /// <summary>The Library tab's Amount row.</summary>
    public const string OscillatorLibraryAmount = "Oscillators.Library.Amount";

    /// <summary>The Audio tab's Level row.</summary>
    public const string AudioLevel = "Audio.Level";

    /// <summary>The Audio tab's Attack row.</summary>
    public const string AudioAttack = "Audio.Attack";

    /// <summary>The Audio tab's Release row.</summary>
    public const string AudioRelease = "Audio.Release";

    /// <summary>The Audio tab's band rows.</summary>
    public const string AudioBand = "Audio.Band";

    // ConfirmDialog — the yes/no prompt. `Confirm` is the overlay root; `ConfirmOk` takes the
    // destructive Yes, `ConfirmCancel` the Cancel.

    /// <summary>The confirm prompt's overlay root.</summary>
    public const string ConfirmDialog = "Confirm";

    /// <summary>The confirm prompt's Yes button.</summary>
    public const string ConfirmOk = "Confirm.Ok";

    /// <summary>The confirm prompt's Cancel button.</summary>
    public const string ConfirmCancel = "Confirm.Cancel";

    /// <summary>The confirm prompt's No button.</summary>
    public const string ConfirmNo = "Confirm.No";

    /// <summary>The confirm prompt's close button.</summary>
    public const string ConfirmClose = "Confirm.Close";

    /// <summary>The text input prompt.</summary>
    public const string InputDialog = "Input";

    /// <summary>The input prompt's text box.</summary>
    public const string InputDialogText = "Input.Text";

    /// <summary>The input prompt's OK (confirm).</summary>
    public const string InputDialogOk = "Input.Ok";

    /// <summary>The input prompt's Cancel.</summary>
    public const string InputDialogCancel = "Input.Cancel";

    /// <summary>The input prompt's close button.</summary>
    public const string InputDialogClose = "Input.Close";

    // Notification dialog.
    public const string NotificationOk = "Notification.Ok";
    /// <summary>
    /// The notification ids share "Notification."; the action, dismiss and open-device ids near the
    /// end extend the same prefix.
    /// </summary>
    public const string NotificationMoreInfo = "Notification.MoreInfo";
    public const string NotificationClose = "Notification.Close";

    // Fader value dialog.
    public const string FaderValueClose = "FaderValue.Close";
    /// <summary>
    /// Slider and Number edit the same fader value through two controls; Save commits it.
    /// </summary>
    public const string FaderValueSlider = "FaderValue.Slider";
    public const string FaderValueNumber = "FaderValue.Number";
    public const string FaderValueSave = "FaderValue.Save";

    // Map parameters dialog.
    public const string MapParamsClose = "MapParams.Close";
    /// <summary>
    /// The map-parameters dialog has both Map and Unmap, so a test picks the button by its last
    /// segment.
    /// </summary>
    public const string MapParamsIndex = "MapParams.Index";
    public const string MapParamsAsRange = "MapParams.AsRange";
    public const string MapParamsUnmap = "MapParams.Unmap";
    public const string MapParamsMap = "MapParams.Map";

    // Add strip dialog.
    public const string AddStripClose = "AddStrip.Close";
    /// <summary>
    /// The add-strip fields share "AddStrip."; LedAddStrip on the mapping page is the button that
    /// opens this dialog.
    /// </summary>
    public const string AddStripUniverse = "AddStrip.Universe";
    public const string AddStripAddress = "AddStrip.Address";
    public const string AddStripPixelOrder = "AddStrip.PixelOrder";
    public const string AddStripFaderSize = "AddStrip.FaderSize";
    public const string AddStripCount = "AddStrip.Count";
    public const string AddStripGroups = "AddStrip.Groups";
    public const string AddStripName = "AddStrip.Name";
    public const string AddStripGroupName = "AddStrip.GroupName";
    public const string AddStripAdd = "AddStrip.Add";

    // Custom fixture editor.
    public const string CustomFixtureClose = "CustomFixture.Close";
    /// <summary>
    /// The custom fixture editor uses the singular "CustomFixture."; the list page below uses
    /// "CustomFixtures.", so the two prefixes must stay distinct.
    /// </summary>
    public const string CustomFixtureName = "CustomFixture.Name";
    public const string CustomFixtureOpenExisting = "CustomFixture.OpenExisting";
    public const string CustomFixtureAddMode = "CustomFixture.AddMode";
    public const string CustomFixtureMode = "CustomFixture.Mode";
    public const string CustomFixtureRemoveMode = "CustomFixture.RemoveMode";
    public const string CustomFixtureAddChannel = "CustomFixture.AddChannel";
    public const string CustomFixtureChannels = "CustomFixture.Channels";
    public const string CustomFixtureDeleteChannel = "CustomFixture.DeleteChannel";
    /// <summary>
    /// Channel fields add a ".Channel." segment and value fields a ".Value." segment, so "Name" can
    /// appear in both without clashing.
    /// </summary>
    public const string CustomFixtureChannelName = "CustomFixture.Channel.Name";
    public const string CustomFixtureChannelType = "CustomFixture.Channel.Type";
    public const string CustomFixtureChannelDefault = "CustomFixture.Channel.Default";
    public const string CustomFixtureValueName = "CustomFixture.Value.Name";
    public const string CustomFixtureValueMin = "CustomFixture.Value.Min";
    public const string CustomFixtureValueMax = "CustomFixture.Value.Max";
    public const string CustomFixtureAddValue = "CustomFixture.AddValue";
    public const string CustomFixtureValues = "CustomFixture.Values";
    public const string CustomFixtureRemoveValue = "CustomFixture.RemoveValue";
    public const string CustomFixtureExport = "CustomFixture.Export";
    public const string CustomFixtureSave = "CustomFixture.Save";

    // Feedback dialog.
    public const string FeedbackClose = "Feedback.Close";
    /// <summary>
    /// The feedback type choices (General, Bug, FeatureRequest) are separate ids, so a test selects
    /// one by id rather than by label.
    /// </summary>
    public const string FeedbackDescription = "Feedback.Description";
    public const string FeedbackGeneral = "Feedback.General";
    public const string FeedbackBug = "Feedback.Bug";
    public const string FeedbackFeatureRequest = "Feedback.FeatureRequest";
    public const string FeedbackContactConsent = "Feedback.ContactConsent";
    public const string FeedbackEmail = "Feedback.Email";
    public const string FeedbackShareShow = "Feedback.ShareShow";
    public const string FeedbackSubmit = "Feedback.Submit";

    // EULA, migration and what's-new dialogs.
    public const string EulaDecline = "Eula.Decline";
    /// <summary>
    /// The EULA, migration and what's-new dialogs each keep their own prefix, so their Close and
    /// Accept buttons never share an id.
    /// </summary>
    public const string EulaAccept = "Eula.Accept";
    public const string LegacyMigrationClose = "LegacyMigration.Close";
    public const string LegacyMigrationRemindLater = "LegacyMigration.RemindLater";
    public const string LegacyMigrationRemove = "LegacyMigration.Remove";
    public const string MigrationBackupClose = "MigrationBackup.Close";
    public const string MigrationBackupAccept = "MigrationBackup.Accept";
    public const string WhatsNewClose = "WhatsNew.Close";
    public const string WhatsNewGotIt = "WhatsNew.GotIt";
    /// <summary>
    /// The page intro has its root and "GotIt" ids, separate from WhatsNewGotIt.
    /// </summary>
    public const string PageIntro = "PageIntro";
    public const string PageIntroGotIt = "PageIntro.GotIt";

    // Shows.
    public const string ShowsList = "Shows.List";
    /// <summary>
    /// The show list ids use "Shows."; the preview ids below use the singular "ShowPreview.".
    /// </summary>
    public const string ShowsNew = "Shows.New";
    public const string ShowsDuplicate = "Shows.Duplicate";
    public const string ShowsDelete = "Shows.Delete";
    public const string ShowsExport = "Shows.Export";
    public const string ShowsImport = "Shows.Import";
    public const string ShowsLoad = "Shows.Load";
    public const string ShowsPrevious = "Shows.Previous";
    public const string ShowsNext = "Shows.Next";
    public const string ShowsRename = "Shows.Rename";
    public const string ShowsStartup = "Shows.Startup";
    public const string ShowPreviewBanks = "ShowPreview.Banks";
    public const string ShowPreviewPrograms = "ShowPreview.Programs";

    // Fixture menu.
    public const string FixtureMenu = "Fixture.Menu";
    /// <summary>
    /// The fixture menu uses "Fixture.Menu."; the Fixture helper builds "Fixture:" plus a name,
    /// with a colon, so a fixture called "Menu" still gives "Fixture:Menu" and cannot clash with
    /// these.
    /// </summary>
    public const string FixtureMenuDelete = "Fixture.Menu.Delete";
    public const string FixtureMenuRename = "Fixture.Menu.Rename";
    public const string FixtureMenuMapToVst = "Fixture.Menu.MapToVst";

    // Program and master controls.
    public const string ProgramFadeIn = "Program.FadeIn";
    /// <summary>
    /// The master speed and level ids use "Master." and stand apart from the per-program fade-in.
    /// </summary>
    public const string MasterSpeed = "Master.Speed";
    public const string MasterLevel = "Master.Level";

    // LED mapping page.
    public const string LedFixturesTab = "Led.FixturesTab";
    /// <summary>
    /// The LED mapping page ids all start "Led."; nested segments such as ".Menu." or ".CanvasTab."
    /// show which control group holds them.
    /// </summary>
    public const string LedSelectAllFixtures = "Led.SelectAllFixtures";
    public const string LedScenesDefaultTab = "Led.Scenes.DefaultTab";
    public const string LedScenesMineTab = "Led.Scenes.MineTab";
    public const string LedFixture = "Led.Fixture";
    public const string LedFixtureVisible = "Led.Fixture.Visible";
    public const string LedGroup = "Led.Group";
    public const string LedGroupVisible = "Led.Group.Visible";
    public const string LedCanvas = "Led.Canvas";
    public const string LedSharedPositions = "Led.SharedPositions";
    public const string LedLeftTabs = "Led.LeftTabs";
    public const string LedGroupsTab = "Led.GroupsTab";
    public const string LedAddStrip = "Led.AddStrip";
    public const string LedGroupMenuRename = "Led.Group.Menu.Rename";
    public const string LedGroupMenuUngroup = "Led.Group.Menu.Ungroup";
    public const string LedGroupMenuDelete = "Led.Group.Menu.Delete";
    public const string LedFixtureMenuDelete = "Led.Fixture.Menu.Delete";
    public const string LedFullscreen = "Led.Fullscreen";
    public const string LedUndo = "Led.Undo";
    public const string LedRedo = "Led.Redo";
    public const string LedLock = "Led.Lock";
    public const string LedMapUnmap = "Led.MapUnmap";
    public const string LedSnap = "Led.Snap";
    public const string LedHighlight = "Led.Highlight";
    public const string LedDataDirection = "Led.DataDirection";
    public const string LedCanvasMenuGroup = "Led.Canvas.Menu.Group";
    public const string LedCanvasMenuUngroup = "Led.Canvas.Menu.Ungroup";
    public const string LedPixelInfoSelected = "Led.PixelInfo.Selected";
    public const string LedPixelInfoAddress = "Led.PixelInfo.Address";
    public const string LedPixelInfoPosition = "Led.PixelInfo.Position";
    public const string LedCanvasTabOpen = "Led.CanvasTab.Open";
    public const string LedCanvasTabAdd = "Led.CanvasTab.Add";
    public const string LedCanvasTabMenuRename = "Led.CanvasTab.Menu.Rename";
    public const string LedCanvasTabMenuDelete = "Led.CanvasTab.Menu.Delete";
    public const string LedCanvasTabEditBox = "Led.CanvasTab.EditBox";
    public const string LedCanvasTabDelete = "Led.CanvasTab.Delete";
    public const string LedManagementTabs = "Led.ManagementTabs";
    /// <summary>
    /// "Led.CanvasTab" is a prefix of the CanvasTab menu and edit-box ids above, so a prefix search
    /// on it matches those too.
    /// </summary>
    public const string LedCanvasTab = "Led.CanvasTab";
    public const string LedPixelsTab = "Led.PixelsTab";
    public const string LedScenePlayPause = "Led.ScenePlayPause";
    public const string LedPreviewResolution = "Led.PreviewResolution";
    public const string LedPreviewOpacity = "Led.PreviewOpacity";
    public const string LedMergeCanvases = "Led.MergeCanvases";
    public const string LedShowGrid = "Led.ShowGrid";
    public const string LedSnapToGrid = "Led.SnapToGrid";
    public const string LedGridRows = "Led.GridRows";
    public const string LedGridColumns = "Led.GridColumns";
    public const string LedDisplayResolution = "Led.Display.Resolution";
    public const string LedDisplayMergeCanvases = "Led.Display.MergeCanvases";
    public const string LedScenesTabs = "Led.Scenes.Tabs";
    public const string LedScenesVideosTab = "Led.Scenes.VideosTab";
    public const string LedAddVideo = "Led.AddVideo";
    public const string LedSceneMenuCaptureThumbnail = "Led.Scene.Menu.CaptureThumbnail";
    public const string LedSceneMenuDefaultThumbnail = "Led.Scene.Menu.DefaultThumbnail";
    public const string LedSceneMenuSaveAsMine = "Led.Scene.Menu.SaveAsMine";
    public const string LedSceneMenuRename = "Led.Scene.Menu.Rename";
    public const string LedSceneMenuDelete = "Led.Scene.Menu.Delete";
    public const string LedSceneMenuLocateVideo = "Led.Scene.Menu.LocateVideo";
    public const string LedSceneEditBox = "Led.Scene.EditBox";
    public const string LedSceneTile = "Led.Scene.Tile";
    public const string LedSceneParameters = "Led.SceneParameters";
    /// <summary>
    /// The parameter ids have no parameter index, so a test scopes them to a scene parameter first.
    /// </summary>
    public const string LedParameterValue = "Led.Parameter.Value";
    public const string LedParameterReset = "Led.Parameter.Reset";
    public const string LedParameterSlider = "Led.Parameter.Slider";
    public const string LedParameterOscillator = "Led.Parameter.Oscillator";
    public const string LedParameterAudio = "Led.Parameter.Audio";
    /// <summary>
    /// The LED oscillator and audio controls use "Led." with their own segment, separate from the
    /// Automation page's "Oscillators." and "Audio." ids.
    /// </summary>
    public const string LedOscillatorOn = "Led.Oscillator.On";
    public const string LedOscillatorWaveform = "Led.Oscillator.Waveform";
    public const string LedOscillatorSlower = "Led.Oscillator.Slower";
    public const string LedOscillatorFaster = "Led.Oscillator.Faster";
    public const string LedOscillatorAmount = "Led.Oscillator.Amount";
    public const string LedOscillatorPhase = "Led.Oscillator.Phase";
    public const string LedOscillatorShape = "Led.Oscillator.Shape";
    public const string LedAudioOn = "Led.Audio.On";
    public const string LedAudioBand = "Led.Audio.Band";
    public const string LedAudioLevel = "Led.Audio.Level";
    public const string LedAudioAttack = "Led.Audio.Attack";
    public const string LedAudioRelease = "Led.Audio.Release";
    public const string LedArrangeManual = "Led.Arrange.Manual";
    public const string LedArrangeLine = "Led.Arrange.Line";
    public const string LedArrangeCircle = "Led.Arrange.Circle";
    public const string LedArrangeGrid = "Led.Arrange.Grid";
    /// <summary>
    /// The four move buttons share "Led.Move."; the last segment is the direction.
    /// </summary>
    public const string LedMoveUp = "Led.Move.Up";
    public const string LedMoveLeft = "Led.Move.Left";
    public const string LedMoveRight = "Led.Move.Right";
    public const string LedMoveDown = "Led.Move.Down";
    public const string LedFlipX = "Led.FlipX";
    public const string LedFlipY = "Led.FlipY";
    public const string LedBorderColourGlobal = "Led.BorderColour.Global";
    public const string LedBorderColourGroup = "Led.BorderColour.Group";
    public const string LedPixelSize = "Led.PixelSize";
    public const string LedPathRotation = "Led.Path.Rotation";
    public const string LedPathLineSpacing = "Led.Path.LineSpacing";
    public const string LedPathRadius = "Led.Path.Radius";
    public const string LedPathColumns = "Led.Path.Columns";
    public const string LedPathRows = "Led.Path.Rows";
    public const string LedPathColumnSpacing = "Led.Path.ColumnSpacing";
    public const string LedPathRowSpacing = "Led.Path.RowSpacing";
    public const string LedPathWiring = "Led.Path.Wiring";

    // Settings — general.
    public const string SettingsLanguage = "Settings.Language";
    /// <summary>
    /// The general settings ids sit directly under "Settings.", so each name must be unique among
    /// every other "Settings." value in this class.
    /// </summary>
    public const string SettingsProgrammerMode = "Settings.ProgrammerMode";
    public const string SettingsMidiProvider = "Settings.MidiProvider";
    public const string SettingsDefaultArtNetPort = "Settings.DefaultArtNetPort";
    public const string SettingsBroadcastEspReset = "Settings.BroadcastEspReset";
    public const string SettingsReinstallVst = "Settings.ReinstallVst";
    public const string SettingsOpenLogs = "Settings.OpenLogs";

    // Settings — updates.
    public const string UpdatesCheck = "Updates.Check";
    /// <summary>
    /// Available, Download and Restart are separate ids, so a test can follow an update through
    /// each step.
    /// </summary>
    public const string UpdatesAvailable = "Updates.Available";
    public const string UpdatesDownload = "Updates.Download";
    public const string UpdatesRestart = "Updates.Restart";
    public const string UpdatesChannel = "Updates.Channel";
    public const string UpdatesAutoDownload = "Updates.AutoDownload";
    public const string UpdatesVersionExpand = "Updates.Version.Expand";

    // Settings — about.
    public const string AboutWebsite = "About.Website";
    /// <summary>
    /// The About links take one id per destination.
    /// </summary>
    public const string AboutInstagram = "About.Instagram";
    public const string AboutFacebook = "About.Facebook";

    // Device firmware, IP entry and RDM.
    public const string FirmwareVersion = "Firmware.Version";
    public const string FirmwareChooseFile = "Firmware.ChooseFile";
    public const string FirmwareUpdate = "Firmware.Update";
    /// <summary>
    /// The segment digit is the byte's position in the address, 0 to 3, left to right.
    /// </summary>
    public const string Ipv4Byte0 = "Ipv4.Byte0";
    public const string Ipv4Byte1 = "Ipv4.Byte1";
    public const string Ipv4Byte2 = "Ipv4.Byte2";
    public const string Ipv4Byte3 = "Ipv4.Byte3";
    public const string RdmDiscover = "Rdm.Discover";
    public const string RdmDeviceSelect = "Rdm.Device.Select";

    // Device standalone page.
    public const string StandaloneDevicePlayOnPowerup = "Standalone.Device.PlayOnPowerup";
    /// <summary>
    /// The standalone ids share "Standalone."; the two PlayOnPowerup ids add ".Device." and
    /// ".File." so both can exist at once.
    /// </summary>
    public const string StandalonePlay = "Standalone.Play";
    public const string StandaloneStop = "Standalone.Stop";
    public const string StandaloneSaveToFile = "Standalone.SaveToFile";
    public const string StandaloneReplace = "Standalone.Replace";
    public const string StandaloneTabs = "Standalone.Tabs";
    public const string StandaloneFromFileTab = "Standalone.FromFileTab";
    public const string StandaloneChooseFile = "Standalone.ChooseFile";
    public const string StandaloneFilePlayOnPowerup = "Standalone.File.PlayOnPowerup";
    public const string StandaloneImportToDevice = "Standalone.ImportToDevice";
    public const string StandaloneRecordTab = "Standalone.RecordTab";
    public const string StandaloneRecordType = "Standalone.RecordType";
    public const string StandaloneUniverse = "Standalone.Universe";
    public const string StandaloneTrigger = "Standalone.Trigger";
    public const string StandaloneTriggerChannel = "Standalone.TriggerChannel";
    public const string StandaloneTriggerValue = "Standalone.TriggerValue";
    public const string StandaloneRecord = "Standalone.Record";
    public const string StandaloneStopRecording = "Standalone.StopRecording";
    public const string StandaloneDiscardRecording = "Standalone.DiscardRecording";
    public const string StandaloneUploadToDevice = "Standalone.UploadToDevice";
    public const string StandaloneStopOperation = "Standalone.StopOperation";

    // Eshow page.
    public const string EshowName = "Eshow.Name";
    /// <summary>
    /// The Eshow fields share "Eshow." and do not reuse the DIN Pixie show ids.
    /// </summary>
    public const string EshowPlayCount = "Eshow.PlayCount";
    public const string EshowLoopDelay = "Eshow.LoopDelay";
    public const string EshowChannels = "Eshow.Channels";
    public const string EshowPlayOnPowerup = "Eshow.PlayOnPowerup";
    public const string EshowOutputPort = "Eshow.OutputPort";

    // DIN Pixie device page.
    public const string DinPixieTabs = "DinPixie.Tabs";
    /// <summary>
    /// The DIN Pixie page has its own tab set under "DinPixie.", separate from the generic
    /// "Device." tabs.
    /// </summary>
    public const string DinPixieSettingsTab = "DinPixie.SettingsTab";
    public const string DinPixieFirmwareTab = "DinPixie.FirmwareTab";
    public const string DinPixieShowTab = "DinPixie.ShowTab";
    public const string DinPixieBackupsTab = "DinPixie.BackupsTab";
    public const string DinPixiePorts = "DinPixie.Ports";
    public const string DinPixieSettingChoice = "DinPixie.Setting.Choice";
    public const string DinPixieSettingNumber = "DinPixie.Setting.Number";
    public const string DinPixieSettingToggle = "DinPixie.Setting.Toggle";
    public const string DinPixieCardToggle = "DinPixie.CardToggle";
    public const string DinPixieUniverseCardToggle = "DinPixie.UniverseCard.Toggle";
    public const string DinPixieUniverseRun = "DinPixie.UniverseRun";
    public const string DinPixieSaveResultReload = "DinPixie.SaveResult.Reload";
    public const string DinPixieDiscard = "DinPixie.Discard";
    public const string DinPixieSave = "DinPixie.Save";
    public const string DinPixieTestOpen = "DinPixie.Test.Open";
    public const string DinPixieTestSave = "DinPixie.Test.Save";
    public const string DinPixieTestClose = "DinPixie.Test.Close";
    public const string DinPixieResultDismiss = "DinPixie.Result.Dismiss";
    public const string DinPixieSaveResultDismiss = "DinPixie.SaveResult.Dismiss";
    public const string DinPixieBackupOutcomeDismiss = "DinPixie.Backup.OutcomeDismiss";
    public const string DinPixieTestSource = "DinPixie.Test.Source";
    public const string DinPixieTestPlayback = "DinPixie.Test.Playback";
    public const string DinPixieTestPlay = "DinPixie.Test.Play";
    public const string DinPixieTestStop = "DinPixie.Test.Stop";
    public const string DinPixieTestBlackout = "DinPixie.Test.Blackout";
    public const string DinPixieTestPattern = "DinPixie.Test.Pattern";
    public const string DinPixieTestNetwork = "DinPixie.Test.Network";
    public const string DinPixieTestStartUniverse = "DinPixie.Test.StartUniverse";
    /// <summary>
    /// The firmware recovery choices each have an id so a test can pick a path after a failed
    /// update.
    /// </summary>
    public const string DinPixieFirmwareRetryWithPadding = "DinPixie.Firmware.RetryWithPadding";
    public const string DinPixieFirmwareRetryAfterPowerCycle = "DinPixie.Firmware.RetryAfterPowerCycle";
    public const string DinPixieFirmwareUpdateWithoutBackup = "DinPixie.Firmware.UpdateWithoutBackup";
    public const string DinPixieFirmwareRestoreSettings = "DinPixie.Firmware.RestoreSettings";
    public const string DinPixieFirmwareRestoreShow = "DinPixie.Firmware.RestoreShow";
    public const string DinPixieFirmwareKeepAsIs = "DinPixie.Firmware.KeepAsIs";
    public const string DinPixieFirmwareFactoryReset = "DinPixie.Firmware.FactoryReset";
    public const string DinPixieShowMore = "DinPixie.Show.More";
    public const string DinPixieShowRename = "DinPixie.Show.Rename";
    public const string DinPixieShowRenameField = "DinPixie.Show.RenameField";
    public const string DinPixieShowSaveCopy = "DinPixie.Show.SaveCopy";
    public const string DinPixieShowErase = "DinPixie.Show.Erase";
    public const string DinPixieShowOutput = "DinPixie.Show.Output";
    public const string DinPixieShowTestPlay = "DinPixie.Show.TestPlay";
    public const string DinPixieShowStopTest = "DinPixie.Show.StopTest";
    public const string DinPixieShowOpenConfig = "DinPixie.Show.OpenConfig";
    public const string DinPixieShowChooseFile = "DinPixie.Show.ChooseFile";
    public const string DinPixieShowRecord = "DinPixie.Show.Record";
    public const string DinPixieShowChange = "DinPixie.Show.Change";
    public const string DinPixieShowName = "DinPixie.Show.Name";
    public const string DinPixieShowSource = "DinPixie.Show.Source";
    public const string DinPixieShowStartUniverse = "DinPixie.Show.StartUniverse";
    public const string DinPixieShowChannels = "DinPixie.Show.Channels";
    public const string DinPixieShowFrameRate = "DinPixie.Show.FrameRate";
    public const string DinPixieShowTrigger = "DinPixie.Show.Trigger";
    public const string DinPixieShowTriggerChannel = "DinPixie.Show.TriggerChannel";
    public const string DinPixieShowTriggerMinimum = "DinPixie.Show.TriggerMinimum";
    public const string DinPixieShowLoopForever = "DinPixie.Show.LoopForever";
    public const string DinPixieShowLoopCount = "DinPixie.Show.LoopCount";
    public const string DinPixieShowLoopDelay = "DinPixie.Show.LoopDelay";
    public const string DinPixieShowCancelRecord = "DinPixie.Show.CancelRecord";
    public const string DinPixieShowStartRecording = "DinPixie.Show.StartRecording";
    public const string DinPixieShowStopRecording = "DinPixie.Show.StopRecording";
    public const string DinPixieShowSaveFile = "DinPixie.Show.SaveFile";
    public const string DinPixieShowUpload = "DinPixie.Show.Upload";
    public const string DinPixieBackupsImport = "DinPixie.Backups.Import";
    public const string DinPixieBackupsNewName = "DinPixie.Backups.NewName";
    public const string DinPixieBackupsTake = "DinPixie.Backups.Take";
    public const string DinPixieBackupName = "DinPixie.Backup.Name";
    public const string DinPixieBackupApply = "DinPixie.Backup.Apply";
    public const string DinPixieBackupApplyChoose = "DinPixie.Backup.ApplyChoose";
    public const string DinPixieBackupApplyMenuTitle = "DinPixie.Backup.ApplyMenuTitle";
    /// <summary>
    /// Both, Settings and Show are the three backup apply choices in the menu ApplyMenuTitle heads.
    /// </summary>
    public const string DinPixieBackupApplyBoth = "DinPixie.Backup.ApplyBoth";
    public const string DinPixieBackupApplySettings = "DinPixie.Backup.ApplySettings";
    public const string DinPixieBackupApplyShow = "DinPixie.Backup.ApplyShow";
    public const string DinPixieBackupApplyNote = "DinPixie.Backup.ApplyNote";
    public const string DinPixieBackupMore = "DinPixie.Backup.More";
    public const string DinPixieBackupRename = "DinPixie.Backup.Rename";
    public const string DinPixieBackupExport = "DinPixie.Backup.Export";
    public const string DinPixieBackupDelete = "DinPixie.Backup.Delete";

    // Firmware panel.
    public const string FirmwarePanelOptions = "FirmwarePanel.Options";
    /// <summary>
    /// The firmware panel uses "FirmwarePanel." and is kept apart from the "Firmware." ids of the
    /// device firmware tab.
    /// </summary>
    public const string FirmwarePanelUpdate = "FirmwarePanel.Update";
    public const string FirmwarePanelImport = "FirmwarePanel.Import";
    public const string FirmwarePanelRelease = "FirmwarePanel.Release";

    // Main — panel headers and dock.
    public const string MainPanelAttributesCollapse = "Main.Panel.Attributes.Collapse";
    /// <summary>
    /// Each docked panel has a Collapse and a Header id; the panel name is the middle segment.
    /// </summary>
    public const string MainPanelAttributesHeader = "Main.Panel.Attributes.Header";
    public const string MainPanelProgramsCollapse = "Main.Panel.Programs.Collapse";
    public const string MainPanelProgramsHeader = "Main.Panel.Programs.Header";
    public const string MainPanelPalettesCollapse = "Main.Panel.Palettes.Collapse";
    public const string MainPanelPalettesHeader = "Main.Panel.Palettes.Header";
    public const string MainPanelAutomationCollapse = "Main.Panel.Automation.Collapse";
    public const string MainPanelAutomationHeader = "Main.Panel.Automation.Header";
    public const string MainPanelProgramsSave = "Main.Panel.Programs.Save";
    public const string MainPanelMoveUp = "Main.Panel.MoveUp";
    public const string MainPanelMoveDown = "Main.Panel.MoveDown";
    public const string MainPanelResetOrder = "Main.Panel.ResetOrder";
    public const string DockPanelsMenu = "Dock.PanelsMenu";
    public const string DockHiddenPanels = "Dock.HiddenPanels";

    // Patch page.
    public const string PatchUniverseView = "Patch.UniverseView";
    /// <summary>
    /// The patch page's fixed ids use "Patch."; the PatchUniverse helper adds "Patch.Universe." and
    /// a universe number, which cannot equal "Patch.UniverseView" or "Patch.UniverseActions".
    /// </summary>
    public const string PatchChannelView = "Patch.ChannelView";
    public const string PatchUniverseActions = "Patch.UniverseActions";
    public const string PatchDeleteFixturesInUniverse = "Patch.DeleteFixturesInUniverse";
    public const string PatchCreateCustomFixture = "Patch.CreateCustomFixture";
    public const string PatchAddress = "Patch.Address";
    public const string PatchChannelSpans = "Patch.ChannelSpans";

    // Fixture libraries and node browser.
    public const string FixtureLibrarySearch = "FixtureLibrary.Search";
    /// <summary>
    /// The fixture library and the GDTF library have parallel ids that differ only in prefix, so a
    /// shared test step can swap the prefix.
    /// </summary>
    public const string FixtureLibraryPreviousView = "FixtureLibrary.PreviousView";
    public const string FixtureLibraryViewTitle = "FixtureLibrary.ViewTitle";
    public const string FixtureLibraryNextView = "FixtureLibrary.NextView";
    public const string FixtureLibraryList = "FixtureLibrary.List";
    public const string FixtureLibraryFavourite = "FixtureLibrary.Favourite";
    public const string FixtureLibraryConfigure = "FixtureLibrary.Configure";
    public const string FixtureLibraryEdit = "FixtureLibrary.Edit";
    public const string FixtureLibraryDelete = "FixtureLibrary.Delete";
    public const string FixtureLibraryAskUs = "FixtureLibrary.AskUs";
    public const string FixtureLibraryCreateCustom = "FixtureLibrary.CreateCustom";
    public const string GdtfLibrarySearch = "GdtfLibrary.Search";
    public const string GdtfLibraryPreviousView = "GdtfLibrary.PreviousView";
    public const string GdtfLibraryViewTitle = "GdtfLibrary.ViewTitle";
    public const string GdtfLibraryNextView = "GdtfLibrary.NextView";
    public const string GdtfLibraryList = "GdtfLibrary.List";
    public const string GdtfLibraryFavourite = "GdtfLibrary.Favourite";
    public const string GdtfLibraryDelete = "GdtfLibrary.Delete";
    public const string GdtfLibraryImport = "GdtfLibrary.Import";
    /// <summary>
    /// The node browser keeps the same view-navigation naming as the two libraries.
    /// </summary>
    public const string NodeBrowserPreviousView = "NodeBrowser.PreviousView";
    public const string NodeBrowserSearch = "NodeBrowser.Search";
    public const string NodeBrowserList = "NodeBrowser.List";
    public const string NodeBrowserFavourite = "NodeBrowser.Favourite";
    public const string NodeBrowserConfigure = "NodeBrowser.Configure";

    // Custom fixtures list.
    public const string CustomFixturesSelectAll = "CustomFixtures.SelectAll";
    /// <summary>
    /// The list page uses the plural "CustomFixtures."; its ".Menu." ids are the row context menu,
    /// separate from the toolbar buttons.
    /// </summary>
    public const string CustomFixturesSelect = "CustomFixtures.Select";
    public const string CustomFixturesDuplicate = "CustomFixtures.Duplicate";
    public const string CustomFixturesDelete = "CustomFixtures.Delete";
    public const string CustomFixturesExport = "CustomFixtures.Export";
    public const string CustomFixturesImport = "CustomFixtures.Import";
    public const string CustomFixturesMenuEdit = "CustomFixtures.Menu.Edit";
    public const string CustomFixturesMenuDuplicate = "CustomFixtures.Menu.Duplicate";
    public const string CustomFixturesMenuDelete = "CustomFixtures.Menu.Delete";
    public const string CustomFixturesMenuExport = "CustomFixtures.Menu.Export";
    /// <summary>
    /// Favourites and fixture-info ids sit with the custom fixtures list but keep their own
    /// prefixes.
    /// </summary>
    public const string FavouritesRemove = "Favourites.Remove";
    public const string FixtureInfoDuplicate = "FixtureInfo.Duplicate";
    public const string FixtureInfoDelete = "FixtureInfo.Delete";
    public const string FixtureInfoExport = "FixtureInfo.Export";
    public const string DuplicateFixtureAmount = "DuplicateFixture.Amount";
    public const string DuplicateFixtureDuplicate = "DuplicateFixture.Duplicate";
    /// <summary>
    /// DeviceUniverses and UniverseDevices are the two directions of one binding view;
    /// RemoveBinding removes a binding from it.
    /// </summary>
    public const string PatchDetailDeviceUniverses = "PatchDetail.DeviceUniverses";
    public const string PatchDetailUniverseDevices = "PatchDetail.UniverseDevices";
    public const string PatchDetailRemoveBinding = "PatchDetail.RemoveBinding";

    // Input page.
    public const string InputDevice = "InputPage.Device";
    /// <summary>
    /// The constant names start "Input" but the values start "InputPage.", which keeps them apart
    /// from the "Input." ids of the text input prompt.
    /// </summary>
    public const string InputNodes = "InputPage.Nodes";
    public const string InputHold = "InputPage.Hold";
    public const string InputChannels = "InputPage.Channels";
    public const string InputHistorySeconds = "InputPage.HistorySeconds";
    public const string InputResetAxes = "InputPage.ResetAxes";

    // Automation list.
    public const string AutomationList = "AutomationList";
    /// <summary>
    /// "AutomationList" is the root and its controls extend it; this is separate from the
    /// "Automation." tab ids.
    /// </summary>
    public const string AutomationListSearch = "AutomationList.Search";
    public const string AutomationListSelectAll = "AutomationList.SelectAll";
    public const string AutomationListDelete = "AutomationList.Delete";
    public const string AutomationListClearSearch = "AutomationList.ClearSearch";
    public const string AutomationListClearSelection = "AutomationList.ClearSelection";
    public const string AutomationListRemove = "AutomationList.Remove";
    public const string AutomationSourceOffNotice = "AutomationSource.OffNotice";
    /// <summary>
    /// The name says "Automation", but the value sits under "AutomationSource.", next to the off
    /// notice it closes.
    /// </summary>
    public const string AutomationNoticeClose = "AutomationSource.NoticeClose";
    /// <summary>
    /// The value's prefix is "AutomationAudio.", not the "Audio." used by the Audio tab's rows.
    /// </summary>
    public const string AudioMapBlockedNotice = "AutomationAudio.MapBlockedNotice";

    // Group menu and members.
    public const string GroupMenuRename = "Group.Menu.Rename";
    /// <summary>
    /// The group menu ids use the singular "Group."; the Groups tab uses "Groups.", so the two must
    /// not be merged.
    /// </summary>
    public const string GroupMenuDelete = "Group.Menu.Delete";
    public const string GroupMenuEditFixtures = "Group.Menu.EditFixtures";
    public const string GroupMembersPopup = "Group.Members.Popup";
    public const string GroupMembersSearch = "Group.Members.Search";
    public const string GroupMembersRow = "Group.Members.Row";
    public const string GroupMembersAddAll = "Group.Members.AddAll";
    public const string GroupMembersToggleInGroup = "Group.Members.ToggleInGroup";
    public const string GroupMembersToggleOnStage = "Group.Members.ToggleOnStage";
    public const string GroupEditBox = "Group.EditBox";
    public const string GroupHeaderEditBox = "Group.HeaderEditBox";
    /// <summary>
    /// The merge blend mode sits under "Merge." and stays separate from SettingsMergeTab.
    /// </summary>
    public const string MergeBlendMode = "Merge.BlendMode";

    /// <summary>The notification's action button.</summary>
    public const string NotificationAction = "Notification.Action";

    /// <summary>The notification's "Don't show again" button.</summary>
    public const string NotificationDismiss = "Notification.Dismiss";

    /// <summary>The notification's "Open device" action.</summary>
    public const string NotificationOpenDevice = "Notification.OpenDevice";

    /// <summary>The premium upsell's "Upgrade to premium" button.</summary>
    public const string PremiumUpsellUpgrade = "PremiumUpsell.Upgrade";

    /// <summary>The tutorial's close button.</summary>
    public const string TutorialClose = "Tutorial.Close";

    /// <summary>The tutorial's "Don't show again" button.</summary>
    public const string TutorialDontShowAgain = "Tutorial.DontShowAgain";

    /// <summary>The walkthrough's Skip button.</summary>
    public const string TutorialSkip = "Tutorial.Skip";

    /// <summary>The walkthrough's Back button.</summary>
    public const string TutorialBack = "Tutorial.Back";

    /// <summary>The walkthrough's Next button.</summary>
    public const string TutorialNext = "Tutorial.Next";

    /// <summary>A step popup's Close button.</summary>
    public const string TutorialPopupClose = "Tutorial.Popup.Close";

    /// <summary>One fixture, keyed by its name.</summary>
    public static string Fixture(string fixtureName) => "Fixture:" + fixtureName;

    /// <summary>A patch-table row, parameterised by the universe number.</summary>
    public static string PatchUniverse(int universe) => $"Patch.Universe.{universe}";

    /// <summary>One of an output's rows in the universe grid (<paramref name="output"/> + 1).</summary>
    public static string DinPixieShowUniverses(int output) => $"DinPixie.Show.Universes.{output + 1}";

    /// <summary>One fixture on the visualiser stage.</summary>
    public static string VisualiserFixture(Guid fixtureId) => $"Visualiser.Fixture:{fixtureId:D}";

    /// <summary>One truss on the visualiser stage.</summary>
    public static string VisualiserTruss(Guid trussId) => $"Visualiser.Truss:{trussId:D}";

    /// <summary>One deck piece on the visualiser stage.</summary>
    public static string VisualiserDeck(Guid deckId) => $"Visualiser.Deck:{deckId:D}";

    /// <summary>One floor piece on the visualiser stage.</summary>
    public static string VisualiserFloor(Guid floorId) => $"Visualiser.Floor:{floorId:D}";

    /// <summary>The palette save dialog's per-family option.</summary>
    public static string PaletteSaveFamily(AttributeCategory family) => $"PaletteSave.Family:{family}";

    /// <summary>The palettes tab's per-family filter — a family, or All when none is given.</summary>
    public static string PalettesFilter(AttributeCategory? family) => $"Palettes.Filter:{family?.ToString() ?? "All"}";

    /// <summary>One fader, parameterised by the channel's name.</summary>
    public static string Fader(string channelName) => "Fader:" + channelName;
}
