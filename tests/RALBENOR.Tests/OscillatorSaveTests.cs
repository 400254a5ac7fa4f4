/*
 * Drives the main window headlessly to check oscillators made in Edit. OpenInEdit builds the
 * program's main view model, opens its first show, patches the requested number of dimmers, enters
 * Edit, selects every fixture and then shows a MainWindow without activating it. PickWaveOn clicks
 * one fader's slider thumb so that only that fader is selected, then sets the window's shape box,
 * which makes an oscillator for it. One test saves the show, loads it again and expects the
 * oscillator to be listed; the other selects rows in the oscillator list and expects the shape box
 * to follow without any oscillator changing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data.Models;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The window's oscillators in Edit: saved with the program, and the shape box following the selected one.</summary>
public partial class MainWindowJobsTests
{
    /// <summary>
    /// The first show open in Edit with dimmers patched, all selected by their headers, and the main window shown over it
    /// (unactivated: the activation handler reads what the program's start makes).
    /// </summary>
    private static async Task<(MainWindowViewModel Main, MainWindow MainWindow, IFaderViewModel[] Faders)> OpenInEdit(int dimmers)
    {
        var main = ProgramServices.OpenMain();
        // Assigned to the class's shared window, which OpenFirstShow receives and each test closes
        // at its end.
        window = new Window { Width = 400, Height = 300 };
        ProgramServices.OpenFirstShow(main, window);
        var faders = await ProgramServices.PatchDimmers(main, dimmers, Frame);
        CommandExecutor.ExecuteCommand(main.EnterEditCommand!);
        // Every presenter is clicked with Control held, as a multi-select click would be, so all
        // dimmers end up selected; Execute returns an observable, and subscribing to it is what
        // runs the command.
        foreach (var dimmer in App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values)
            dimmer.SelectionCommand.Execute(new FixtureClick(dimmer.FixtureId, global::Avalonia.Input.KeyModifiers.Control)).Subscribe();
        var mainWindow = new MainWindow { DataContext = main, Width = 1400, Height = 900, ShowActivated = false };
        mainWindow.Show();
        Frame();
        return (main, mainWindow, faders);
    }

    /// <summary>The fader selected by a click on its slider's thumb, then the wave shape picked in the window's shape box.</summary>
    private static void PickWaveOn(MainWindow mainWindow, IFaderViewModel fader, OscillationFunc wave)
    {
        // Finds the one slider bound to this fader and its single thumb; Single fails the test if
        // the template holds no thumb or several.
        var thumb = mainWindow.GetVisualDescendants().OfType<Slider>().First(s => s.DataContext == fader).GetVisualDescendants().OfType<global::Avalonia.Controls.Primitives.Thumb>().Single();
        thumb.BringIntoView();
        Frame();
        // Clicks at the thumb's centre, translated into window coordinates because MouseDown and
        // MouseUp take window points; the frame after BringIntoView makes the bounds current
        // first.
        var middle = thumb.TranslatePoint(new(thumb.Bounds.Width / 2, thumb.Bounds.Height / 2), mainWindow)!.Value;
        mainWindow.MouseDown(middle, global::Avalonia.Input.MouseButton.Left);
        mainWindow.MouseUp(middle, global::Avalonia.Input.MouseButton.Left);
        Frame();
        // The click must leave exactly this fader selected, replacing the select-all from
        // OpenInEdit, before the shape is set.
        Assert.Equal([fader], ((MainWindowViewModel)mainWindow.DataContext!).FixturesViewModel.SelectedFaders);
        // Sets the box as a user pick would; with a single fader selected, this is what makes that
        // fader's oscillator.
        mainWindow.FindControl<ComboBox>("OscillationType")!.SelectedItem = wave;
        Frame();
    }

    [AvaloniaFact]
    public async Task AnOscillatorMadeInEdit_IsSavedWithTheProgram_AndIsListedAfterTheShowIsLoadedAgain()
    {
        var (main, mainWindow, faders) = await OpenInEdit(1);
        PickWaveOn(mainWindow, faders[0], OscillationFunc.Square);
        Assert.Single(main.OscillationManager!.Oscillators);
        await StartedServicesTests.WithTheShowFolderPutBack(main, async () =>
        {
            CommandExecutor.ExecuteCommand(main.SaveCommand!);
            Frame();
            // The show already loaded is loaded again, so what the oscillator list holds
            // afterwards comes from the save; the list is awaited rather than read at once.
            main.ShowManager!.Load(main.ShowManager.LoadedShow!);
            var listed = await ProgramServices.Until(() => main.OscillationManager?.Oscillators.SingleOrDefault());
            Assert.Equal(OscillationFunc.Square, listed.Func);
            // The fader id comes back with the reload, so the oscillator still points at the first
            // dimmer.
            Assert.Equal([faders[0].Id], listed.FadersIds);
        });
        window.Close();
    }

    [AvaloniaFact]
    public async Task ARowSelectedInTheOscillatorList_ShowsItsShapeInTheShapeBox_AndChangesNoOscillator()
    {
        var (main, mainWindow, faders) = await OpenInEdit(2);
        PickWaveOn(mainWindow, faders[0], OscillationFunc.Square);
        PickWaveOn(mainWindow, faders[1], OscillationFunc.Sine);
        var list = mainWindow.FindControl<ListBox>("Oscillators")!;
        var box = mainWindow.FindControl<ComboBox>("OscillationType")!;
        // Row 0 is Square and row 1 Sine, the order in which the two picks made them.
        foreach (var (row, wave) in new[] { (0, OscillationFunc.Square), (1, OscillationFunc.Sine) })
        {
            list.SelectedIndex = row;
            Frame();
            Assert.Equal(wave, box.SelectedItem);
        }
        // Selecting rows only shows a shape in the box: both oscillators keep their shapes, so the
        // box's change wrote nothing back.
        Assert.Equal([OscillationFunc.Square, OscillationFunc.Sine], main.OscillationManager!.Oscillators.Select(o => o.Func));
        window.Close();
    }
}
