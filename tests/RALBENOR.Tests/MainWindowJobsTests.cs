using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Dialogs;
using RALBENOR.Services;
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
        // Nothing selected, as after a start.
        fixtures.ApplyFixtureSelection([]);
        Frame();
        return (window.ViewModel, fixtures);
    }

    private static T Named<T>(string name) where T : Control
        => window.GetVisualDescendants().OfType<T>().First(c => c.Name == name && c.IsEffectivelyVisible);

    private static FixturePanel[] Panels() => window.GetVisualDescendants().OfType<FixturePanel>().ToArray();

    /// <summary>A left click at the middle of the control, as the pointer gives it.</summary>
    private static void Click(Control control)
    {
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Frame();
    }

    /// <summary>The n-th shown fixture selected alone, through the selection a click on its panel's header goes to.</summary>
    private static void SelectFixture(int n)
    {
        App.ServiceProvider.GetRequiredService<IFixtureSelection>().Click(Panels()[n].Guid, SelectGesture.Plain);
        Frame();
    }

    /// <summary>Enter typed into the box, after its text is set as typed.</summary>
    private static void Enter(TextBox box, string text)
    {
        box.Text = text;
        box.Focus();
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Frame();
    }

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

    [AvaloniaFact]
    public async Task LockAndInvertToggles_ActOnTheFadersOfTheFixtureSelectedByItsHeader()
    {
        var (_, fixtures) = await OpenWithTwoDimmers();
        SelectFixture(0);
        Click(Named<RalbenorToggle>("SliderIsLocked"));
        Click(Named<RalbenorToggle>("SliderInvert"));
        var faders = fixtures.UniverseFixtures.OrderBy(f => f.FixtureName).Select(f => f.Faders[0]).ToArray();
        Assert.Equal((true, true, false, false), (faders[0].IsLocked, faders[0].Inverted, faders[1].IsLocked, faders[1].Inverted));
        var slider = Panels()[0].GetVisualDescendants().OfType<Slider>().Single();
        Assert.False(slider.IsEnabled);
        Assert.True(slider.IsDirectionReversed);
        window.Close();
    }

    [AvaloniaFact]
    public async Task GroupRow_IsNamedInPlace_AnEmptyNameFallsBack_AndSearchFindsIt()
    {
        var (main, fixtures) = await OpenWithTwoDimmers();
        var groups = main.GroupsPanel;
        foreach (var (panel, name) in new[] { (0, "Front wash"), (1, "") })
        {
            SelectFixture(panel);
            Click(Named<ListBox>("ListGroups").GetVisualDescendants().OfType<RalbenorButton>().First());
            Enter(Named<TextBox>("GroupName"), name);
        }
        Assert.Equal(["Front wash", "Group 1"], groups.ShownGroups.Select(g => g.Name));
        Assert.Equal(2, App.ServiceProvider.GetRequiredService<IFixtureStore>().Current.Groups.Count);
        fixtures.ApplyFixtureSelection([]);
        Named<TextBox>("GroupsSearch").Text = "front";
        Frame();
        Assert.Equal(["Front wash"], groups.ShownGroups.Select(g => g.Name));
        window.Close();
    }

    [AvaloniaFact]
    public async Task PalettesPanel_StoresTheSelectionsValues_AndItsTileRecallsThem()
    {
        var (main, fixtures) = await OpenWithTwoDimmers();
        var dialogs = (DialogService)App.ServiceProvider.GetRequiredService<IDialogService>();
        dialogs.OnMainWindowReady(window);
        SelectFixture(0);
        var fader = fixtures.UniverseFixtures.Single(f => f.FixtureName == "Dimmer 1").Faders[0];
        fader.SetFaderValueByUserAction(200);
        Frame();
        Click(Named<RalbenorButton>("NewPalette"));
        var save = await ProgramServices.Until(() => dialogs.ForegroundWindow as SavePaletteDialog);
        var ok = save.GetLogicalDescendants().OfType<Control>().First(c => AutomationProperties.GetAutomationId(c) == "PaletteSave.Ok");
        ((global::Avalonia.Automation.Provider.IInvokeProvider)global::Avalonia.Automation.Peers.ControlAutomationPeer.CreatePeerForElement(ok)).Invoke();
        var tile = await ProgramServices.Until(() => Named<ItemsControl>("PaletteTiles").GetVisualDescendants().OfType<RalbenorPaletteItem>().FirstOrDefault());
        fader.SetFaderValueByUserAction(0);
        Frame();
        // The tile's click runs its apply command (the test app has no theme brush to hit the tile by).
        tile.ApplyCommand!.Execute(null);
        await ProgramServices.Until(() => fader.UserValue == 200 ? fader : null);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ProgramsTab_BanksAndProgramsAreAddedRenamedAndSwitched_EachProgramKeepingItsValues()
    {
        var (main, fixtures) = await OpenWithTwoDimmers();
        var banks = Assert.IsType<BanksProgramsViewModel>(main.ProgramViewModel);
        var store = App.ServiceProvider.GetRequiredService<IConfigurationStore>();
        var fader = fixtures.UniverseFixtures.Single(f => f.FixtureName == "Dimmer 1").Faders[0];
        Click(window.GetLogicalDescendants().OfType<Control>().Single(c => c.Name == "TabOutputs"));
        Click(Named<RalbenorButton>("NewBank"));
        Click(Named<RalbenorButton>("NewProgram"));
        Click(Named<RalbenorButton>("RenameProgram"));
        Enter(Named<ListBox>("ProgramsList").GetVisualDescendants().OfType<TextBox>().First(t => t.IsVisible), "Chorus");
        Assert.Equal("Chorus", store.Current.ActiveProgram!.Name);
        fader.SetFaderValueByUserAction(120);
        Frame();
        // The bank's first program is chosen in the list: it keeps its own value.
        Named<ListBox>("ProgramsList").SelectedIndex = 0;
        await ProgramServices.Until(() => store.Current.ActiveProgram!.Name != "Chorus" ? store : null);
        Frame();
        Assert.Equal(0, fader.UserValue);
        Named<ListBox>("ProgramsList").SelectedIndex = 1;
        await ProgramServices.Until(() => fader.UserValue == 120 ? fader : null);
        Assert.Equal(2, banks.Banks.Count);
        window.Close();
    }

}
