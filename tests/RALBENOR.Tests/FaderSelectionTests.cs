/*
 * Checks that a fader chosen by a real click on its slider thumb is the one later actions work on.
 * One test clicks the second dimmer's fader and picks a sine wave, then expects a single
 * oscillator that lists only that fader. The other selects the first fader, opens Set value from
 * the second fader's menu and expects only the second fader to change. Both tests use the shared
 * helpers and the static window of the main window jobs tests.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Dialogs;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>A fader picked by a click in its fixture panel is the one the oscillator and Set value act on.</summary>
public partial class MainWindowJobsTests
{
    /// <summary>A left click on the fader's slider thumb in its fixture panel.</summary>
    private static void ClickFader(MainWindow mainWindow, IFaderViewModel fader)
    {
        // Takes the first slider bound to the fader and its one thumb. BringIntoView and a frame
        // scroll the thumb into place, so that its translated middle point lands on it when the
        // mouse is pressed.
        var thumb = mainWindow.GetVisualDescendants().OfType<Slider>().First(s => s.DataContext == fader).GetVisualDescendants().OfType<global::Avalonia.Controls.Primitives.Thumb>().Single();
        thumb.BringIntoView();
        Frame();
        var middle = thumb.TranslatePoint(new(thumb.Bounds.Width / 2, thumb.Bounds.Height / 2), mainWindow)!.Value;
        mainWindow.MouseDown(middle, global::Avalonia.Input.MouseButton.Left);
        mainWindow.MouseUp(middle, global::Avalonia.Input.MouseButton.Left);
        Frame();
    }

    [AvaloniaFact]
    public async Task AFaderClickedOnAnUnselectedFixture_ThenAWaveShape_ListsAnOscillatorOnThatFader()
    {
        var (main, faders) = await OpenWithTwoDimmers();
        var mainWindow = ShowMainWindow(main);
        ClickFader(mainWindow, faders[1]);
        PickWave(mainWindow, RALBENOR.Data.Models.OscillationFunc.Sine);
        var listed = Assert.Single(mainWindow.FindControl<ListBox>("Oscillators")!.Items.Cast<IOscillatorViewModel>());
        Assert.Equal([faders[1].Id], listed.FadersIds);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SetValueInTheMenuOfAFaderOfAnUnselectedFixture_SetsThatFaderAlone()
    {
        var (main, faders) = await OpenWithTwoDimmers();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        var mainWindow = ShowWindowWithTheFirstDimmersFaderSelected(main, faders[0]);
        ChooseInFadersMenu(mainWindow, faders[1], "Fader.Menu.SetValue");
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as InputFaderValueDialog);
        Assert.Equal([faders[1]], dialog.ViewModel!.SelectedFaders);
        dialog.ViewModel.FaderValue = 80;
        Press(dialog.FindControl<RalbenorButton>("OkButton")!);
        // The dialog's 80 is compared with the raw value. With ShowPercent on, 80 percent becomes
        // 80 * 255 / 100 = 204 in integer arithmetic; with it off, the value stays 80.
        await ProgramServices.Until(() => (int)faders[1].UserValue == (faders[1].ShowPercent ? 80 * 255 / 100 : 80) ? faders[1] : null);
        Assert.Equal(0, faders[0].UserValue);
        owner.Close();
        window.Close();
    }
}
