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
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Services;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The Faders page's automation tabs (Audio, MIDI, VST) and the audio knobs of its top bar.</summary>
public partial class MainWindowJobsTests
{
    /// <summary>The main window over the first show with two dimmers patched, the first dimmer's fader selected.</summary>
    private static async Task<(MainWindowViewModel Main, IFaderViewModel[] Faders, MainWindow Window)> ShowWithTheFirstFaderSelected()
    {
        var main = ProgramServices.OpenMain();
        window = new Window { Width = 400, Height = 300 };
        ProgramServices.OpenFirstShow(main, window);
        var faders = await ProgramServices.PatchDimmers(main, 2, Frame);
        var mainWindow = new MainWindow { DataContext = main, Width = 1400, Height = 900, ShowActivated = false };
        mainWindow.Show();
        Frame();
        SelectFader(main, mainWindow, "Dimmer 1", faders[0]);
        return (main, faders, mainWindow);
    }

    /// <summary>The dimmer selected by its header, then its fader by a click on its slider's thumb in the fixture panel.</summary>
    private static void SelectFader(MainWindowViewModel main, MainWindow mainWindow, string dimmer, IFaderViewModel fader)
    {
        var presenter = App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().Presenters.Values.Single(p => p.FixtureName == dimmer);
        presenter.SelectionCommand.Execute(new FixtureClick(presenter.FixtureId, global::Avalonia.Input.KeyModifiers.None)).Subscribe();
        Frame();
        var thumb = mainWindow.GetVisualDescendants().OfType<Slider>().First(s => s.DataContext == fader)
            .GetVisualDescendants().OfType<global::Avalonia.Controls.Primitives.Thumb>().Single();
        thumb.BringIntoView();
        Frame();
        var middle = thumb.TranslatePoint(new(thumb.Bounds.Width / 2, thumb.Bounds.Height / 2), mainWindow)!.Value;
        mainWindow.MouseDown(middle, global::Avalonia.Input.MouseButton.Left);
        mainWindow.MouseUp(middle, global::Avalonia.Input.MouseButton.Left);
        Frame();
        Assert.Equal([fader], main.FixturesViewModel.SelectedFaders);
    }

    private static int StoredLevel(Guid fader) =>
        App.ServiceProvider.GetRequiredService<IConfigurationStore>().Current.ActiveFaders.Single(f => f.Id == fader).SoundLevel;

    [AvaloniaFact]
    public async Task TheLevelKnobDraggedInSeveralSteps_StoresTheLastStepsLevel_AndTheKnobsShowEachSelectedFadersValues()
    {
        var (main, faders, mainWindow) = await ShowWithTheFirstFaderSelected();
        var knob = mainWindow.FindControl<RalbenorKnob>("SoundLevel")!;
        // As the program's start joins the window to its view model (AttachViewModelHandlers).
        knob.UserValueChanged += main.AssignedDawMaster;
        var middle = knob.TranslatePoint(new(knob.Bounds.Width / 2, knob.Bounds.Height / 2), mainWindow)!.Value;
        mainWindow.MouseDown(middle, global::Avalonia.Input.MouseButton.Left);
        for (var step = 1; step <= 8; step++)
        {
            mainWindow.MouseMove(middle - new Vector(0, step * 3), global::Avalonia.Input.RawInputModifiers.LeftMouseButton);
            Frame();
        }
        mainWindow.MouseUp(middle - new Vector(0, 24), global::Avalonia.Input.MouseButton.Left);
        Frame();
        Assert.Equal((24, 24), (faders[0].SoundLevel, StoredLevel(faders[0].Id)));
        // The other fader selected, then this one again: the knob shows each one's level.
        SelectFader(main, mainWindow, "Dimmer 2", faders[1]);
        Assert.Equal(0, knob.Value);
        SelectFader(main, mainWindow, "Dimmer 1", faders[0]);
        Assert.Equal(24, knob.Value);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnAudioMap_IsListedOnTheAudioTab_ItsRowPickedHighlightsItsFader_AndItsRowsRemoveTakesItOff()
    {
        var (main, faders, mainWindow) = await ShowWithTheFirstFaderSelected();
        // The Level knob turned to 80 (its turn goes to AssignedDawMaster).
        main.AssignedDawMaster(80);
        Frame();
        var list = mainWindow.FindControl<AutomationListControl>("AudioMappings")!;
        var row = await ProgramServices.Until(() => { Frame(); return list.FilteredItems!.SingleOrDefault(); });
        Assert.Equal(faders[0].Id, row.TargetId);
        mainWindow.FindControl<RalbenorAttributeTabControl>("AutomationTabs")!.SelectedIndex = 1;
        Frame();
        // The row picked in the tab's list: its fader's column in the fixture panel is highlighted.
        list.GetVisualDescendants().OfType<ListBox>().Single().SelectedItem = row;
        Frame();
        var column = mainWindow.GetVisualDescendants().OfType<DockPanel>().Single(d => d.DataContext == faders[0] && d.Parent is global::Avalonia.Controls.Presenters.ContentPresenter);
        Assert.True(column.Classes.Contains("highlighted"));
        // The level turned again: the list is rebuilt without the picked row, and the highlight goes with it.
        main.AssignedDawMaster(60);
        await ProgramServices.Until(() => { Frame(); return list.FilteredItems!.SingleOrDefault(r => r.Details.Contains("60")); });
        Assert.False(column.Classes.Contains("highlighted"));
        // The row's Remove button, in the list as the tab shows it.
        Press(list.GetVisualDescendants().OfType<Control>().Single(c => AutomationProperties.GetAutomationId(c) == "AutomationList.Remove"));
        await ProgramServices.Until(() => { Frame(); return list.FilteredItems!.Count == 0 ? list : null; });
        Assert.Equal((0, 0), (faders[0].SoundLevel, StoredLevel(faders[0].Id)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheLevelKnobTurnedWithTwoFadersSelected_SetsBoth_AndNotesNoneSkipped()
    {
        var (main, faders, mainWindow) = await ShowWithTheFirstFaderSelected();
        // Both dimmers' faders selected; neither has an audio map blocked.
        App.ServiceProvider.GetRequiredService<IFixturePresenterCache>().SelectFaders([faders[0].Id, faders[1].Id], false);
        Frame();
        Assert.Equal(2, main.FixturesViewModel.SelectedFaders.Count);
        main.AssignedDawMaster(40);
        Frame();
        Assert.Equal((40, 40), (StoredLevel(faders[0].Id), StoredLevel(faders[1].Id)));
        Assert.Null(main.AudioMapNote);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ABandPickedOnTheAudioTab_ReachesTheSelectedFadersBinding()
    {
        var (main, faders, mainWindow) = await ShowWithTheFirstFaderSelected();
        // The Level knob turned to 80 (its turn goes to AssignedDawMaster).
        main.AssignedDawMaster(80);
        Frame();
        var bands = mainWindow.FindControl<ComboBox>("AudioBand")!;
        bands.SelectedItem = bands.Items.Cast<RALBENOR.Audio.AudioTrigger>().Single(t => t.Name == "High");
        Frame();
        var stored = App.ServiceProvider.GetRequiredService<IConfigurationStore>().Current.ActiveFaders.Single(f => f.Id == faders[0].Id);
        Assert.Equal((3, 3, 80), (faders[0].BandIndex, stored.SoundBandIndex, stored.SoundLevel));
        window.Close();
    }
}
