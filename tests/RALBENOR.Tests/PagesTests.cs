/*
 * Shows pages with their view models and checks what they change. PagesTests shows a view model
 * through the ViewLocator, checks which objects the locator maps to views, and checks that the
 * right column's panel order survives a save and restore through a temporary XML file. It also
 * checks a grid wiring tile's place, icon name and selection. FixturesPageTests builds the
 * program's services through ProgramServices and drives the Fixtures tab, covering the devices and
 * channel views, a drag preview over a universe cell, and patching a library fixture with undo,
 * redo and delete. It also covers starring a library mode as a favourite. Patching, undo and
 * library browsing finish on later dispatcher jobs or UI ticks, so those tests poll until each
 * result appears.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Data.Models.Store.DockLayout;
using RALBENOR.Models.Universe;
using RALBENOR.DependencyInjection;
using RALBENOR.Pages;
using RALBENOR.Pages.Controls;
using RALBENOR.Services;
using RALBENOR.Tests.Utils;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.Views;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The pages of 015 shown with their view models, as the program's content hosts show them.</summary>
public class PagesTests
{
    /// <summary>
    /// The ViewLocator in the window's data templates turns a view model set as Content into its
    /// view. Show, UpdateLayout and a dispatcher drain let the bindings fill before the caller
    /// reads any control.
    /// </summary>
    private static Window Show(object content)
    {
        var window = new Window { Width = 800, Height = 600, Content = content };
        window.DataTemplates.Add(new ViewLocator());
        window.Show();
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Single throws on no match or on more than one, so each automation id has to be unique within
    /// the root.
    /// </summary>
    private static T Find<T>(Control root, string automationId) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Single(c => AutomationProperties.GetAutomationId(c) == automationId);

    [AvaloniaFact]
    public void ViewModelShownAsContent_GetsItsPageThroughTheViewLocator_AndEditsTheAddress()
    {
        var vm = new Ipv4AddressControlViewModel();
        vm.ParseIpAddress("127.0.0.1");
        var window = Show(vm);

        var page = window.GetLogicalDescendants().OfType<Ipv4AddressControl>().Single();
        Assert.Same(vm, page.DataContext);
        // Byte3 is the fourth box, counting from zero.
        var lastByte = Find<NumericUpDown>(page, "Ipv4.Byte3");
        // NumericUpDown holds a decimal, hence 1m.
        Assert.Equal(1m, lastByte.Value);

        lastByte.Value = 2;
        Assert.Equal("127.0.0.2", vm.IpAddress);
    }

    [AvaloniaFact]
    public void ViewLocator_MatchesOnlyViewModelsThatHaveAView()
    {
        var locator = new ViewLocator();

        Assert.True(locator.Match(new Ipv4AddressControlViewModel()));
        Assert.IsType<Ipv4AddressControl>(locator.Build(new Ipv4AddressControlViewModel()));
        // A plain object and null both fail to match, and Build returns null for a string instead
        // of throwing.
        Assert.False(locator.Match(new object()));
        Assert.False(locator.Match(null));
        Assert.Null(locator.Build("not a view model"));
    }

    /// <summary>
    /// Three panels identified by DockId in the default order Groups, Programs, Palettes. The
    /// column is new on each call, so a restore always starts from the default order.
    /// </summary>
    private static StackPanel RightColumn() => new()
    {
        Children = { new RalbenorInteractiveGroup { DockId = "Groups" }, new RalbenorInteractiveGroup { DockId = "Programs" },
                     new RalbenorInteractiveGroup { DockId = "Palettes" } }
    };

    [AvaloniaFact]
    public void MainRightColumn_MovedPanelOrderIsSavedAndRestoredWhenTheColumnIsBuiltAgain()
    {
        // A unique temporary file for the layout service, deleted in the finally block even when
        // an assert fails.
        var file = Path.Combine(Path.GetTempPath(), $"dock-{Guid.NewGuid():N}.xml");
        try
        {
            var service = new DockLayoutService(file);
            using (var layout = new MainRightColumnLayout(service, RightColumn()))
            {
                // Moving Groups to index 1 trades places with Programs: Groups, Programs, Palettes
                // becomes Programs, Groups, Palettes.
                Assert.True(layout.Move("Groups", 1));
                Assert.Equal(["Programs", "Groups", "Palettes"], layout.Order);
                Assert.False(layout.IsDefault);
                Assert.False(layout.CanMove("Palettes", 1));
            }

            // A new default-ordered column under a second layout on the same service takes the
            // saved order as it is built.
            var column = RightColumn();
            using var restored = new MainRightColumnLayout(service, column);
            Assert.Equal(["Programs", "Groups", "Palettes"], column.Children.OfType<RalbenorInteractiveGroup>().Select(g => g.DockId));

            // Reset goes back to the default order.
            restored.Reset();
            Assert.Equal(["Groups", "Programs", "Palettes"], restored.Order);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void MainRightColumn_SavedOrderDropsUnknownAndRepeatedPanelsAndAppendsNewOnes()
    {
        var saved = new[] { "Old", "Palettes", "Palettes", "Groups" }.Select(id => new DockPanelState { PanelId = id });

        // Trace: Old is not a known panel and is dropped. The first Palettes is kept and the
        // repeat is dropped, then Groups is kept. Programs is known but not saved, so it is
        // appended, giving Palettes, Groups, Programs.
        var order = MainRightColumnLayout.Reconcile(saved, ["Groups", "Programs", "Palettes"]);

        Assert.Equal(["Palettes", "Groups", "Programs"], order.Select(s => s.PanelId));
    }

    [Fact]
    public void GridWiringTile_SitsInTheCatalogGridShowsItsPatternAndSelectsItsWiring()
    {
        // Wired from the top-left corner along rows, with serpentine on.
        var snake = new GridWiring(GridCorner.TopLeft, GridAxis.Rows, Serpentine: true);
        GridWiring? chosen = null;

        // SelectCommand hands the tile's wiring to the callback given here.
        var tile = new GridWiringOptionViewModel(snake, 5, w => chosen = w);
        tile.SelectCommand.Execute(null);

        Assert.Equal((1, 1), (tile.TileRow, tile.TileColumn));
        Assert.EndsWith("/URLR-Inactive.svg", tile.IconSource);
        // The serpentine and straight forms of the same wiring get different icon names, and the
        // tile's path uses the inactive icon.
        Assert.Equal("URRR", GridWiringOptionViewModel.IconFileName(snake with { Serpentine = false }));
        Assert.Equal(snake, chosen);
    }
}

/// <summary>
/// The Fixtures tab's page over the program's own services and view models, in the test run's
/// temporary home (AppStartTests). It shares the start test's group: both build the program's services.
/// </summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class FixturesPageTests
{
    [AvaloniaFact]
    public void FixturesTab_ShowsTheDevicesPageInTheUniverseView_AndTheChannelGridInTheChannelView()
    {
        // The program's services and main view model, over the test run's temporary home.
        Assert.StartsWith(Environment.GetEnvironmentVariable("HOME")!, AppConstraints.RalbenorFolder);
        var main = ProgramServices.OpenMain();
        var fixtures = Assert.IsType<FixturesViewModel>(main.FixturesViewModel);

        var page = new FixturesUserControl { DataContext = fixtures };
        var window = new Window { Width = 1400, Height = 900, Content = page };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var devices = page.GetLogicalDescendants().OfType<DevicesPage>().Single();
        Assert.Same(main.DevicesPageViewModel, devices.DataContext);
        Assert.True(devices.IsEffectivelyVisible);
        Assert.Equal(32, devices.FindControl<ListBox>("UniverseCellsList")!.ItemCount);

        // Switching to the channel view hides the devices page and shows the channel dock host.
        CommandExecutor.ExecuteCommand(fixtures.ShowChannelViewCommand);
        Dispatcher.UIThread.RunJobs();
        Assert.False(devices.IsEffectivelyVisible);
        Assert.True(page.FindControl<RalbenorDockHost>("ChannelViewDockHost")!.IsEffectivelyVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void RebindCardDraggedOverAUniverseCell_PreviewsThatUniverse()
    {
        var main = ProgramServices.OpenMain();
        var page = new FixturesUserControl { DataContext = main.FixturesViewModel };
        var window = new Window { Width = 1400, Height = 900, Content = page };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var devices = page.GetLogicalDescendants().OfType<DevicesPage>().Single();
        var universes = Assert.IsType<DevicesPageViewModel>(devices.DataContext).Universes;
        // The container at index 2 is universe 3's cell, since the list counts from zero.
        var cell = devices.FindControl<ListBox>("UniverseCellsList")!.ContainerFromIndex(2)!;
        // The cell's centre, moved into window coordinates for the headless drag.
        var middle = cell.TranslatePoint(new Point(cell.Bounds.Width / 2, cell.Bounds.Height / 2), window)!.Value;

        // A binding's card, which moves that one binding to the universe it is let go on, held
        // over universe 3's cell.
        var data = new global::Avalonia.Input.DataObject();
        // The data format is the description type's name. Its arguments are null, since only enter
        // and over are sent and no drop happens.
        data.Set(nameof(DeviceUniverseRebindDescription), new DeviceUniverseRebindDescription(null!, null!));
        // Enter, then over, with no drop, so the universe is only previewed and nothing is moved.
        foreach (var step in new[] { global::Avalonia.Input.Raw.RawDragEventType.DragEnter, global::Avalonia.Input.Raw.RawDragEventType.DragOver })
            global::Avalonia.Headless.HeadlessWindowExtensions.DragDrop(window, middle, step, data, global::Avalonia.Input.DragDropEffects.Move);
        // Only the universe under the pointer previews.
        Assert.Equal(new[] { universes[2] }, universes.Where(u => u.Preview));
        window.Close();
    }

    [AvaloniaFact]
    public async Task PatchingALibraryFixture_ShowsItInTheStoreGridAndFaders_UndoRedoAndDeleteTakeItOut()
    {
        var main = ProgramServices.OpenMain();
        var fixtures = Assert.IsType<FixturesViewModel>(main.FixturesViewModel);
        // The channel grid shown, at a width that leaves less than a cell's room past its last column.
        var page = new FixturesUserControl { DataContext = fixtures };
        new Window { Width = 1400, Height = 900, Content = page }.Show();
        CommandExecutor.ExecuteCommand(fixtures.ShowChannelViewCommand);
        // 10 × 46 − 2 = 458 pixels wide.
        page.FindControl<Grid>("ChannelGridDropTarget")!.Width = 10 * 46 - 2;
        var overlay = page.FindControl<ChannelSpanOverlay>("ChannelSpanOverlay")!;
        var cells = page.FindControl<ItemsRepeater>("UniversesControl")!;
        var services = App.ServiceProvider.GetRequiredService<ViewModelServices>();
        var store = services.FixtureStore;
        // The UI frame clock the main window gives the tick service, here one frame per step.
        Action<TimeSpan>? nextFrame = null;
        ((UiTickService)App.ServiceProvider.GetRequiredService<IUiTickService>()).Attach(frame => nextFrame = frame);
        void Frame()
        {
            Dispatcher.UIThread.RunJobs();
            // nextFrame is cleared before the callback runs, so a callback that asks for another
            // frame during the tick is kept for the next call and does not run twice in one call.
            var frame = nextFrame;
            nextFrame = null;
            frame?.Invoke(TimeSpan.Zero);
        }
        void Until(Func<bool> done, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(done))] string what = "")
        {
            // Up to 500 polls of a Frame and a 10 ms sleep each. The caller's expression text
            // names the awaited condition in the failure message.
            for (var i = 0; i < 500 && !done(); i++)
            {
                Frame();
                Thread.Sleep(10);
            }
            Assert.True(done(), $"waited for {what}");
        }

        // The library browser walked as the user does: a manufacturer the licence lets this run
        // patch, an RGB fixture, its first mode; that mode dropped on universe 1 channel 9 as the
        // channel grid's drop does (a fresh instance of the browser's presenter record).
        var browser = fixtures.NodeBrowserProvider;
        // Starts the browser so its manufacturer level can be waited for.
        CommandExecutor.ExecuteCommand(browser.UpdateBindingsCommand);
        Node Pick(FixturesControlDisplayMode step, Func<Node, bool> which)
        {
            // Waits until the browser is at the given level and has a matching node, then returns
            // the first match. Setting SelectedNode moves the browser on to the next level.
            Until(() => browser.CurrentDisplayMode == step && (browser.FixtureBrowser?.SourceNodes.Any(which) ?? false));
            return browser.FixtureBrowser!.SourceNodes.First(which);
        }
        // Only an active manufacturer whose fixtures this run's licence lets it patch.
        browser.SelectedNode = Pick(FixturesControlDisplayMode.Manufactures, m => m.Active && services.LicenseGate.CanPatchManufacturer(m.Name));
        browser.SelectedNode = Pick(FixturesControlDisplayMode.Lights, n => n.Name.Contains("RGB", StringComparison.OrdinalIgnoreCase));
        var mode = Pick(FixturesControlDisplayMode.Modes, _ => true);
        // The cached fixture for the chosen mode, with a fresh id, as each dropped instance gets.
        var record = FixturesViewModel.GetFixtureFromCache(mode.Id)!.Record with { Id = Guid.NewGuid() };
        // The shipped library's 8-bit channels keep their own type (a fine byte is no intensity, so
        // the master would pass it by).
        Assert.DoesNotContain(record.Channels, c => c.Metadata.Function.IsFineVariant());
        // Patched at universe 1 channel 9. The grid's cells count from zero, so the fixture starts
        // at cell 8.
        await fixtures.AddFinalFixtureAsync(record, 9, global::Avalonia.Media.Colors.Red);
        Frame();

        // In the show's fixture store, in the channel grid's cells, as one fader per channel; its
        // span drawn over the cells the grid lays those channels out on.
        void AssertPatched()
        {
            Assert.Equal(record.Id, store.GetFixtureAtAddress(1, 9)?.Id);
            var presenter = Assert.Single(fixtures.UniverseFixtures);
            // One fader a channel, and the virtual dimmer's (no address) of an RGB fixture with no dimmer.
            Assert.True(record.HasVirtualDimmer);
            // For N channels the faders read addresses 9 to 8 + N, then −1 for the virtual dimmer,
            // which has no address.
            Assert.Equal(Enumerable.Range(9, record.ChannelCount).Append(-1), presenter.Faders.Select(f => f.DmxAddress));
            // Mapping cells 8 to 7 + N carry the fixture's id, and cell 8 + N, the one just past
            // it, carries none.
            Assert.All(fixtures.Mappings.Skip(8).Take(record.ChannelCount + 1), (m, i) => Assert.Equal(i < record.ChannelCount ? record.Id : null, m.MappedFixtureId));
            Dispatcher.UIThread.RunJobs();
            var span = Assert.Single(overlay.CurrentSpans);
            Assert.Equal((8, record.ChannelCount), (span.FirstCell, span.ChannelCount));
            // For each cell, the point (21, 21) inside it is hit-tested on the overlay and has to
            // return that cell's channel index.
            for (var i = 8; i < 8 + record.ChannelCount; i++)
                Assert.Equal(i, overlay.GetChannelAtPoint(cells.TryGetElement(i)!.TranslatePoint(new(21, 21), overlay)!.Value));
        }
        void AssertGone()
        {
            Assert.Empty(store.GetAllFixtures());
            Assert.Empty(fixtures.UniverseFixtures);
            Assert.All(fixtures.Mappings.Skip(8).Take(record.ChannelCount), m => Assert.Null(m.MappedFixtureId));
            Dispatcher.UIThread.RunJobs();
            Assert.Empty(overlay.CurrentSpans);
        }
        // More than one channel, so the span and address checks cover several cells.
        Assert.True(record.ChannelCount > 1);
        AssertPatched();
        // The fresh patch is the one selected fixture.
        Assert.Same(fixtures.UniverseFixtures.Single(), Assert.Single(fixtures.SelectedFixtures));

        await main.Undo();
        // Cell 8 clearing marks the undo as done; AssertGone then checks everything else.
        Until(() => fixtures.Mappings[8].MappedFixtureId is null);
        AssertGone();
        await main.Redo();
        Until(() => fixtures.Mappings[8].MappedFixtureId is not null);
        AssertPatched();

        // The Delete key's command takes the selected fixture out; undo puts it back.
        fixtures.ApplyFixtureSelection([record.Id]);
        CommandExecutor.ExecuteCommand(fixtures.DeleteFixtureCommand);
        Until(() => store.GetAllFixtures().Count == 0 && fixtures.Mappings[8].MappedFixtureId is null);
        AssertGone();
        await main.Undo();
        Until(() => fixtures.Mappings[8].MappedFixtureId is not null);
        AssertPatched();
    }

    [AvaloniaFact]
    public async Task LibraryModeRowsStar_MakesTheModeAFavourite_KeptInThePreferences()
    {
        var main = ProgramServices.OpenMain();
        var fixtures = Assert.IsType<FixturesViewModel>(main.FixturesViewModel);
        var page = new FixturesUserControl { DataContext = fixtures };
        // The Favourites panel's rows read converters as static resources, which App.xaml gives.
        if (!Application.Current!.TryGetResource("LockedToOpacityConverter", null, out _))
            Application.Current.Resources.MergedDictionaries.Add((IResourceProvider)AvaloniaXamlLoader.Load(new Uri("avares://RALBENOR/Styles/AppResources.axaml")));
        new Window { Width = 1400, Height = 900, Content = page }.Show();
        CommandExecutor.ExecuteCommand(fixtures.ShowChannelViewCommand);
        // ProgramServices.Until returns the value once it is non-null: here the browser panel,
        // whose node list is then taken.
        var rows = (await ProgramServices.Until(() => page.GetVisualDescendants().OfType<FixtureBrowserPanel>().FirstOrDefault())).FindControl<ListBox>("NodesListBox")!;

        // The fixture library walked to the generic RGB LED Par's modes.
        var browser = fixtures.NodeBrowserProvider;
        CommandExecutor.ExecuteCommand(browser.UpdateBindingsCommand);
        // Returns the node with the given name, or the first node when name is null, once the
        // browser is at that level.
        Task<Node> Pick(FixturesControlDisplayMode step, string? name) => ProgramServices.Until(() => browser.CurrentDisplayMode == step
            ? browser.FixtureBrowser?.Nodes.FirstOrDefault(n => name is null || n.Name == name) : null);
        browser.SelectedNode = await Pick(FixturesControlDisplayMode.Manufactures, "Generic");
        browser.SelectedNode = await Pick(FixturesControlDisplayMode.Lights, "RGB LED Par");
        var mode = await Pick(FixturesControlDisplayMode.Modes, null);

        // Its row's star pressed: the mode is a favourite, in the Favourites panel's list and the
        // preferences file, and its star is the filled one.
        var star = await ProgramServices.Until(() => rows.ContainerFromItem(mode)?.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == "SetFavouriteButton"));
        Assert.True(star.IsEffectivelyVisible);
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(star)).Invoke();
        Assert.True(mode.IsFavourite);
        var favourite = Assert.Single(fixtures.Favourites);
        Assert.Equal(("RGB LED Par", mode.Name), (favourite.FixtureName, favourite.Mode));
        // Read back from the preferences file on disk, not from the view model.
        Assert.Contains(SettingsFileService.Load<Preferences>(AppConstraints.PreferencesPath).Favourites, f => (f.FixtureName, f.Mode) == ("RGB LED Par", mode.Name));
        Dispatcher.UIThread.RunJobs();
        // Of the star's icons, the one shown is the filled star.
        Assert.Equal("fa-solid fa-star", star.GetVisualDescendants().OfType<Projektanker.Icons.Avalonia.Icon>().Single(i => i.IsVisible).Value);

        // The program started again on the same preferences: the mode is in the Favourites list and
        // its library row starred; removed from the list, the row's star clears.
        fixtures = Assert.IsType<FixturesViewModel>(ProgramServices.OpenMain().FixturesViewModel);
        favourite = Assert.Single(fixtures.Favourites);
        Assert.Equal(("RGB LED Par", mode.Name), (favourite.FixtureName, favourite.Mode));
        browser = fixtures.NodeBrowserProvider;
        CommandExecutor.ExecuteCommand(browser.UpdateBindingsCommand);
        browser.SelectedNode = await Pick(FixturesControlDisplayMode.Manufactures, "Generic");
        browser.SelectedNode = await Pick(FixturesControlDisplayMode.Lights, "RGB LED Par");
        // Looked up by name, since the new browser's nodes are new objects.
        mode = await Pick(FixturesControlDisplayMode.Modes, mode.Name);
        Assert.True(mode.IsFavourite);
        // Removing the entry from the favourites list clears the row's star and empties the saved
        // favourites.
        CommandExecutor.ExecuteCommand(fixtures.RemoveFromFavouritesCommand, favourite);
        Assert.False(mode.IsFavourite);
        Assert.Empty(SettingsFileService.Load<Preferences>(AppConstraints.PreferencesPath).Favourites);
    }
}
