/*
 * Exercises the faders page's work through the main window view model and, in most tests, a
 * headless main window. The tests cover edit-mode drags and undo, lock and invert, percent
 * display, the groups list, palette reordering, the intensity range, oscillators, fader menus and
 * the oscillator library. Every test starts from OpenWithTwoDimmers, which opens the first show in
 * a small window kept in the static field and patches two dimmers. Helpers then show the main
 * window, click, drag or press controls through automation peers, and pump frames after each step.
 * Each test closes the static window at its end, and tests that reach an output node dispose the
 * fixtures view model so its sender stops.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Mutations;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The faders page's jobs over the main window's view model, as its fixture panels and toggles reach them.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public partial class MainWindowJobsTests
{
    /// <summary>
    /// xUnit runs the tests of one class one after another, so a single static field serves them
    /// all; each test sets it through OpenWithTwoDimmers.
    /// </summary>
    private static Window window = null!;

    private static void Frame()
    {
        // Three rounds of jobs and render ticks, followed by a last round of jobs, give work
        // posted by one tick a further tick to lay out and draw.
        for (var i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The main view model with the first show open and two dimmers patched at channels 1 and 2, none selected.</summary>
    private static async Task<(MainWindowViewModel Main, IFaderViewModel[] Faders)> OpenWithTwoDimmers()
    {
        var main = ProgramServices.OpenMain();
        window = new Window { Width = 400, Height = 300 };
        ProgramServices.OpenFirstShow(main, window);
        // Frame is passed in so that patching can pump the UI while it waits for the dimmers to
        // appear.
        return (main, await ProgramServices.PatchDimmers(main, 2, Frame));
    }

    [AvaloniaFact]
    public async Task AFaderDraggedInEditMode_SetsTheShowsValue_AndUndoPutsTheFaderBack()
    {
        var (main, faders) = await OpenWithTwoDimmers();
        CommandExecutor.ExecuteCommand(main.EnterEditCommand!);
        Frame();
        // A drag as the window records it: one gesture around the slider's writes.
        var undoable = App.ServiceProvider.GetRequiredService<IUndoableDispatch>();
        undoable.BeginGesture();
        faders[1].UserValue = 120;
        faders[1].UserValue = 255;
        undoable.EndGesture();
        Frame();
        var store = App.ServiceProvider.GetRequiredService<IConfigurationStore>();
        // The store's active fader holds the last written value, 255.
        Assert.Equal(255, store.Current.ActiveFaders.Single(f => f.Id == faders[1].Id).Value);
        // Undo is awaited, and a frame then lets the fader view model pick up the store's restored
        // value.
        await main.Undo();
        Frame();
        Assert.Equal(0, store.Current.ActiveFaders.Single(f => f.Id == faders[1].Id).Value);
        Assert.Equal(0, faders[1].UserValue);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LockAndInvertToggles_ActOnTheFadersOfTheFixtureSelectedByItsHeader()
    {
        var (main, faders) = await OpenWithTwoDimmers();
        // The header's click goes to the selection.
        var first = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.Single(p => p.FixtureName == "Dimmer 1");
        first.SelectionCommand.Execute(new FixtureClick(first.FixtureId, global::Avalonia.Input.KeyModifiers.None)).Subscribe();
        Frame();
        // Each toggle is flipped through its automation peer, as a click would flip it.
        foreach (var toggle in new[] { ToggleInstance.IsLocked, ToggleInstance.Invert })
            ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(main.Toggles[toggle])).Toggle();
        Frame();
        // Only the first dimmer's fader becomes locked and inverted; the second fader stays as it
        // was.
        Assert.Equal((true, true, false, false), (faders[0].IsLocked, faders[0].Inverted, faders[1].IsLocked, faders[1].Inverted));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ShowPercentOnTheFadersToolbar_ShowsTheFadersValueInPercent()
    {
        var (main, faders) = await OpenWithTwoDimmers();
        var mainWindow = ShowMainWindow(main);
        ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(mainWindow.GetVisualDescendants().OfType<Control>()
            .Single(c => AutomationProperties.GetAutomationId(c) == "Faders.ShowPercent"))).Toggle();
        // The percent toggle was found by its automation id and flipped through its peer; a frame
        // lets the labels redraw.
        Frame();
        // The fader at 0 reads 0 in percent (it read 0).
        Assert.Contains(mainWindow.GetVisualDescendants().OfType<TextBlock>(), t => t.DataContext == faders[0] && t.Text == 0.0.ToString("P0"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AGroupsRowClickedInTheWindowsGroupList_SelectsTheGroupsFixtures()
    {
        var (main, _) = await OpenWithTwoDimmers();
        var presenters = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>();
        var second = presenters.Presenters.Values.Single(p => p.FixtureName == "Dimmer 2").FixtureId;
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        fixtures.ApplyFixtureSelection([second]);
        // A group is made from the current selection. The second dimmer is selected, a new group
        // is created as the last list item and renamed Second, and the selection is then cleared
        // so that the click has to bring it back.
        main.GroupsPanel.NewCommand.Execute().Subscribe();
        ((FixturesLogicalGroupViewModel)main.GroupsPanel.ListItems.Last()).CommitRenameCommand.Execute("Second").Subscribe();
        fixtures.ApplyFixtureSelection([]);
        // Shown unactivated: the window's activation handler reads the view model the program's start makes.
        var mainWindow = new MainWindow { DataContext = main, Width = 1400, Height = 900, ShowActivated = false };
        mainWindow.Show();
        Frame();
        // The row is found by its text and pressed at its middle in window coordinates, with a
        // down and an up as in a click.
        var row = mainWindow.GetVisualDescendants().OfType<RalbenorGroupItem>().Single(r => r.Text == "Second");
        var middle = row.TranslatePoint(new(row.Bounds.Width / 2, row.Bounds.Height / 2), mainWindow)!.Value;
        mainWindow.MouseDown(middle, global::Avalonia.Input.MouseButton.Left);
        mainWindow.MouseUp(middle, global::Avalonia.Input.MouseButton.Left);
        Frame();
        // Clicking the row selects exactly the group's one fixture.
        Assert.Equal([second], presenters.SelectedFixtureIds);
        window.Close();
    }

    /// <summary>The main window over the view model, shown unactivated (its activation handler reads the view model the program's start makes).</summary>
    private static MainWindow ShowMainWindow(MainWindowViewModel main)
    {
        var mainWindow = new MainWindow { DataContext = main, Width = 1400, Height = 900, ShowActivated = false };
        // The tiles' and selected rows' backgrounds, as the app's resources give them: a press hits a row where it is drawn.
        foreach (var brush in new[] { "Surface.Dark.Brush", "Surface.Active.Brush" })
            mainWindow.Resources[brush] = global::Avalonia.Media.Brushes.DimGray;
        mainWindow.Show();
        Frame();
        return mainWindow;
    }

    /// <summary>A left-button drag in the window from the middle of one row to the middle of another.</summary>
    private static void Drag(Window window, Control from, Control onto)
    {
        // Middle maps a control's centre into the given window's coordinates.
        Point Middle(Control c) => c.TranslatePoint(new(c.Bounds.Width / 2, c.Bounds.Height / 2), window)!.Value;
        var (start, end) = (Middle(from), Middle(onto));
        window.MouseDown(start, global::Avalonia.Input.MouseButton.Left);
        // The move is split into four steps with a frame between each, so drag handlers see a
        // moving pointer before the release. From y 100 to y 20, the pointer visits 80, 60, 40 and
        // 20.
        for (var step = 1; step <= 4; step++)
        {
            window.MouseMove(start + (end - start) * step / 4, global::Avalonia.Input.RawInputModifiers.LeftMouseButton);
            Frame();
        }
        window.MouseUp(end, global::Avalonia.Input.MouseButton.Left);
        Frame();
    }

    [AvaloniaFact]
    public async Task AGroupRowDraggedAboveTheFirstInTheWindowsGroupList_MovesTheStoredGroup_ButNotWhenReleasedOutsideTheList()
    {
        var (main, _) = await OpenWithTwoDimmers();
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        // Groups are made from a selection, so one fixture stays selected while the three groups
        // are created, and the selection is cleared before the window is shown.
        fixtures.ApplyFixtureSelection([App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.First().FixtureId]);
        foreach (var name in new[] { "Stage Left", "Back", "Par" })
        {
            main.GroupsPanel.NewCommand.Execute().Subscribe();
            ((FixturesLogicalGroupViewModel)main.GroupsPanel.ListItems.Last()).CommitRenameCommand.Execute(name).Subscribe();
            // A frame after each creation lets the group list take in the new group before the
            // next one is made.
            Frame();
        }
        fixtures.ApplyFixtureSelection([]);
        var mainWindow = ShowMainWindow(main);
        RalbenorGroupItem Row(string name) => mainWindow.GetVisualDescendants().OfType<RalbenorGroupItem>().Single(r => r.Text == name);
        // Dragging Par onto Stage Left puts Par first in the store's order and moves the others
        // down.
        Drag(mainWindow, Row("Par"), Row("Stage Left"));
        var store = App.ServiceProvider.GetRequiredService<IFixtureStore>();
        Assert.Equal(["Par", "Stage Left", "Back"], store.GetAllGroups().Select(g => g.Name));
        // The drag changes no selection and leaves the toolbar item at the head of the panel's
        // list.
        Assert.Empty(App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().SelectedFixtureIds);
        Assert.IsType<GroupsToolbarItem>(main.GroupsPanel.ListItems[0]);
        // Released outside the list (over the palettes below it), a drag moves nothing.
        Drag(mainWindow, Row("Par"), mainWindow.FindControl<ListBox>("PaletteTiles")!);
        Assert.Equal(["Par", "Stage Left", "Back"], store.GetAllGroups().Select(g => g.Name));
        window.Close();
    }

    [AvaloniaFact]
    public async Task APaletteTileDraggedBeforeTheFirstInTheWindowsPaletteList_MovesTheStoredPalette()
    {
        var (main, _) = await OpenWithTwoDimmers();
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        fixtures.ApplyFixtureSelection([App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.First().FixtureId]);
        var palettes = App.ServiceProvider.GetRequiredService<IPaletteService>();
        // Two palettes are saved for the intensity category, Magenta first and then Lime.
        palettes.Save("Magenta", [AttributeCategory.Intensity]);
        palettes.Save("Lime", [AttributeCategory.Intensity]);
        var mainWindow = ShowMainWindow(main);
        var tiles = mainWindow.GetVisualDescendants().OfType<RalbenorPaletteItem>().ToList();
        // Dropping Lime onto Magenta puts Lime first; the stored palettes are compared in Position
        // order.
        Drag(mainWindow, tiles.Single(t => t.Text == "Lime"), tiles.Single(t => t.Text == "Magenta"));
        var store = App.ServiceProvider.GetRequiredService<IConfigurationStore>();
        Assert.Equal(["Lime", "Magenta"], store.Current.Palettes.OrderBy(p => p.Position).Select(p => p.Name));
        window.Close();
    }

    [AvaloniaFact]
    public async Task AGroupsEditFixtures_ListsTheStageSelection_AndAStageRowClickedJoinsTheGroup()
    {
        var (main, _) = await OpenWithTwoDimmers();
        var presenters = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>();
        var (first, second) = (presenters.Presenters.Values.Single(p => p.FixtureName == "Dimmer 1").FixtureId,
            presenters.Presenters.Values.Single(p => p.FixtureName == "Dimmer 2").FixtureId);
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        // Front is made from the first dimmer, and the selection then moves to the second dimmer,
        // which the editor's stage rows list.
        fixtures.ApplyFixtureSelection([first]);
        main.GroupsPanel.NewCommand.Execute().Subscribe();
        ((FixturesLogicalGroupViewModel)main.GroupsPanel.ListItems.Last()).CommitRenameCommand.Execute("Front").Subscribe();
        fixtures.ApplyFixtureSelection([second]);
        var mainWindow = new MainWindow { DataContext = main, Width = 1400, Height = 900, ShowActivated = false };
        mainWindow.Show();
        Frame();
        // The row's menu item "Edit fixtures", then the stage row of the selected dimmer.
        var row = mainWindow.GetVisualDescendants().OfType<RalbenorGroupItem>().Single(r => r.Text == "Front");
        // The Edit fixtures item is found by matching its header to the row's own
        // EditFixturesText, and its Click event is raised directly.
        row.ContextMenu!.Items.OfType<MenuItem>().Single(m => (string?)m.Header == row.EditFixturesText)
            .RaiseEvent(new global::Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        Frame();
        // The editor card sits in a popup, which has its own top level. The press point is
        // therefore taken relative to that top level and sent there, not to the window.
        var card = mainWindow.FindControl<global::Avalonia.Controls.Primitives.Popup>("GroupMembersPopup")!.Child!;
        var stageRow = card.GetVisualDescendants().OfType<Button>().Single(b => (b.DataContext as GroupMemberRow)?.FixtureId == second);
        var popupRoot = TopLevel.GetTopLevel(stageRow)!;
        var middle = stageRow.TranslatePoint(new(stageRow.Bounds.Width / 2, stageRow.Bounds.Height / 2), popupRoot)!.Value;
        popupRoot.MouseDown(middle, global::Avalonia.Input.MouseButton.Left);
        popupRoot.MouseUp(middle, global::Avalonia.Input.MouseButton.Left);
        Frame();
        // Both id lists are sorted before comparing, so only membership is checked, not order.
        Assert.Equal(new[] { first, second }.Order(), main.GroupsPanel.ShownGroups.Single(g => g.Name == "Front").Fixtures.Order());
        window.Close();
    }

    [AvaloniaFact]
    public async Task AStageRowThatJoinedTheGroup_ShowsAsAMemberOnceTheStageIsDeselected()
    {
        var (main, _) = await OpenWithTwoDimmers();
        var presenters = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>();
        var (first, second) = (presenters.Presenters.Values.Single(p => p.FixtureName == "Dimmer 1").FixtureId,
            presenters.Presenters.Values.Single(p => p.FixtureName == "Dimmer 2").FixtureId);
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        fixtures.ApplyFixtureSelection([first]);
        main.GroupsPanel.NewCommand.Execute().Subscribe();
        ((FixturesLogicalGroupViewModel)main.GroupsPanel.ListItems.Last()).CommitRenameCommand.Execute("Front").Subscribe();
        fixtures.ApplyFixtureSelection([second]);
        var group = main.GroupsPanel.ShownGroups.Single(g => g.Name == "Front");
        // Here the group editor is opened and toggled through its view model, with no window
        // shown.
        var editor = main.GroupsPanel.Editor;
        editor.Open(group);
        Frame();
        // The stage row for the second dimmer is toggled into the group while that dimmer is still
        // selected.
        editor.ToggleCommand.Execute(editor.StageRows.Single(r => r.FixtureId == second)).Subscribe();
        Frame();
        // With the selection cleared, the member rows are expected to list both dimmers, first and
        // then second.
        fixtures.ApplyFixtureSelection([]);
        Frame();
        Assert.Equal([first, second], editor.MemberRows.Select(r => r.FixtureId));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SelectingAFixture_ShowsTheIntensityRow_AndItsRangeMovesTheDimmer()
    {
        var (main, faders) = await OpenWithTwoDimmers();
        // Single asserts there is exactly one range attribute, the intensity row, for two dimmers.
        var intensity = main.FaderAttributeViewModel.RangeAttributes.Single();
        var second = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.Single(p => p.FixtureName == "Dimmer 2");
        second.SelectionCommand.Execute(new FixtureClick(second.FixtureId, global::Avalonia.Input.KeyModifiers.None)).Subscribe();
        Frame();
        // The row becomes available once a fixture is selected.
        Assert.True(intensity.IsAvailable);
        // The fader's thumb, bound as the fixture panel binds it.
        var thumb = new Slider { Maximum = 255, DataContext = faders[1] };
        thumb.Bind(Slider.ValueProperty, new global::Avalonia.Data.Binding(nameof(IFaderViewModel.UserValue)));
        // A range of 100 to 100 percent sets the selected second dimmer to 255; the unselected
        // first dimmer stays at 0.
        intensity.PercentRange = new(100, 100);
        Frame();
        Assert.Equal((0, 255, 255), (faders[0].UserValue, faders[1].UserValue, thumb.Value));
        window.Close();
    }

    /// <summary>
    /// The window shown over the main view model (unactivated: the activation handler reads what the program's start makes),
    /// the first dimmer selected by its header and its fader by a click on its slider's thumb in the fixture panel.
    /// </summary>
    private static MainWindow ShowWindowWithTheFirstDimmersFaderSelected(MainWindowViewModel main, IFaderViewModel fader)
    {
        // The first dimmer is selected by its header before the window is shown, and the given
        // fader's thumb is then clicked in the fixture panel.
        var first = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.Single(p => p.FixtureName == "Dimmer 1");
        first.SelectionCommand.Execute(new FixtureClick(first.FixtureId, global::Avalonia.Input.KeyModifiers.None)).Subscribe();
        var mainWindow = new MainWindow { DataContext = main, Width = 1400, Height = 900, ShowActivated = false };
        mainWindow.Show();
        Frame();
        var thumb = mainWindow.GetVisualDescendants().OfType<Slider>().First(s => s.DataContext == fader).GetVisualDescendants().OfType<global::Avalonia.Controls.Primitives.Thumb>().Single();
        thumb.BringIntoView();
        Frame();
        var middle = thumb.TranslatePoint(new(thumb.Bounds.Width / 2, thumb.Bounds.Height / 2), mainWindow)!.Value;
        mainWindow.MouseDown(middle, global::Avalonia.Input.MouseButton.Left);
        mainWindow.MouseUp(middle, global::Avalonia.Input.MouseButton.Left);
        Frame();
        // The click must leave exactly that fader selected in the fixtures view model.
        Assert.Equal([fader], main.FixturesViewModel.SelectedFaders);
        return mainWindow;
    }

    /// <summary>Opens the fader's menu in its fixture panel, as a right click opens it, and clicks the item.</summary>
    private static void ChooseInFadersMenu(MainWindow mainWindow, IFaderViewModel fader, string item)
    {
        // Takes the first control bound to the fader that has a context menu, and opens the menu
        // against that control so its items can be found by automation id.
        var control = mainWindow.GetVisualDescendants().OfType<Control>().First(c => c.DataContext == fader && c.ContextMenu is not null);
        control.ContextMenu!.Open(control);
        Frame();
        var menuItem = control.ContextMenu.Items.OfType<MenuItem>().Single(i => AutomationProperties.GetAutomationId(i) == item);
        // The item is asserted to be enabled before its Click event is raised directly.
        Assert.True(menuItem.IsEffectivelyEnabled);
        menuItem.RaiseEvent(new global::Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // The menu is closed after the click so it does not stay open for the next step.
        control.ContextMenu.Close();
        Frame();
    }

    /// <summary>Picks a wave shape in the window's oscillator area.</summary>
    private static void PickWave(MainWindow mainWindow, RALBENOR.Data.Models.OscillationFunc wave)
    {
        // Setting the combo box's selected item acts as a pick from its drop-down.
        mainWindow.FindControl<ComboBox>("OscillationType")!.SelectedItem = wave;
        Frame();
    }

    [AvaloniaFact]
    public async Task AWaveShapePickedWithAFaderSelected_ListsAnOscillatorOnIt_AndTheNodesValueMoves()
    {
        // The node is a socket the test reads Art-Net packets from; using disposes it when the
        // test ends.
        using var node = StartedServicesTests.Node();
        var (main, faders) = await OpenWithTwoDimmers();
        // The merge is initialised and the node is bound through the started services before the
        // wave is picked, so the oscillator's output reaches the node.
        EarlyStartup.InitializeMerge(App.ServiceProvider);
        await StartedServicesTests.BindNode(node, main, App.ServiceProvider.GetRequiredService<ViewModelServices>());
        var mainWindow = ShowWindowWithTheFirstDimmersFaderSelected(main, faders[0]);
        PickWave(mainWindow, RALBENOR.Data.Models.OscillationFunc.Sine);
        var listed = Assert.Single(mainWindow.FindControl<ListBox>("Oscillators")!.Items.Cast<IOscillatorViewModel>());
        Assert.Equal([faders[0].Id], listed.FadersIds);
        // The node gets the first channel at several values over time.
        var seen = new HashSet<byte>();
        // Each packet read into the buffer is parsed as if sent from loopback port 6454, the
        // Art-Net port.
        var buffer = new byte[1500];
        await ProgramServices.Until(() =>
        {
            // Each round drains every waiting packet, keeping the first DMX channel's value from
            // Dmx packets only, and then pumps a frame. The wait ends once three distinct values
            // have been seen.
            while (node.Available > 0)
            {
                var n = node.Receive(buffer);
                if (ArtNetPacketRef.TryParse(buffer.AsSpan(0, n), new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 6454), out var packet) && packet.OpCode == ArtNetOpCodeFlags.Dmx)
                    seen.Add(packet.DmxData[0]);
            }
            Frame();
            return seen.Count >= 3 ? seen : null;
        });
        // The sender stops, as on exit, so no later test's node gets the oscillator's frames.
        main.FixturesViewModel.Dispose();
        window.Close();
    }

    [AvaloniaFact]
    public async Task AFadersMenu_AddToOscillator_PutsItsFaderIntoTheSelectedOscillator()
    {
        var (main, faders) = await OpenWithTwoDimmers();
        var mainWindow = ShowWindowWithTheFirstDimmersFaderSelected(main, faders[0]);
        PickWave(mainWindow, RALBENOR.Data.Models.OscillationFunc.Sine);
        ChooseInFadersMenu(mainWindow, faders[1], "Fader.Menu.AddToOscillator");
        // The menu's Add to oscillator puts the second fader after the first in the oscillator
        // that the wave pick created.
        Assert.Equal([faders[0].Id, faders[1].Id], main.OscillationManager!.Selected.FadersIds);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnOscillatorAddedToTheLibrary_IsListedInFxLooks_AndApplyPutsItOnAnotherSelection()
    {
        var (main, faders) = await OpenWithTwoDimmers();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        var mainWindow = ShowWindowWithTheFirstDimmersFaderSelected(main, faders[0]);
        PickWave(mainWindow, RALBENOR.Data.Models.OscillationFunc.Square);
        // Phase 25 is set so that the library entry's phase can be checked when it is applied.
        main.OscillationManager!.Selected.Phase = 25;
        Press(mainWindow.FindControl<RalbenorButton>("OscToLibrary")!);
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as RALBENOR.Dialogs.InputDialog);
        Frame();
        // A fresh GUID in the name keeps this entry apart from any entries other runs left in the
        // library.
        var name = $"Wave {Guid.NewGuid():N}";
        dialog.GetVisualDescendants().OfType<TextBox>().Single(t => AutomationProperties.GetAutomationId(t) == "Input.Text").Text = name;
        Press(dialog.GetVisualDescendants().OfType<Control>().Single(c => AutomationProperties.GetAutomationId(c) == "Input.Ok"));
        // The second dimmer's fader selected; the library, in Fx/Looks, lists the entry and applies it from its row.
        var second = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.Single(p => p.FixtureName == "Dimmer 2");
        second.SelectionCommand.Execute(new FixtureClick(second.FixtureId, global::Avalonia.Input.KeyModifiers.None)).Subscribe();
        Frame();
        // The second dimmer is selected by its header, and its fader's Select the same menu item
        // is chosen before the library entry is applied.
        ChooseInFadersMenu(mainWindow, faders[1], "Fader.Menu.SelectTheSame");
        // Pressing the TabFixtureSetting tab shows the oscillator library's list.
        Press(mainWindow.GetVisualDescendants().OfType<Control>().Single(c => c.Name == "TabFixtureSetting"));
        var library = mainWindow.FindControl<ListBox>("OscillatorLibrary")!;
        var entry = await ProgramServices.Until(() => library.Items.OfType<SelectableOscillatorInLibrary>().SingleOrDefault(e => e.Value!.Name == name));
        library.SelectedItem = entry;
        Frame();
        // Only the Apply control that is visible is pressed, because the automation id can appear
        // in more than one row's template.
        Press(library.GetVisualDescendants().OfType<Control>().Single(c => AutomationProperties.GetAutomationId(c) == "Oscillators.Library.Apply" && c.IsEffectivelyVisible));
        var applied = main.OscillationManager.Oscillators.Single(o => o.FadersIds.Contains(faders[1].Id));
        // The oscillator on the second fader must carry the square shape, the phase of 25 and the
        // library entry's name as its base name.
        Assert.Equal((RALBENOR.Data.Models.OscillationFunc.Square, 25d, name), (applied.Func, applied.Phase, applied.BaseName));
        ((RALBENOR.ViewModels.Controls.OscillationLibraryViewModel)main.OscillationLibrary).DeleteSelectedOscillationCommand.Execute(null);
        owner.Close();
        window.Close();
    }

    /// <summary>
    /// Presses a control through its automation peer and pumps a frame so the effects of its
    /// command show.
    /// </summary>
    private static void Press(Control button)
    {
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        Frame();
    }
}
