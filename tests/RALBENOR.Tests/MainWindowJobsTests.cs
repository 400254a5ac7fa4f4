using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Services;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The main window's Faders page and Programs tab, driven through its controls over the program's services.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class MainWindowJobsTests
{
    private static MainWindow window = null!;

    private static void Frame()
    {
        for (var i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The main window with two dimmers patched at channels 1 and 2.</summary>
    private static async Task<(MainWindowViewModel Main, FixturesViewModel Fixtures)> OpenWithTwoDimmers()
    {
        window = await ProgramServices.OpenWindow();
        var fixtures = (FixturesViewModel)window.ViewModel.FixturesViewModel;
        for (var n = 1; n <= 2; n++)
            await fixtures.AddFinalFixtureAsync(new FixtureRecord { Id = Guid.NewGuid(), Name = $"Dimmer {n}", Universe = 1, StartChannel = (ushort)n, ChannelCount = 1,
                Source = FixtureSource.Manual, Channels = [new ChannelRecord(Guid.NewGuid(), 0, new LedChannelMetadata { Name = "Dimmer", Function = ChannelType.Dimmer })] }, n, global::Avalonia.Media.Colors.White);
        Frame();
        return (window.ViewModel, fixtures);
    }

    private static T Named<T>(string name) where T : Control
        => window.GetVisualDescendants().OfType<T>().First(c => c.Name == name);

    private static FixturePanel[] Panels() => window.GetVisualDescendants().OfType<FixturePanel>().ToArray();

    [AvaloniaFact]
    public async Task FadersTab_ShowsTheFixturesFaders_ADragSetsTheShowsValue_AndUndoPutsItBack()
    {
        var (main, fixtures) = await OpenWithTwoDimmers();
        Assert.Equal(["Dimmer 1", "Dimmer 2"], Panels().Select(p => p.FixtureName));
        var slider = Panels()[1].GetVisualDescendants().OfType<Slider>().Single();
        var fader = fixtures.UniverseFixtures.Single(f => f.FixtureName == "Dimmer 2").Faders[0];
        // Value writes are undoable in edit mode.
        RALBENOR.Utils.CommandExecutor.ExecuteCommand(main.EnterEditCommand!);
        Frame();
        // A drag from the slider's foot to its top.
        var bottom = slider.TranslatePoint(new Point(slider.Bounds.Width / 2, slider.Bounds.Height - 4), window)!.Value;
        window.MouseDown(bottom, MouseButton.Left);
        window.MouseMove(bottom - new Point(0, slider.Bounds.Height), RawInputModifiers.LeftMouseButton);
        window.MouseUp(bottom - new Point(0, slider.Bounds.Height), MouseButton.Left);
        Frame();
        var store = App.ServiceProvider.GetRequiredService<IConfigurationStore>();
        Assert.Equal(255, fader.UserValue);
        Assert.Equal(255, store.Current.ActiveFaders.Single(f => f.Id == fader.Id).Value);
        await main.Undo();
        Frame();
        Assert.Equal(0, store.Current.ActiveFaders.Single(f => f.Id == fader.Id).Value);
        Assert.Equal(0, slider.Value);
        window.Close();
    }
}
