/*
 * Drives the main window's pages and panels over the program's own services and first show, then
 * checks the view models, stores and settings behind them. Each view test first calls OpenShow,
 * which replaces the shared static window that Frame, Until, Run and Press all work against, so
 * OpenShow has to run before those helpers. The class sits in a shared xUnit collection, which
 * xUnit runs one test at a time, so the single static window is never used by two tests at once.
 * Frame drains the UI dispatcher and forces render ticks. Until repeats Frame until a condition
 * holds, and Press invokes a control through its automation peer.
 */
using System.Reactive.Concurrency;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;
using RALBENOR.Pages.Controls;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Show;
using RALBENOR.Windows;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>
/// The main window's pages and panels over the program's own services and main view model, driven
/// through their views or their view models as the views bind them.
/// </summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class PageJobsTests
{
    /// <summary>
    /// Set by OpenShow and read by Frame, which invalidates it. Each test that opens a show also
    /// closes it at its end.
    /// </summary>
    private static Window window = null!;

    /// <summary>The program's main view model with the first listed show opened as the window opens it.</summary>
    private static MainWindowViewModel OpenShow(Action<IServiceCollection>? overrides = null)
    {
        // The overrides let a test register its own service, as the import test does with a file
        // picker that returns a fixed path.
        var main = ProgramServices.OpenMain(overrides);
        // A fresh window on each call, so no content or size set by an earlier test carries over
        // into this one.
        window = new Window { Width = 1400, Height = 900 };
        ProgramServices.OpenFirstShow(main, window);
        // Lets the work queued while the show opened finish before the caller reads the view
        // model.
        Frame();
        return main;
    }

    /// <summary>Runs what is queued and renders two frames: the one a request arms and the one after it.</summary>
    private static void Frame()
    {
        for (var i = 0; i < 2; i++)
        {
            // Queued jobs run first so the forced tick renders their changes. InvalidateVisual
            // marks the window dirty, so the tick has a frame to draw even when nothing else
            // changed.
            Dispatcher.UIThread.RunJobs();
            window.InvalidateVisual();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        // A last drain runs the jobs that the second render posted.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A one-channel dimmer patched at universe 1 channel 1 through the fixtures page, and selected.</summary>
    private static async Task<FixtureRecord> PatchDimmer(FixturesViewModel fixtures)
    {
        // One channel at offset 0, typed as a dimmer, so ChannelCount 1 matches the single
        // channel.
        var record = new FixtureRecord { Id = Guid.NewGuid(), Name = "Dimmer", Universe = 1, StartChannel = 1, ChannelCount = 1, Source = FixtureSource.Manual,
            Channels = [new ChannelRecord(Guid.NewGuid(), 0, new LedChannelMetadata { Name = "Dimmer", Function = ChannelType.Dimmer })] };
        // The second argument is the start channel in universe 1. The later tests show that the
        // store places a fixture at this address, not at the record's StartChannel.
        await fixtures.AddFinalFixtureAsync(record, 1, global::Avalonia.Media.Colors.White);
        // Selected by id, so panels bound to the selected fixture, such as the fixture information
        // panel, show it.
        fixtures.ApplyFixtureSelection([record.Id]);
        Frame();
        return record;
    }

    /// <summary>
    /// Polls up to 300 times, with a Frame and a 10 ms sleep on each pass, which is roughly three
    /// seconds plus render time. It then asserts, so a condition that never comes true fails the
    /// test instead of hanging it.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            Frame();
            Thread.Sleep(10);
        }
        // done() is checked once more, so a condition that became true on the last pass still
        // passes.
        Assert.True(done());
    }

    /// <summary>
    /// Runs the command as the program's bindings do, then renders, for commands whose results
    /// appear on the next frame.
    /// </summary>
    private static void Run(System.Windows.Input.ICommand command)
    {
        CommandExecutor.ExecuteCommand(command);
        Frame();
    }

    private static void Press(Control root, string name)
    {
        // Matches either Name or AutomationId. Single throws when no control in the logical tree,
        // or more than one, carries the name.
        var button = root.GetLogicalDescendants().OfType<Control>().Single(b => b.Name == name || AutomationProperties.GetAutomationId(b) == name);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        // Only drains the dispatcher and does not render, so callers follow it with Frame or Until
        // when they need a drawn frame.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void TopBar_TabButtonsOpenTheirPages_AgainReturnsToFaders_AndTheModeSwitchEntersEditAndLive()
    {
        var main = OpenShow();
        // The top bar is shown alone in the window, bound straight to the main view model.
        var bar = new NavigationTopBar { DataContext = main };
        window.Content = bar;
        var previewStopped = 0;
        // Only null frames are counted, since the LED mapping page hands out a null frame when its
        // preview stops.
        main.LedMappingPageViewModel.OnPreviewFrameReady = frame => previewStopped += frame is null ? 1 : 0;
        // Each tab button opens its page at the index the window's tab control shows it.
        Press(bar, "TabOutputs");
        Assert.Equal((int)TabsType.Programs, main.TabSelectedIndex);
        Press(bar, "TabOutputConfig");
        Assert.Equal(2, main.TabSelectedIndex);
        // The LED mapping page is tab 4: leaving it stops its preview.
        Press(bar, "TabInsideMix");
        Assert.Equal(4, main.TabSelectedIndex);
        Press(bar, "TabFixtureSetting");
        Assert.Equal((int)TabsType.FxLooks, main.TabSelectedIndex);
        // Exactly one stop: only leaving the LED mapping page sent a null frame.
        Assert.Equal(1, previewStopped);
        // The open tab's button again goes back to the faders.
        Press(bar, "TabFixtureSetting");
        Assert.Equal((int)TabsType.Faders, main.TabSelectedIndex);
        Press(bar, "EditModeButton");
        // The mode switch finishes asynchronously, so the test polls instead of asserting straight
        // after the press.
        Until(() => main.IsInEditMode);
        Press(bar, "LiveModeButton");
        Until(() => main.IsInLiveMode);
        window.Close();
    }

    [AvaloniaFact]
    public async Task FadersTab_NewGroupOfTheSelectedFixtureIsNamedInItsRow_AndTheMasterKnobSetsTheShowsMaster()
    {
        var main = OpenShow();
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        var record = await PatchDimmer(fixtures);
        var groups = main.GroupsPanel;
        // With the dimmer patched and selected, the groups panel allows a new group.
        Assert.True(groups.CanAdd);
        // The toolbar's new button adds a row being named; committing the name makes the group.
        groups.NewCommand.Execute().Subscribe();
        var pending = Assert.IsType<FixturesLogicalGroupViewModel>(groups.ListItems.Last());
        Assert.True(pending.IsNaming);
        pending.CommitRenameCommand.Execute("Front wash").Subscribe();
        Frame();
        var group = Assert.Single(groups.ShownGroups, g => g.Name == "Front wash");
        // The new group holds exactly the selected fixture's id.
        Assert.Equal([record.Id], group.Fixtures);
        Assert.Contains(group, groups.ListItems);
        Assert.Contains(group, main.FixtureManagerGroups);
        // The master knob shows a percentage (as it binds the fixtures view model); the show keeps a fraction.
        var raised = 0;
        fixtures.PropertyChanged += (_, e) => raised += e.PropertyName == nameof(FixturesViewModel.MasterLevel) ? 1 : 0;
        // The knob's scale is 0 to 100. The value 65 reaches the configuration store as 0.65,
        // which is compared to six decimal places.
        fixtures.MasterLevel = 65;
        Frame();
        Assert.Equal(0.65, App.ServiceProvider.GetRequiredService<IConfigurationStore>().Current.MasterLevel, 6);
        // MasterLevel change notifications keep the knob's binding in step with the value.
        Assert.True(raised > 0);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CustomFixtures_DuplicateListsACopy_DeleteAlsoUnpatchesItsInstance_UndoBringsBothBack()
    {
        var main = OpenShow();
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        var panel = fixtures.CustomFixturesPanel;
        var store = App.ServiceProvider.GetRequiredService<IFixtureStore>();
        // A fixture as the custom fixture editor stores it.
        var custom = panel.CustomFixtureProvider.AddOrReplaceV2(new CustomFixtureV2 { Id = Guid.NewGuid(), Name = $"Par {Guid.NewGuid():N}", Version = 2,
            Channels = [new CustomFixtureChannel { Name = "Dimmer", ChannelType = ChannelType.Dimmer, DefaultValue = 0, Mappings = [] }] });
        // Refreshed so the new fixture appears among the panel's groups before Mode looks it up.
        panel.RefreshList();
        // Finds the group by name and returns its only mode. It returns null when no group has
        // that name and throws when the group does not have exactly one mode.
        RALBENOR.Data.ViewModels.SelectableItem<CustomFixtureV2>? Mode(string name) => panel.FixtureGroups.SingleOrDefault(g => g.Name == name)?.Modes.Single();
        // The row's check box selects the mode; duplicate lists a copy beside it.
        Mode(custom.Name)!.IsSelected = true;
        // Checking the mode's box is what counts as a selection. There is one here.
        Assert.Equal(1, panel.SelectedCount);
        CommandExecutor.ExecuteCommand(panel.DuplicateSelectedCommand);
        Assert.NotNull(Mode(custom.Name + " (Copy)"));
        // Patched as its drag onto the channel grid patches it; deleting the fixture unpatches that instance.
        var record = panel.CustomFixtureProvider.ConvertV2ToFixture(custom, panel.Localization).Record with { Id = Guid.NewGuid() };
        await fixtures.AddFinalFixtureAsync(record, 1, global::Avalonia.Media.Colors.White);
        Frame();
        Assert.Equal(record.Id, store.GetFixtureAtAddress(1, 1)?.Id);
        Mode(custom.Name)!.IsSelected = true;
        CommandExecutor.ExecuteCommand(panel.DeleteSelectedCommand);
        // Delete completes later. The wait is for both the list row and the patch at universe 1
        // channel 1 to be gone.
        Until(() => Mode(custom.Name) is null && store.GetFixtureAtAddress(1, 1) is null);
        // A single undo restores both the listed fixture and its patched instance.
        await main.Undo();
        Until(() => Mode(custom.Name) is not null && store.GetFixtureAtAddress(1, 1)?.Id == record.Id);
        window.Close();
    }

    [AvaloniaFact]
    public void CustomFixtures_AStoredFirstVersionFixture_KeepsEachChannelsFunctionWhenConverted()
    {
        // A new temporary folder for the provider's files. It is deleted before the assert, once
        // the conversion has returned.
        var dir = Directory.CreateTempSubdirectory("ralbenor-custom-").FullName;
        var provider = new CustomFixtureProvider(new FilesystemProvider(), dir, new RalbenorDataConverter(), null!);
        // Each fader's Type is empty, so each channel's function has to come from its channel
        // name.
        CustomFader Fader(string name) => new() { ChannelConfig = new CustomDmxChannelConfig { Name = name, Type = "", Mappings = [] } };
        var stored = new CustomFixture { Id = Guid.NewGuid(), Name = "Old par", DmxMode = new CustomDmxMode { Faders = [Fader("Dimmer"), Fader("Red")] } };

        var record = provider.ConvertToFixture(stored, new KeyLocalization()).Record;

        Directory.Delete(dir, recursive: true);
        // Functions come out in fader order: Dimmer, then Red.
        Assert.Equal(new[] { ChannelType.Dimmer, ChannelType.Red }, record.Channels.Select(c => c.Metadata.Function));
    }

    [AvaloniaFact]
    public void CustomFixtures_ImportClickedBesideTheLongCountText_ListsTheFileFixtures_AFileThatIsNotJsonChangesNothing()
    {
        // GetTempFileName creates an empty file, which the test then fills with the import
        // contents.
        var picked = new PickedFile { Path = System.IO.Path.GetTempFileName() };
        var name = $"Wash {Guid.NewGuid():N}";
        // The $$ raw string keeps single braces as JSON and uses double braces for the
        // interpolated id and name. It holds an array with one version 2 fixture.
        File.WriteAllText(picked.Path, $$"""[{"Id":"{{Guid.NewGuid()}}","Name":"{{name}}","Version":2,"Channels":[{"Name":"Dimmer","ChannelType":1,"DefaultValue":0,"Mappings":[]}]}]""");
        var main = OpenShow(s => s.AddSingleton<ISystemFilePicker>(picked));
        var list = ((FixturesViewModel)main.FixturesViewModel).CustomFixturesPanel;
        var panel = new CustomFixturesPanel { DataContext = list };
        // The bound list changes on the UI thread only (off it, the rows came twice).
        var offUiThread = 0;
        // Counts collection changes raised off the UI thread. The test ends by requiring that
        // there are none.
        list.FixtureGroups.CollectionChanged += (_, _) => offUiThread += Dispatcher.UIThread.CheckAccess() ? 0 : 1;
        // As narrow as the fixtures page's side column.
        window.Width = 270;
        window.Content = panel;
        Frame();
        void ClickImport()
        {
            var import = panel.GetLogicalDescendants().OfType<Control>().Single(c => AutomationProperties.GetAutomationId(c) == "CustomFixtures.Import");
            // The point (14, 14) inside the button, moved into window coordinates. A pointer click
            // there reaches whichever control lies on top, unlike an automation invoke.
            var at = global::Avalonia.VisualExtensions.TranslatePoint(import, new global::Avalonia.Point(14, 14), window)!.Value;
            // A press and a release at the same point make one click.
            window.MouseDown(at, global::Avalonia.Input.MouseButton.Left);
            window.MouseUp(at, global::Avalonia.Input.MouseButton.Left);
        }
        ClickImport();
        // Waits until a rendered text block shows the imported fixture's name.
        Until(() => panel.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == name));
        // The same picked path now holds text that is not JSON.
        File.WriteAllText(picked.Path, "not json");
        ClickImport();
        Frame();
        // Still exactly one row with the name: the bad file added nothing and did not list the
        // earlier fixture a second time.
        Assert.Single(panel.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == name);
        Assert.Equal(0, offUiThread);
        File.Delete(picked.Path);
        window.Close();
    }

    /// <summary>The system's file dialog with a path typed in.</summary>
    private sealed class PickedFile : ISystemFilePicker
    {
        /// <summary>
        /// The path that each open returns. The test rewrites the file between clicks.
        /// </summary>
        public string Path = "";
        /// <summary>
        /// Returns the path whatever the title and extension are.
        /// </summary>
        public Task<string?> PickFileToOpenAsync(string title, string extension) => Task.FromResult<string?>(Path);
        /// <summary>
        /// Only the single-file open is used. The other picks throw, so any call to them fails the
        /// test.
        /// </summary>
        public Task<IReadOnlyList<string>?> PickFilesToOpenAsync(string title, IReadOnlyList<string> extensions) => throw new NotSupportedException();
        public Task<string?> PickFileToSaveAsync(string title, string extension, string initialFileName) => throw new NotSupportedException();
        public Task<string?> PickFolderAsync() => throw new NotSupportedException();
    }

    [AvaloniaFact]
    public void Notifications_ShowOverTheMainWindow_AtMostThree_WithTheirIcon_AndLeaveWhenClosed()
    {
        OpenShow();
        // An Rx HistoricalScheduler only moves when it is advanced, so AdvanceBy drives the toast
        // timings instead of real time.
        var time = new HistoricalScheduler();
        // The toast layer as the main window starts it, over the program's notification service.
        var notifications = App.ServiceProvider.GetRequiredService<INotificationService>();
        var layer = new ToastLayerWindow(window);
        layer.Start(notifications, App.ServiceProvider.GetRequiredService<ILocalizationViewModel>(), time);
        // Four notifications. Each message is a format string that takes the loop index as its
        // argument.
        for (var i = 1; i <= 4; i++) notifications.Notify(new AppNotification("Saved", "Show {0} saved", MessageArgs: [i]));
        Dispatcher.UIThread.RunJobs();
        Assert.True(layer.IsVisible);
        Assert.Equal(["Show 1 saved", "Show 2 saved", "Show 3 saved", "Show 4 saved"], layer.Host.Toasts.Select(t => t.Message));
        // With four toasts present, the oldest is already marked as leaving, so at most three
        // stay.
        Assert.Equal([true, false, false, false], layer.Host.Toasts.Select(t => t.IsLeaving));
        // Each card shows its level's icon; its close button dismisses it.
        var card = layer.GetVisualDescendants().OfType<NotificationToast>().Last();
        // The last card is the fourth notification. Its first icon is the one chosen for the
        // Information level.
        Assert.Equal(NotificationItemViewModel.IconFor(NotificationLevel.Information), card.GetVisualDescendants().OfType<Projektanker.Icons.Avalonia.Icon>().First().Value);
        Press(card, "Notification.Dismiss");
        Assert.True(layer.Host.Toasts.Last().IsLeaving);
        // The oldest and the dismissed one leave after their collapse.
        time.AdvanceBy(TimeSpan.FromSeconds(1));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Show 2 saved", "Show 3 saved"], layer.Host.Toasts.Select(t => t.Message));
        window.Close();
    }

    [AvaloniaFact]
    public void UpdatesPage_CheckOnAFreeTierRunSaysUpdatesAreNotIncluded_AndTheChosenChannelIsSaved()
    {
        OpenShow();
        // As the preferences page makes it.
        var updates = new UpdatesViewModel(App.ServiceProvider.GetRequiredService<RALBENOR.DependencyInjection.ViewModelServices>());
        var page = new UpdatesControl { DataContext = updates };
        window.Content = page;
        Dispatcher.UIThread.RunJobs();
        Control Named(string name) => page.GetLogicalDescendants().OfType<Control>().Single(c => c.Name == name);
        Press(page, "CheckForUpdatesButton");
        // The check runs asynchronously. IsChecking turns false when it is done.
        Until(() => !updates.IsChecking);
        Assert.Equal(updates.FindLocalizedStringOrReturnTheKey("UpdatesNotEntitled"), ((TextBlock)Named("StatusText")).Text);
        // Not entitled: none of the download button, restart button or up-to-date text is visible.
        Assert.False(Named("DownloadButton").IsVisible || Named("RestartButton").IsVisible || Named("UpToDateText").IsVisible);
        ((ComboBox)Named("StageCombo")).SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(RalbenorStage.Preview, App.ServiceProvider.GetRequiredService<IAppSettings>().SelectedUpdateChannel);
        ((ComboBox)Named("StageCombo")).SelectedIndex = 0;
        window.Close();
    }

    [AvaloniaFact]
    public async Task FixtureInformation_ShowsTheSelectedFixture_ItsButtonsDuplicateItAndExportItAsACustomFixture()
    {
        var main = OpenShow();
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        var store = App.ServiceProvider.GetRequiredService<IFixtureStore>();
        var record = await PatchDimmer(fixtures);
        var panel = new FixtureInformationPanel { DataContext = fixtures };
        window.Content = panel;
        // The address reads universe:channel, so U1:1 means the panel shows the dimmer that was
        // just patched.
        Until(() => fixtures.FixtureAddressDisplay == "U1:1");
        Assert.StartsWith(record.Name, fixtures.FixtureDisplayName);
        Assert.Single(fixtures.ChannelItems);
        Press(panel, "FixtureInfo.Duplicate");
        // The copy goes to channel 2, the next free channel after the one-channel dimmer at 1.
        Until(() => store.GetFixtureAtAddress(1, 2) is not null);
        // The original is selected again before Export, which acts on the selection.
        fixtures.ApplyFixtureSelection([record.Id]);
        Press(panel, "FixtureInfo.Export");
        // Export adds a custom fixture group named after the fixture.
        Until(() => fixtures.CustomFixturesPanel.FixtureGroups.Any(g => g.Name == record.Name));
        window.Close();
    }

    [AvaloniaFact]
    public async Task FixtureInformation_DuplicateOfAThreeChannelFixture_SkipsAGapTooShortForIt()
    {
        var main = OpenShow();
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        var store = App.ServiceProvider.GetRequiredService<IFixtureStore>();
        // Channels are numbered 0 to count − 1 and are all dimmers. The address passed to
        // AddFinalFixtureAsync places each fixture, whatever its StartChannel is.
        FixtureRecord Fixture(string name, int count) => new() { Id = Guid.NewGuid(), Name = name, Universe = 1, StartChannel = 1, ChannelCount = (ushort)count, Source = FixtureSource.Manual,
            Channels = [.. Enumerable.Range(0, count).Select(i => new ChannelRecord(Guid.NewGuid(), (ushort)i, new LedChannelMetadata { Name = "Dimmer", Function = ChannelType.Dimmer }))] };
        // A three-channel fixture at 1-3, then a two-channel gap before a dimmer at 6.
        var spot = Fixture("Spot", 3);
        await fixtures.AddFinalFixtureAsync(spot, 1, global::Avalonia.Media.Colors.White);
        await fixtures.AddFinalFixtureAsync(Fixture("Dimmer", 1), 6, global::Avalonia.Media.Colors.White);
        fixtures.ApplyFixtureSelection([spot.Id]);
        var panel = new FixtureInformationPanel { DataContext = fixtures };
        window.Content = panel;
        Until(() => fixtures.FixtureAddressDisplay == "U1:1");
        Press(panel, "FixtureInfo.Duplicate");
        // Channels 4 and 5 are free but two channels are too few for three, and 6 is taken, so the
        // copy lands on 7 to 9.
        Until(() => store.GetFixtureAtAddress(1, 7)?.Name == "Spot");
        Assert.Null(store.GetFixtureAtAddress(1, 4));
        Assert.Equal("Dimmer", store.GetFixtureAtAddress(1, 6)?.Name);
        window.Close();
    }

    [AvaloniaFact]
    public async Task PalettesPanel_NewPaletteFromTheSelection_IsSavedThroughItsPrompt_AndApplyingItRestoresTheValue()
    {
        var main = OpenShow();
        ((DialogService)App.ServiceProvider.GetRequiredService<IDialogService>()).OnMainWindowReady(window);
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        await PatchDimmer(fixtures);
        var fader = fixtures.UniverseFixtures.Single().Faders[0];
        // Sets the dimmer's only fader to 200, as a user would.
        fader.SetFaderValueByUserAction(200);
        Frame();
        var palettes = main.Palettes;
        var before = palettes.Tiles.Count;
        var dialogs = App.ServiceProvider.GetRequiredService<IDialogService>();
        palettes.NewCommand.Execute().Subscribe();
        Until(() => dialogs.ForegroundWindow is SavePaletteDialog);
        // OK on the prompt saves a palette holding the fader's 200.
        Press((Control)dialogs.ForegroundWindow!, "PaletteSave.Ok");
        Until(() => palettes.Tiles.Count == before + 1);
        // The fader is reset to 0 first, so only applying the palette can bring 200 back.
        fader.SetFaderValueByUserAction(0);
        Frame();
        await palettes.ApplyAsync(palettes.Tiles.Last());
        Until(() => fader.UserValue == 200);
        window.Close();
    }

    [AvaloniaFact]
    public void ProgramsTab_BankAndProgramChosenInTheirLists_BecomeTheShowsActiveOnes()
    {
        var main = OpenShow();
        var banks = Assert.IsType<BanksProgramsViewModel>(main.ProgramViewModel);
        var store = App.ServiceProvider.GetRequiredService<IConfigurationStore>();
        var first = banks.SelectedBank!;
        // The new bank becomes selected and comes with one program. The next command adds a second
        // program to it, hence the wait for two.
        Run(banks.CreateNewBankCommand);
        Run(banks.CreateNewProgramCommand);
        // A new bank comes with its first program.
        var added = banks.SelectedBank!;
        Until(() => added.Programs.Count == 2);
        // As the lists' selections set them.
        banks.SelectedBank = first;
        Frame();
        Assert.Equal(first.Name, store.Current.ActiveBank!.Name);
        banks.SelectedBank = added;
        // Choosing the program makes both the bank and the program active in the store.
        added.SelectedProgram = added.Programs[0];
        Frame();
        Assert.Equal((added.Name, added.Programs[0].Name), (store.Current.ActiveBank!.Name, store.Current.ActiveProgram!.Name));
        window.Close();
    }
}
