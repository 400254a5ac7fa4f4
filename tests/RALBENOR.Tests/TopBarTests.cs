using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The top bar's edit and save pills and the Programs page's tap tempo, as the main window shows them.</summary>
public partial class MainWindowJobsTests
{
    /// <summary>The main window over a new show with two dimmers patched and saved, shown unactivated (its activation handler reads what the program's start makes).</summary>
    private static async Task<(MainWindowViewModel Main, IFaderViewModel[] Faders, MainWindow MainWindow)> OpenWindowWithTwoDimmers()
    {
        var main = ProgramServices.OpenMain();
        window = new Window { Width = 400, Height = 300 };
        ProgramServices.OpenFirstShow(main, window);
        // A show of its own, which Close deletes: the other tests open the first listed show as it was.
        await main.ShowManager!.AddAsync(ShowName);
        await ProgramServices.Until(() => main.ShowManager.LoadedShow?.Name == ShowName ? main : null);
        Frame();
        var faders = await ProgramServices.PatchDimmers(main, 2, Frame);
        // The patch saved, so that Edit's changes are the faders' alone.
        await main.SaveState();
        var mainWindow = new MainWindow { DataContext = main, Width = 1400, Height = 900, ShowActivated = false };
        mainWindow.Show();
        Frame();
        return (main, faders, mainWindow);
    }

    private const string ShowName = "Top bar";

    private static void Close()
    {
        window.Close();
        Directory.Delete(Path.Combine(AppConstraints.ShowsPath, ShowName), true);
    }

    private static Control Find(MainWindow mainWindow, string id) =>
        mainWindow.GetVisualDescendants().OfType<Control>().Single(c => AutomationProperties.GetAutomationId(c) == id || c.Name == id);

    /// <summary>A fader dragged as the window records it: one gesture around the slider's write.</summary>
    private static void Drag(IFaderViewModel fader, int value)
    {
        var undoable = App.ServiceProvider.GetRequiredService<IUndoableDispatch>();
        undoable.BeginGesture();
        fader.UserValue = value;
        undoable.EndGesture();
        Frame();
    }

    [AvaloniaFact]
    public async Task FadersMovedInEdit_ThePillCountsEachChange_AndDiscardAllRevertsThemAndHidesThePill()
    {
        var (main, faders, mainWindow) = await OpenWindowWithTwoDimmers();
        try
        {
            Press(Find(mainWindow, "EditModeButton"));
            var pill = Find(mainWindow, "Unsaved.Pill");
            string PillText() => pill.GetVisualDescendants().OfType<TextBlock>().First().Text!;
            Drag(faders[0], 200);
            await ProgramServices.Until(() => pill.IsEffectivelyVisible ? pill : null);
            Assert.Equal(string.Format(main.FindLocalizedStringOrReturnTheKey("LiveEditUnsavedChanges_One"), 1), PillText());
            Drag(faders[1], 90);
            await ProgramServices.Until(() => PillText() == string.Format(main.FindLocalizedStringOrReturnTheKey("LiveEditUnsavedChanges_Many"), 2) ? pill : null);
            Press(Find(mainWindow, "Edit.DiscardAll"));
            await ProgramServices.Until(() => pill.IsEffectivelyVisible ? null : pill);
            Assert.Equal((0, 0, true), (faders[0].UserValue, faders[1].UserValue, main.IsInEditMode));
        }
        finally
        {
            Close();
        }
    }

    [AvaloniaFact]
    public async Task ASaveThatFails_ShowsTheFailedPillWithItsReason_RetrySavesOnceTheFolderIsBack_AndCloseHidesIt()
    {
        var (main, faders, mainWindow) = await OpenWindowWithTwoDimmers();
        Press(Find(mainWindow, "EditModeButton"));
        Drag(faders[0], 200);
        // The show's folder replaced by a file: the save can't write into it.
        var folder = Path.Combine(AppConstraints.ShowsPath, main.ShowManager!.LoadedShow!.Name);
        var aside = folder + ".aside";
        Directory.Move(folder, aside);
        File.WriteAllText(folder, "");
        try
        {
            CommandExecutor.ExecuteCommand(main.SaveCommand!);
            var failed = await ProgramServices.Until(() => Find(mainWindow, "Save.Retry").Parent is Control { IsEffectivelyVisible: true } p ? p : null);
            Assert.Contains(folder, (string?)ToolTip.GetTip(failed.GetVisualDescendants().OfType<TextBlock>().First()));
            File.Delete(folder);
            Directory.Move(aside, folder);
            Press(Find(mainWindow, "Save.Retry"));
            var saved = Find(mainWindow, "Saved.Pill");
            await ProgramServices.Until(() => saved.IsEffectivelyVisible ? saved : null);
            Assert.False(failed.IsEffectivelyVisible);
            Assert.False(main.IsAnyDirty);
            // A second failure, closed.
            Drag(faders[1], 90);
            Directory.Move(folder, aside);
            File.WriteAllText(folder, "");
            CommandExecutor.ExecuteCommand(main.SaveCommand!);
            await ProgramServices.Until(() => failed.IsEffectivelyVisible ? failed : null);
            Press(Find(mainWindow, "Save.Failed.Dismiss"));
            Assert.False(failed.IsEffectivelyVisible);
        }
        finally
        {
            if (File.Exists(folder))
            {
                File.Delete(folder);
                Directory.Move(aside, folder);
            }
            Close();
        }
    }

    [AvaloniaFact]
    public async Task CarryOverOn_EditStartsWithTheValueSetOnTheProgrammerInLive_AndLiveTurnsItOff()
    {
        var (main, faders, mainWindow) = await OpenWindowWithTwoDimmers();
        try
        {
            // A value set on the programmer in Live, as a preset button sets it.
            var programmer = App.ServiceProvider.GetRequiredService<IProgrammerState>();
            var target = new ChannelTarget(faders[0].Id);
            programmer.MarkGrabbed(target, 150, ProgrammerEntryOrigin.Live);
            faders[0].SetFaderValueByUserAction(150);
            programmer.MarkReleased(target);
            Frame();
            ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(Find(mainWindow, "TopBar.CarryOver"))).Toggle();
            Press(Find(mainWindow, "EditModeButton"));
            var store = App.ServiceProvider.GetRequiredService<IConfigurationStore>();
            await ProgramServices.Until(() => main.IsInEditMode ? main : null);
            Assert.Equal((150d, 150d), (faders[0].UserValue, (double)store.Current.ActiveFaders.Single(f => f.Id == faders[0].Id).Value));
            Press(Find(mainWindow, "Edit.DiscardAll"));
            Press(Find(mainWindow, "LiveModeButton"));
            await ProgramServices.Until(() => main.IsInEditMode ? null : main);
            Assert.False(main.CarryOverEdits);
        }
        finally
        {
            Close();
        }
    }

    [AvaloniaFact]
    public async Task FourTapsOnTheTapButton_SetTheTempoBoxToTheirPace()
    {
        var (main, _, mainWindow) = await OpenWindowWithTwoDimmers();
        try
        {
            await main.SelectTabAsync((int)TabsType.Programs, CancellationToken.None);
            Frame();
            var tap = Find(mainWindow, "TapTempo");
            // About 100 BPM. The program stamps each tap inside its press, so each interval lies between
            // the presses' starts and ends as the test's clock saw them (a busy machine may hold a press).
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var starts = new List<double>();
            var ends = new List<double>();
            for (var beat = 0; beat < 4; beat++)
            {
                if (beat > 0)
                    await Task.Delay(600);
                starts.Add(clock.Elapsed.TotalMilliseconds);
                Press(tap);
                ends.Add(clock.Elapsed.TotalMilliseconds);
            }
            double Pace(Func<int, double> interval) => Enumerable.Range(1, 3).Average(k => 60000 / interval(k));
            var slowest = Pace(k => ends[k] - starts[k - 1]);
            var fastest = Pace(k => starts[k] - ends[k - 1]);
            var box = (TextBox)Find(mainWindow, "TempoBpm");
            // The box is read until it shows the taps' pace (within 2 BPM).
            await ProgramServices.Until(() => double.TryParse(box.Text, out var bpm) && bpm > slowest - 2 && bpm < fastest + 2 ? box : null);
        }
        finally
        {
            Close();
        }
    }
}
