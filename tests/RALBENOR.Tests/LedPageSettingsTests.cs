/*
 * Drives the LED mapping page as shown in the window, through its controls and commands, and
 * checks the page view model, the configuration store and the saved show files. Each test opens
 * the page with ShowPage, or with InANewShowInEdit when it needs a fresh show, then waits with
 * Settle for the asynchronous updates it depends on. Each test closes the shared shown window at
 * its end. Tests that create shows delete their folders in a finally block, so a failing assertion
 * still leaves the show list as it was.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls.LedMapping;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The LED page's grid settings, fixture list and knob reset, through the page as the window shows it.</summary>
public partial class LedMappingPageTests
{
    /// <summary>
    /// Maps the strip's points so its first pixel is visible, then drags that pixel twice toward
    /// the same drop point: once with snapping on and once with it off.
    /// </summary>
    [AvaloniaFact]
    public async Task SnapToGrid_LandsADraggedPixelOnAGridPoint_AndOffLeavesItWhereItWasDropped()
    {
        var (main, page, view, _) = await ShowPage();
        await AddStripInEdit(main, page);
        page.SelectGroupCommand.Execute(Assert.Single(page.FixtureLogicalGroupsWithPoints));
        await Settle(() => page.IsMapUnmapEnabled);
        page.MapUnmapSelectedPointsCommand.Execute(null);
        var pixels = page.LedPixelStore;
        await Settle(() => pixels.Pixels[0].IsVisible);

        var editor = view.GetVisualDescendants().OfType<RALBENOR.Avalonia.Views.Controls.LedMapping>().Single();
        var snap = Find<CheckBox>(view, "Led.SnapToGrid").Single();
        var columns = (double)page.GridColumns;
        var rows = (double)page.GridRows;
        // The editor's canvas is its size less its edge padding; grid line i is i / columns of the whole editor.
        double CanvasWidth() => editor.Bounds.Width - 8;
        double CanvasHeight() => editor.Bounds.Height - 8;
        // Turns a pixel's normalised 0..1 position into window coordinates; for example, x = 0.5
        // on an editor 408 wide lands 200 px into the canvas.
        Point OnScreen(double x, double y) => editor.TranslatePoint(new Point(CanvasWidth() * x, CanvasHeight() * y), shown!)!.Value;
        // A count of grid lines counts as whole if it is within a thousandth of a line of an
        // integer.
        static bool Whole(double lines) => Math.Abs(lines - Math.Round(lines)) < 1e-3;
        // Turns a normalised position into a number of grid lines. For example, with an editor 408
        // wide, 8 columns and x = 0.51: 0.51 × 400 × 8 / 408 = 4.0, which is whole.
        bool OnGridPoint(float x, float y) =>
            Whole(x * CanvasWidth() * columns / editor.Bounds.Width) && Whole(y * CanvasHeight() * rows / editor.Bounds.Height);

        // A drag from the pixels to a little off the grid's crossing (1, 1).
        async Task Drag()
        {
            var from = OnScreen(pixels.Pixels[0].X, pixels.Pixels[0].Y);
            // The drop point is 6 and 5 px past crossing (1, 1). With 8 columns over 408 px, 6 px
            // is about 0.12 of a line, far outside Whole's tolerance, so an unsnapped drop stays
            // off the grid.
            var to = editor.TranslatePoint(new Point(editor.Bounds.Width / columns + 6, editor.Bounds.Height / rows + 5), shown!)!.Value;
            shown!.MouseDown(from, MouseButton.Left);
            // Eight equal moves, each followed by a settle, carry the pointer from the pixel to
            // the drop point.
            for (var step = 1; step <= 8; step++)
            {
                shown.MouseMove(from + (to - from) * step / 8, RawInputModifiers.LeftMouseButton);
                await Settle(() => true);
            }
            // Moves to exactly the drop point before releasing, so the pixel is dropped at the
            // computed spot.
            shown.MouseMove(to, RawInputModifiers.LeftMouseButton);
            shown.MouseUp(to, MouseButton.Left);
            await Settle(() => true);
        }

        // The page's box turns snapping on: the pixel lands on the crossing.
        snap.Command!.Execute(snap.CommandParameter);
        // The page's flag and the editor's flag are both awaited, so the drag does not start
        // before the editor itself snaps.
        await Settle(() => page.SnapToGrid && editor.IsSnapToGrid);
        Assert.True(snap.IsChecked);
        await Drag();
        // The message shows the pixel's coordinates if the assertion fails.
        Assert.True(OnGridPoint(pixels.Pixels[0].X, pixels.Pixels[0].Y), $"{pixels.Pixels[0].X}, {pixels.Pixels[0].Y}");

        // Off again: the same drag leaves the pixel where it was dropped, off the grid.
        snap.Command.Execute(snap.CommandParameter);
        // Only the editor's flag matters for the next drag, so only it is awaited.
        await Settle(() => !editor.IsSnapToGrid);
        await Drag();
        // The pixel still holds its snapped position from the first drag, so this assertion can
        // pass only if the second drop was left unsnapped.
        Assert.False(OnGridPoint(pixels.Pixels[0].X, pixels.Pixels[0].Y), $"{pixels.Pixels[0].X}, {pixels.Pixels[0].Y}");
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task AFixtureRowsDelete_TakesTheStripFromTheList_AndUndoBringsItBack()
    {
        var (main, page, view, _) = await ShowPage();
        await AddStripInEdit(main, page);
        // The show's own colour fixtures are listed too; the row is the one of the strip's first fixture.
        var fixture = main.FixtureManagerGroups[0].Fixtures.First();
        // Returns null once the row for this fixture id is gone, which is what the later waits
        // rely on.
        Grid? Row() => Find<Grid>(view, "Led.Fixture").SingleOrDefault(r => r.DataContext is RALBENOR.Models.LedMapping.LedFixtureCard c && c.Presenter.FixtureId == fixture);
        Guid[] Listed() => page.Fixtures.OfType<RALBENOR.Models.LedMapping.LedFixtureCard>().Select(c => c.Presenter.FixtureId).ToArray();
        await Settle(() => Row() is not null);
        // After the group is ungrouped, its fixtures are still listed.
        page.UngroupCommand.Execute(Assert.Single(page.FixtureLogicalGroupsWithPoints));
        // After ungrouping, the strip has no group left, so the fixture list below is the only
        // place the fixture still appears.
        await Settle(() => main.FixtureManagerGroups.Count == 0);
        Assert.NotNull(Row());

        // Deletes the fixture through the row's context menu, as a user would.
        await RunMenuItem(Row()!, "Led.Fixture.Menu.Delete");
        await Settle(() => Row() is null);
        Assert.Null(Row());
        // Checks the page's Fixtures collection as well as the view, so a row that was only hidden
        // would fail the test.
        Assert.DoesNotContain(fixture, Listed());

        // Undo restores both the row and the list entry.
        page.UndoCommand.Execute(null);
        await Settle(() => Row() is not null);
        Assert.Contains(fixture, Listed());
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task AFixtureMappedByItsRowsBox_IsLedMapped_SoHideLedMappedTakesItsFaderPanelAway_AndItsUntickBringsItBack()
    {
        var (main, page, view, _) = await ShowPage();
        await AddStripInEdit(main, page);
        var fixture = main.FixtureManagerGroups[0].Fixtures.First();
        // True while some layout row still holds a presenter for this fixture, meaning its fader
        // panel is shown.
        bool Panel() => main.FixtureLayoutService.Rows.SelectMany(r => r.Fixtures).OfType<RALBENOR.ViewModels.Show.FixturePresenter>().Any(p => p.FixtureId == fixture);
        CheckBox? Box() => Find<CheckBox>(view, "Led.Fixture.Visible").SingleOrDefault(b => b.DataContext is RALBENOR.Models.LedMapping.LedFixtureCard c && c.Presenter.FixtureId == fixture);
        await Settle(() => Box() is not null);
        // The switch is turned on before mapping. The panel stays until the fixture is LED-mapped,
        // which the settle on the next line confirms.
        main.HideLedMappedFixtures = true;
        await Settle(() => Panel());

        // The row's box maps the fixture; the page stamps it LED-mapped, so its panel goes, and is back with the switch off.
        Box()!.Command!.Execute(Box()!.CommandParameter);
        // Mapping through the row's box stamps the fixture as LED-mapped, so with the switch on
        // its panel goes.
        await Settle(() => !Panel());
        Assert.False(Panel());
        // The untick keeps the fixture's mapping with its points unmapped: no longer LED-mapped, its panel is back.
        Box()!.Command!.Execute(Box()!.CommandParameter);
        await Settle(() => Panel());
        // Reads the stored fixture itself, so the flag is checked at the source and not only
        // through the panel.
        Assert.False(App.ServiceProvider.GetRequiredService<RALBENOR.DependencyInjection.ViewModelServices>().FixtureStore.GetFixture(fixture)!.IsLedMapped);
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task AKnobsReset_PutsItsDefaultBack_InTheShowToo()
    {
        var (_, page, view, store) = await ShowPage();
        await TurnSpeed(view, page, store);
        // The Speed knob is found by its name's initial value.
        var speed = page.SceneParameters.Single(k => k.Value!.Name.InitialValue == "Speed").Value!;
        Assert.False(speed.IsAtDefaultValue);

        // The reset button belongs to the row whose wrapped knob is this exact Speed knob.
        var reset = Find<Button>(view, "Led.Parameter.Reset").Single(b => b.DataContext is RALBENOR.Data.ViewModels.SelectableItem<SceneKnobViewModel> k && k.Value == speed);
        reset.Command!.Execute(reset.CommandParameter);
        // Waits until the knob is back at its default and the store's active canvas carries the
        // same Speed value.
        await Settle(() => speed.IsAtDefaultValue && store.Current.ActiveCanvases[0].ContentStates
            .Any(c => c.Parameters.Any(p => p.Name == "Speed" && Equals(p.Value, speed.Value))));
        Assert.True(speed.IsAtDefaultValue);
        Assert.Equal(speed.DefaultValue, speed.Value);
        // The slider holds a double, so the default is converted before comparing.
        Assert.Equal(Convert.ToDouble(speed.DefaultValue), KnobSlider(view, page, "Speed")!.Value);
        shown!.Close();
    }

    /// <summary>A new show opened on the shown page, in Edit; its folder goes when the test ends.</summary>
    private static async Task<(MainWindowViewModel Main, LedMappingPageViewModel Page, RALBENOR.Pages.LedMappingPage View, RALBENOR.Data.Services.IConfigurationStore Store)> InANewShowInEdit(string name)
    {
        var opened = await ShowPage();
        var (main, page, _, _) = opened;
        // Adding the show also loads it. The wait then needs its name, an active canvas and that
        // scene's knobs before entering Edit.
        await main.ShowManager!.AddAsync(name);
        await Settle(() => main.ShowManager.LoadedShow?.Name == name && page.ActiveCanvas is not null && page.SceneParameters.Length > 0);
        CommandExecutor.ExecuteCommand(main.EnterEditCommand!);
        await Settle(() => main.IsInEditMode);
        return opened;
    }

    private static async Task Save(MainWindowViewModel main)
    {
        // Saving is complete once nothing is dirty any more.
        CommandExecutor.ExecuteCommand(main.SaveCommand!);
        await Settle(() => !main.IsAnyDirty);
    }

    [AvaloniaFact]
    public async Task GridRowsChangedAlone_ReachTheSavedShow()
    {
        try
        {
            var (main, _, view, store) = await InANewShowInEdit("Grid rows show");
            // Setting the value directly goes through the same binding a user edit would, which
            // marks the show unsaved.
            Find<NumericUpDown>(view, "Led.GridRows").Single().Value = 5;
            await Settle(() => store.Current.ActiveCanvases[0].GridRows == 5 && main.IsUnsavedPillVisible);

            await Save(main);
            // Reads the show back from storage, so the check covers the written file and not the
            // in-memory store.
            var saved = await App.ServiceProvider.GetRequiredService<RALBENOR.Utils.Interfaces.IStorageService>()
                .LoadShowStateAsync("Grid rows show", RALBENOR.Data.Logger.SerilogLogger.Instance, CancellationToken.None);
            // Looks at the first bank's first program's first canvas state; GridRows is unsigned,
            // hence 5u.
            Assert.Equal(5u, saved.Banks[0].Programs[0].CanvasStates[0].GridRows);
        }
        finally
        {
            shown!.Close();
            // The recursive delete runs even if an assertion failed.
            Directory.Delete(Path.Combine(RALBENOR.Data.AppConstraints.ShowsPath, "Grid rows show"), true);
        }
    }

    [AvaloniaFact]
    public async Task APreviewOpacitySaved_ShowsOnThePage_WhenTheShowIsOpenedAgain()
    {
        string[] names = ["Opacity show", "Opacity other show"];
        try
        {
            var (main, page, view, store) = await InANewShowInEdit(names[0]);
            var opacity = Find<Slider>(view, "Led.PreviewOpacity").Single();
            // The show keeps a scene of its own, so opening it again switches the page's scene.
            var tile = page.DefaultScenes[4];
            tile.SelectCommand.Execute(null);
            await Settle(() => store.Current.ActiveCanvases[0].SelectedContentName == tile.SceneDescription.Name);
            // 0.23 is saved on the first show.
            opacity.Value = 0.23;
            await Settle(() => store.Current.ActiveCanvases[0].PreviewOpacity == 0.23);
            await Save(main);

            // Another show saved at another opacity, and the first show opened again from its file.
            await main.ShowManager!.AddAsync(names[1]);
            await Settle(() => main.ShowManager.LoadedShow?.Name == names[1] && page.ActiveCanvas?.Id == store.Current.ActiveCanvases[0].Id);
            // The second show is saved at a different opacity, so reopening the first can only
            // show 0.23 if that value was read from its file.
            opacity.Value = 0.8;
            await Settle(() => store.Current.ActiveCanvases[0].PreviewOpacity == 0.8);
            await Save(main);
            // Selecting the first show reopens it from its saved state; the wait also requires the
            // page to take the saved opacity.
            main.ShowManager.Select(names[0]);
            await Settle(() => main.ShowManager.LoadedShow?.Name == names[0] && page.PreviewOpacity == 0.23);
            Assert.Equal(0.23, opacity.Value);
        }
        finally
        {
            shown!.Close();
            // Both shows' folders are deleted.
            foreach (var name in names)
                Directory.Delete(Path.Combine(RALBENOR.Data.AppConstraints.ShowsPath, name), true);
        }
    }
}
