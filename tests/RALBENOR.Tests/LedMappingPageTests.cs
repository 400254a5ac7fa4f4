using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Pages;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using Splat;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The LED-mapping page's view model as the main window's view model makes it, over the program's show.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public partial class LedMappingPageTests
{
    private static async Task Settle(Func<bool> done, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(done))] string what = "")
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            global::Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            await Task.Delay(10);
        }
        Assert.True(done(), $"waited for {what}");
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The program's services with the first listed show opened as the window opens it, and the LED page on it.</summary>
    private static async Task<(MainWindowViewModel Main, LedMappingPageViewModel Page, IConfigurationStore Store)> OpenPage()
    {
        var main = ProgramServices.OpenMain();
        main.AttachInitialProgrammerState();
        EarlyStartup.InitializeUserFixtureShowService(App.ServiceProvider);
        main.ShowManager!.Select(main.ShowManager.Shows[0].Name);
        var page = Assert.IsType<LedMappingPageViewModel>(main.LedMappingPageViewModel);
        // The page is ready once its canvas shows the scene's knobs (the renderer has taken the scene).
        await Settle(() => page.ActiveCanvas is not null && page.SceneParameters.Length > 0);
        return (main, page, App.ServiceProvider.GetRequiredService<IConfigurationStore>());
    }

    /// <summary>The window the LED page is shown in; each test closes it.</summary>
    private static Window? shown;

    /// <summary>The LED page shown in the main window's place over the program's view model, with the first show opened as the window opens it.</summary>
    private static async Task<(MainWindowViewModel Main, LedMappingPageViewModel Page, LedMappingPage View, IConfigurationStore Store)> ShowPage()
    {
        // The program's app builder step (UseReactiveUI) that lets a ReactiveUserControl page activate.
        Locator.CurrentMutable.RegisterConstant(new AvaloniaActivationForViewFetcher(), typeof(IActivationForViewFetcher));
        var main = ProgramServices.OpenMain();
        var page = Assert.IsType<LedMappingPageViewModel>(main.LedMappingPageViewModel);
        var view = new LedMappingPage { DataContext = page };
        ProgramServices.OpenFirstShow(main, new Window { Width = 1200, Height = 800, Content = view });
        shown = (Window)view.Parent!;
        await Settle(() => page.ActiveCanvas is not null && page.SceneParameters.Length > 0);
        return (main, page, view, App.ServiceProvider.GetRequiredService<IConfigurationStore>());
    }

    private static IEnumerable<T> Find<T>(ILogical root, string automationId) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Where(c => AutomationProperties.GetAutomationId(c) == automationId);

    /// <summary>The page shows the show's canvases, each once, in the show's order.</summary>
    private static void AssertInStep(LedMappingPageViewModel page, IConfigurationStore store) =>
        Assert.Equal(store.Current.ActiveCanvases.Select(c => c.Id), page.Canvases.Select(c => c.Id));

    [AvaloniaFact]
    public async Task AddedCanvas_WithAChosenScene_LandsInTheShow_AndUndoTakesItBack()
    {
        var (_, page, store) = await OpenPage();

        // The opened program's canvas is on the page once, and in the show once.
        var first = Assert.Single(store.Current.ActiveCanvases);
        AssertInStep(page, store);
        Assert.Same(page.Canvases[0], page.ActiveCanvas);

        page.AddCanvasCommand.Execute(null);
        await Settle(() => store.Current.ActiveCanvases.Count == 2 && page.Canvases.Count == 2);
        var added = store.Current.ActiveCanvases[1];
        AssertInStep(page, store);
        Assert.Equal(added.Id, page.ActiveCanvas!.Id);

        // A scene tile picked for the new canvas becomes its scene, in the show too.
        var tile = page.DefaultScenes[2];
        tile.SelectCommand.Execute(null);
        await Settle(() => store.Current.ActiveCanvases[1].SelectedContentName == tile.SceneDescription.Name);
        Assert.Same(tile.SceneDescription, page.SelectedScene);
        Assert.Same(tile.SceneDescription, ((CanvasViewModel)page.ActiveCanvas).SelectedScene);
        Assert.Equal(tile.SceneDescription.Name, store.Current.ActiveCanvases[1].SelectedContentName);

        // Undo, once its button is on (the add is an undo step once its canvas is made).
        await Settle(() => page.UndoCommand.CanExecute(null));
        page.UndoCommand.Execute(null);
        await Settle(() => store.Current.ActiveCanvases.Count == 1 && page.ActiveCanvas?.Id == first.Id);
        AssertInStep(page, store);
        Assert.Equal(first.Id, page.ActiveCanvas!.Id);
    }

    [AvaloniaFact]
    public async Task LoadedCanvases_TakeTheDisplayRoutingsThatFollowTheActiveCanvas()
    {
        var (_, page, store) = await OpenPage();
        // An external display that follows the active canvas, pointing at a canvas no longer shown.
        var routing = new RALBENOR.Data.Models.State.DisplayRouting { CanvasId = Guid.NewGuid(), MonitorIndex = 7, Enabled = false, Mode = RALBENOR.Data.Models.State.RoutingMode.Active };
        App.ServiceProvider.GetRequiredService<RALBENOR.Mutations.IMutationDispatcher>().Dispatch(
            new RALBENOR.Mutations.Show.SetDisplayRoutings(new RALBENOR.Data.ImmutableListWithValueSemantics<RALBENOR.Data.Models.State.DisplayRouting>(new[] { routing })));

        // The show's canvases (a scene of an ordinary name) loaded on the page.
        var canvases = store.Current.ActiveCanvases;
        Assert.False(Guid.TryParse(canvases[0].SelectedContentName, out _));
        await page.LoadCanvasesFromStateAsync(canvases);

        Assert.Equal(canvases[0].Id, Assert.Single(store.Current.DisplayRoutings).CanvasId);
    }

    [AvaloniaFact]
    public async Task ProgramSwitchAndBack_KeepsThePagesCanvasesInStepWithTheShow()
    {
        var (main, page, store) = await OpenPage();
        // The window is the frame clock of the UI tick service the bank view models follow the show state by.
        var window = new global::Avalonia.Controls.Window { Width = 400, Height = 300 };
        window.Show();
        ((UiTickService)App.ServiceProvider.GetRequiredService<IUiTickService>()).Attach(window);
        var bank = Assert.IsType<BanksProgramsViewModel>(main.ProgramViewModel).SelectedBank!;
        var program = bank.SelectedProgram!;
        page.AddCanvasCommand.Execute(null);
        await Settle(() => page.Canvases.Count == 2);
        var canvases = store.Current.ActiveCanvases.Select(c => c.Id).ToList();
        Assert.Equal(2, canvases.Count);

        // A new program brings its own canvas; the page drops the old program's and takes it.
        CommandExecutor.ExecuteCommand(((BanksProgramsViewModel)main.ProgramViewModel!).CreateNewProgramCommand);
        await Settle(() => store.Current.ActiveProgram!.Name != program.Name && page.Canvases.Count == 1);
        Assert.NotEqual(program.Name, store.Current.ActiveProgram!.Name);
        AssertInStep(page, store);
        Assert.Empty(page.Canvases.Select(c => c.Id).Intersect(canvases));
        // The switch back comes once the switch has settled (its transition committed).
        await Settle(() => bank.WhenProgramSwitchSettled().IsCompleted);

        // Back on the first program, its two canvases are on the page again, each once.
        bank.SelectedProgram = program;
        await Settle(() => store.Current.ActiveProgram!.Name == program.Name && page.Canvases.Count == 2);
        Assert.Equal(canvases, store.Current.ActiveCanvases.Select(c => c.Id));
        AssertInStep(page, store);
        Assert.Equal(canvases[0], page.ActiveCanvas!.Id);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ANewShow_AndTheFirstOpenedBack_ListEveryBuiltInScene()
    {
        var (main, page, _) = await OpenPage();
        var shows = main.ShowManager!;
        var first = shows.LoadedShow!.Name;
        var builtIn = page.DefaultScenes.Select(t => t.SceneDescription.Name).ToList();
        Assert.NotEmpty(builtIn);

        // A show switch replaces the show's video scenes alone; the built-in scenes stay listed.
        await shows.AddAsync("Scenes show");
        await Settle(() => shows.LoadedShow?.Name == "Scenes show" && page.DefaultScenes.Count == builtIn.Count);
        Assert.Equal(builtIn, page.DefaultScenes.Select(t => t.SceneDescription.Name));
        shows.Select(first);
        await Settle(() => shows.LoadedShow?.Name == first && page.DefaultScenes.Count == builtIn.Count);
        Assert.Equal(builtIn, page.DefaultScenes.Select(t => t.SceneDescription.Name));
    }

    [AvaloniaFact]
    public async Task PixelsMovedOnTheStage_OrFlippedByTheArranger_LandInTheShow()
    {
        var (main, page, store) = await OpenPage();
        // Pixels are placed in Edit mode (Live refuses changes to the show's structure).
        CommandExecutor.ExecuteCommand(main.EnterEditCommand!);
        await Settle(() => main.IsInEditMode);
        var strip = new RALBENOR.Dialogs.LedStripDialogViewModel(App.ServiceProvider.GetRequiredService<ViewModelServices>(), page) { PixelCount = 4 };
        strip.AddStripCommand.Execute(null);
        var pixels = page.LedPixelStore;
        await Settle(() => pixels.Count == 4);
        // The show places pixels in its shared rig layout, which every canvas shows.
        Assert.True(store.Current.UseSharedRigLayout);
        (double X, double Y) InShow(int i) => store.Current.RigLayout.FixtureMappings
            .Single(m => m.FixtureInstanceId == pixels.Pixels[i].FixtureId).LedPoints
            .Select(p => (p.HorizontalRelativeCenter, p.VerticalRelativeCenter)).Single();

        // The move arranger flips two pixels of the stage about their middle.
        pixels.Pixels[0].X = 0.2f;
        pixels.Pixels[1].X = 0.6f;
        page.SelectedArrangeAsOption = page.ArrangeAsOptions!.First(o => o.InitialValue == RALBENOR.Models.Enums.ArrangeAsOptions.None);
        var arranger = Assert.IsType<MoveArrangerControlViewModel>(page.ArrangerViewModel);
        arranger.Arrange(1, 1, [0, 1]);
        arranger.FlipXCommand.Execute(null);
        await Settle(() => store.Current.RigLayout.FixtureMappings.Count == 2);
        Assert.Equal(0.6, InShow(0).X, 5);
        Assert.Equal(0.2, InShow(1).X, 5);

        // The stage's drag writes the pixel store and then tells the page that the drag is done.
        pixels.Pixels[0].X = 0.3f;
        page.OnLedPositionsChangedByDrag();
        await Settle(() => Math.Abs(InShow(0).X - 0.3) < 1e-5);
        Assert.Equal(0.3, InShow(0).X, 5);
        Assert.Equal(0.2, InShow(1).X, 5);

        // Each move is one undo step on the page.
        page.UndoCommand.Execute(null);
        await Settle(() => Math.Abs(InShow(0).X - 0.6) < 1e-5);
        Assert.Equal(0.6, InShow(0).X, 5);
    }

    // In Edit, a strip of four pixels added through the strip dialog's view model, its group listed.
    private static async Task AddStripInEdit(MainWindowViewModel main, LedMappingPageViewModel page)
    {
        CommandExecutor.ExecuteCommand(main.EnterEditCommand!);
        await Settle(() => main.IsInEditMode);
        new RALBENOR.Dialogs.LedStripDialogViewModel(App.ServiceProvider.GetRequiredService<ViewModelServices>(), page) { PixelCount = 4, GroupName = "Strip A" }
            .AddStripCommand.Execute(null);
        await Settle(() => main.FixtureManagerGroups.Count == 1);
        // The window activates the page when its tab shows; the strip's group is then listed.
        page.OnPageActivated();
    }

    [AvaloniaFact]
    public async Task AStripAddedAndItsGroupMapped_IsLaidOutByEachArrangerTheListOffers()
    {
        var (main, page, _, store) = await ShowPage();
        await AddStripInEdit(main, page);
        var pixels = page.LedPixelStore;

        // Picking the group selects all its pixels; mapping places them on the stage.
        page.SelectGroupCommand.Execute(Assert.Single(page.FixtureLogicalGroupsWithPoints));
        await Settle(() => page.IsMapUnmapEnabled);
        Assert.Equal(4, page.SelectedPixelCount);
        page.MapUnmapSelectedPointsCommand.Execute(null);
        await Settle(() => pixels.Pixels[0].IsVisible);

        // Each path arranger spreads the four pixels, in the show too (the stage's size as its binding hands it on).
        page.CanvasBounds = new global::Avalonia.Rect(0, 0, 800, 600);
        int Places() => store.Current.RigLayout.FixtureMappings.SelectMany(m => m.LedPoints)
            .Select(p => (Math.Round(p.HorizontalRelativeCenter, 3), Math.Round(p.VerticalRelativeCenter, 3))).Distinct().Count();
        foreach (var option in page.ArrangeAsOptions.Where(o => o.InitialValue != RALBENOR.Models.Enums.ArrangeAsOptions.None))
        {
            page.SelectedArrangeAsOption = option;
            Assert.IsType<PathArrangementViewModel>(page.ArrangerViewModel);
            await Settle(() => Places() == 4);
            Assert.Equal(4, Places());
        }
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task CanvasTabs_SelectTheCanvas_AndRenameItThroughTheTabsBox_AnEmptyNameKeepingTheOld_AndASaveKeepsIt()
    {
        var (_, page, view, store) = await ShowPage();
        page.AddCanvasCommand.Execute(null);
        await Settle(() => page.Canvases.Count == 2 && page.ActiveCanvas == page.Canvases[1]);

        // One tab per canvas (the stage holds the only tab bar); a click on the first selects it.
        var tabs = Find<Button>(view, "Led.CanvasTab.Open").ToList();
        Assert.Equal(2, tabs.Count);
        ControlAutomationPeer.CreatePeerForElement(tabs[0]).GetProvider<IInvokeProvider>()!.Invoke();
        await Settle(() => page.ActiveCanvas == page.Canvases[0]);
        Assert.True(page.Canvases[0].IsActive);
        Assert.False(page.Canvases[1].IsActive);

        async Task Rename(string text)
        {
            page.RenameCanvasCommand.Execute(page.Canvases[1]);
            await Settle(() => Find<TextBox>(view, "Led.CanvasTab.EditBox").Any(b => b.IsVisible && b.IsFocused));
            var box = Find<TextBox>(view, "Led.CanvasTab.EditBox").Single(b => b.IsVisible);
            box.Text = text;
            box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            await Settle(() => !page.Canvases[1].IsRenaming && store.Current.ActiveCanvases[1].Name == page.Canvases[1].Name);
        }
        await Rename("Stage Left");
        Assert.Equal("Stage Left", page.Canvases[1].Name);
        Assert.Equal("Stage Left", store.Current.ActiveCanvases[1].Name);
        await Rename("  ");
        Assert.Equal("Stage Left", page.Canvases[1].Name);
        Assert.Equal("Stage Left", store.Current.ActiveCanvases[1].Name);

        // The first save after the canvas was added commits the edits as Ctrl+S does, its new name with them.
        var dispatcher = (RALBENOR.Mutations.MutationDispatcher)App.ServiceProvider.GetRequiredService<RALBENOR.Mutations.IMutationDispatcher>();
        dispatcher.Commit(dispatcher.DirtyPrograms());
        Assert.Equal("Stage Left", store.Committed.ActiveCanvases[1].Name);
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task ASceneFromTheLibrary_ShowsItsKnobs_AndUndoNamesAndRestoresTheKnobDragged()
    {
        var (_, page, view, store) = await ShowPage();
        var commands = App.ServiceProvider.GetRequiredService<RALBENOR.Commands.Core.ICommandManager>();
        // Another scene and back: each lands on the canvas in the show, and the knobs are the chosen scene's.
        foreach (var tile in new[] { page.DefaultScenes[1], page.DefaultScenes[0] })
        {
            var knobs = page.SceneParameters;
            tile.SelectCommand.Execute(null);
            await Settle(() => store.Current.ActiveCanvases[0].SelectedContentName == tile.SceneDescription.Name && page.SceneParameters != knobs);
        }
        Slider? Knob() => view.GetLogicalDescendants().OfType<Slider>().SingleOrDefault(s => s.DataContext is RALBENOR.Data.ViewModels.SelectableItem<SceneKnobViewModel> k
            && k.Value == page.SceneParameters.SingleOrDefault(p => p.Value!.Name.InitialValue == "Thickness")?.Value);
        await Settle(() => Knob() is not null);
        // Showing the knobs' sliders changes no knob.
        Assert.Null(commands.UndoDescription);

        var slider = Knob()!;
        var before = ((RALBENOR.Data.ViewModels.SelectableItem<SceneKnobViewModel>)slider.DataContext!).Value!.Value;
        slider.Value = 100;
        object? Stored() => store.Current.ActiveCanvases[0].ContentStates.Single(c => c.Name == page.SelectedScene!.Name)
            .Parameters.Single(p => p.Name == "Thickness").Value;
        // The drag is one undo step under the knob's name, and the show holds the dragged value.
        await Settle(() => commands.UndoDescription is not null && !Equals(Stored(), before));
        Assert.Equal("Change Thickness", commands.UndoDescription);
        Assert.NotEqual(before, Stored());

        page.UndoCommand.Execute(null);
        await Settle(() => Equals(Stored(), before));
        Assert.Equal(before, page.SceneParameters.Single(k => k.Value!.Name.InitialValue == "Thickness").Value!.Value);
        Assert.Equal(before, Stored());
        shown!.Close();
    }
    [AvaloniaFact]
    public async Task AKnobOfTheDefaultScene_IsTheOneChangeLiveReviews_AsThatScenesSettings()
    {
        var (main, page, view, store) = await ShowPage();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        // The page fills in the default scene's content after the show opens in Edit; that alone is no
        // change, so Live opens no review. Back in Edit the canvas is as committed, without that content,
        // and the knob's write is the first.
        await Settle(() => store.Current.ActiveCanvases[0].ContentStates.Count > 0);
        CommandExecutor.ExecuteCommand(main.EnterLiveCommand!);
        await Settle(() => main.IsInLiveMode);
        Assert.True(main.IsInLiveMode);
        CommandExecutor.ExecuteCommand(main.EnterEditCommand!);
        await Settle(() => main.IsInEditMode);
        Slider? Knob() => view.GetLogicalDescendants().OfType<Slider>().FirstOrDefault(s => s.DataContext is RALBENOR.Data.ViewModels.SelectableItem<SceneKnobViewModel> k
            && page.SceneParameters.Any(p => p.Value == k.Value));
        await Settle(() => Knob() is not null);
        Knob()!.Value = 100;
        await Settle(() => App.ServiceProvider.GetRequiredService<RALBENOR.Commands.Core.ICommandManager>().UndoDescription is not null);
        CommandExecutor.ExecuteCommand(main.EnterLiveCommand!);
        var dialog = Assert.IsType<RALBENOR.Dialogs.EditModeExitDialog>(await ProgramServices.Until(() => dialogs.ForegroundWindow as RALBENOR.Dialogs.EditModeExitDialog));
        Dispatcher.UIThread.RunJobs();
        var texts = dialog.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Single(texts, t => t == "Canvas 1");
        Assert.Contains("Default scene settings", texts);
        Assert.DoesNotContain("Canvas settings", texts);
        dialog.Close();
        owner.Close();
        shown!.Close();
    }

    /// <summary>Leaves Edit through the review and presses Discard all in it.</summary>
    private static async Task DiscardAll(MainWindowViewModel main, IDialogService dialogs)
    {
        CommandExecutor.ExecuteCommand(main.EnterLiveCommand!);
        var dialog = await ProgramServices.Until(() => dialogs.ForegroundWindow as RALBENOR.Dialogs.EditModeExitDialog);
        var discard = dialog.GetVisualDescendants().OfType<Control>().First(c => AutomationProperties.GetAutomationId(c) == "ExitDialog.Discard");
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(discard)).Invoke();
        await Settle(() => main.IsInLiveMode);
    }

    [AvaloniaFact]
    public async Task DiscardAll_BringsThePageBackToTheKnobAndTheSceneItShowedBefore()
    {
        var (main, page, view, store) = await ShowPage();
        var (owner, dialogs) = ProgramServices.ShowDialogOwner(main);
        await Settle(() => store.Current.ActiveCanvases[0].ContentStates.Count > 0);
        var scene = page.SelectedScene;
        object? Speed() => page.SceneParameters.FirstOrDefault(k => k.Value!.Name.InitialValue == "Speed")?.Value!.Value;
        var before = Speed();

        // A knob of the shown scene turned in Edit and discarded: the page shows the knob as it was.
        await Settle(() => KnobSlider(view, page, "Speed") is not null);
        KnobSlider(view, page, "Speed")!.Value = 100;
        await Settle(() => store.Current.ActiveCanvases[0].ContentStates.Any(c => c.Parameters.Any(p => p.Name == "Speed" && !Equals(p.Value, before))));
        Assert.NotEqual(before, Speed());
        await DiscardAll(main, dialogs);
        await Settle(() => Equals(Speed(), before));
        Assert.Equal(before, Speed());

        // Another scene picked in Edit and discarded: the page shows the scene before, with its knobs.
        CommandExecutor.ExecuteCommand(main.EnterEditCommand!);
        await Settle(() => main.IsInEditMode);
        var tile = page.DefaultScenes[4];
        var knobs = page.SceneParameters;
        tile.SelectCommand.Execute(null);
        await Settle(() => store.Current.ActiveCanvases[0].SelectedContentName == tile.SceneDescription.Name && page.SceneParameters != knobs);
        Assert.Same(tile.SceneDescription, page.SelectedScene);
        await DiscardAll(main, dialogs);
        await Settle(() => page.SelectedScene == scene && Equals(Speed(), before));
        Assert.Same(scene, page.SelectedScene);
        Assert.Equal(before, Speed());
        owner.Close();
        shown!.Close();
    }

    /// <summary>The slider the page shows for the named knob of its scene.</summary>
    private static Slider? KnobSlider(LedMappingPage view, LedMappingPageViewModel page, string name) =>
        view.GetLogicalDescendants().OfType<Slider>().FirstOrDefault(s => s.DataContext is RALBENOR.Data.ViewModels.SelectableItem<SceneKnobViewModel> k
            && k.Value == page.SceneParameters.SingleOrDefault(p => p.Value!.Name.InitialValue == name)?.Value);

    /// <summary>The shown scene's Speed slider moved to 100, and its value in the show.</summary>
    private static async Task TurnSpeed(LedMappingPage view, LedMappingPageViewModel page, IConfigurationStore store)
    {
        await Settle(() => KnobSlider(view, page, "Speed") is not null);
        KnobSlider(view, page, "Speed")!.Value = 100;
        var turned = page.SceneParameters.Single(k => k.Value!.Name.InitialValue == "Speed").Value!.Value;
        await Settle(() => store.Current.ActiveCanvases[0].ContentStates.Any(c => c.Parameters.Any(p => p.Name == "Speed" && Equals(p.Value, turned))));
    }

    [AvaloniaFact]
    public async Task ASceneTilePicked_IsKeptWithItsOwnKnobsAtTheirDefaults_NotWithTheKnobsShownBefore()
    {
        var (_, page, view, store) = await ShowPage();
        // The default scene's Speed turned first, so the knobs shown before the pick are not at their defaults.
        await TurnSpeed(view, page, store);

        var tile = page.DefaultScenes[4];
        var knobs = page.SceneParameters;
        tile.SelectCommand.Execute(null);
        // The picked scene's content in the show is its own knobs as the page shows them, each at its default.
        IEnumerable<RALBENOR.Data.Models.State.LedMappingSceneParameterState>? Kept() => store.Current.ActiveCanvases[0].ContentStates
            .FirstOrDefault(c => c.Name == tile.SceneDescription.Name)?.Parameters;
        await Settle(() => page.SceneParameters != knobs && Kept() is { } kept
            && kept.SequenceEqual(page.SceneParameters.Select(k => k.Value!.ToParameterState())));
        Assert.Equal(tile.SceneDescription.Name, store.Current.ActiveCanvases[0].SelectedContentName);
        Assert.Equal(page.SceneParameters.Select(k => k.Value!.ToParameterState()), Kept()!);
        Assert.All(page.SceneParameters, k => Assert.True(k.Value!.IsAtDefaultValue, k.Value.Name.InitialValue));
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task AKnobTheShowHolds_ReadsBackFromTheShowsFileAsTheSameKnob()
    {
        var (_, page, view, store) = await ShowPage();
        await TurnSpeed(view, page, store);

        // The canvas as the show's file keeps it and a start reads it back: the same knobs, so the
        // review, which compares them whole, finds no change where nothing was touched.
        var canvas = store.Current.ActiveCanvases[0];
        Assert.Equal(canvas.ContentStates, RALBENOR.Data.Models.Store.CanvasStore.FromState(canvas).ToState().ContentStates);
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task ThePageTakenOffAndShownAgain_StillTellsItsViewModelWhetherItIsVisible()
    {
        var (_, page, view, _) = await ShowPage();
        // A tab switch takes the page out of the window and back.
        shown!.Content = null;
        await Settle(() => view.GetVisualRoot() is null);
        shown.Content = view;
        await Settle(() => view.GetVisualRoot() is not null);

        view.IsVisible = false;
        Assert.False(page.LedMappingVisible);
        view.IsVisible = true;
        Assert.True(page.LedMappingVisible);
        shown.Close();
    }

    /// <summary>Opens the control's menu, as a right click does, and runs its item of that automation id.</summary>
    private static async Task RunMenuItem(Control control, string automationId)
    {
        control.ContextMenu!.Open(control);
        await Settle(() => control.ContextMenu.IsOpen);
        var item = control.ContextMenu.Items.OfType<MenuItem>().Single(m => AutomationProperties.GetAutomationId(m) == automationId);
        Assert.True(item.Command!.CanExecute(item.CommandParameter));
        item.Command.Execute(item.CommandParameter);
        control.ContextMenu.Close();
    }

    [AvaloniaFact]
    public async Task ABuiltInScenesTile_SavesItAsAVariation_WhoseOwnTileDeletesIt()
    {
        var (_, page, view, _) = await ShowPage();
        var settings = App.ServiceProvider.GetRequiredService<RALBENOR.Data.IAppSettings>();
        RALBENOR.Pages.Controls.LedMapping.SceneSelectionItem? Tile(string name) => view.GetLogicalDescendants()
            .OfType<RALBENOR.Pages.Controls.LedMapping.SceneSelectionItem>().SingleOrDefault(t => t.DisplayName == name);
        var scene = page.DefaultScenes[0].DisplayName;

        // The saved variation gets its tile in the saved list, and the settings keep it.
        await RunMenuItem(Tile(scene)!, "Led.Scene.Menu.SaveAsVariation");
        await Settle(() => page.CustomScenes.Count == 1 && Tile(page.CustomScenes[0].DisplayName) is not null);
        var variation = Assert.Single(page.CustomScenes).DisplayName;
        Assert.StartsWith(scene, variation);
        Assert.Contains(settings.SceneVariations, v => v.VariationName == variation);

        // Its tile's Delete takes it from the list and from the settings.
        await RunMenuItem(Tile(variation)!, "Led.Scene.Menu.Delete");
        await Settle(() => page.CustomScenes.Count == 0 && Tile(variation) is null);
        Assert.Empty(page.CustomScenes);
        Assert.DoesNotContain(settings.SceneVariations, v => v.VariationName == variation);
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task Ungroup_TakesTheGroupOfTheSelectedFixtures_NotTheFirstGroupListed()
    {
        var (main, page, _, _) = await ShowPage();
        await AddStripInEdit(main, page);
        new RALBENOR.Dialogs.LedStripDialogViewModel(App.ServiceProvider.GetRequiredService<ViewModelServices>(), page) { PixelCount = 4, GroupName = "Strip B" }
            .AddStripCommand.Execute(null);
        await Settle(() => main.FixtureManagerGroups.Count == 2);
        page.OnPageActivated();
        await Settle(() => page.FixtureLogicalGroupsWithPoints.Count == 2);

        // The second strip's group picked: ungroup takes that group and leaves the first.
        page.SelectGroupCommand.Execute(page.FixtureLogicalGroupsWithPoints.Single(g => g.Group.Name == "Strip B"));
        await Settle(() => page.SelectedPixelCount == 4 && page.CanUngroupSelectedFixtures);
        page.UngroupSelectedFixturesCommand.Execute(null);
        await Settle(() => main.FixtureManagerGroups.Count == 1);
        Assert.Equal("Strip A", Assert.Single(main.FixtureManagerGroups).Name);
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task AGroupRowsRename_NamesTheGroupAsTyped()
    {
        var (main, page, view, _) = await ShowPage();
        await AddStripInEdit(main, page);
        await Settle(() => Find<RALBENOR.Avalonia.Views.RalbenorInteractiveGroup>(view, "Led.Group").Any());

        // The row's Rename opens its name box; Enter there names the group.
        var row = Find<RALBENOR.Avalonia.Views.RalbenorInteractiveGroup>(view, "Led.Group").Single();
        await RunMenuItem(row, "Led.Group.Menu.Rename");
        await Settle(() => row.GetVisualDescendants().OfType<TextBox>().Any(b => b.Name == "PART_HeaderEditTextBox" && b.IsEffectivelyVisible));
        var box = row.GetVisualDescendants().OfType<TextBox>().Single(b => b.Name == "PART_HeaderEditTextBox");
        box.Text = "Front strips";
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // The renamed group's row (the list follows the fixtures' changes, so it may be a new row).
        RALBENOR.Avalonia.Views.RalbenorInteractiveGroup? Renamed() => Find<RALBENOR.Avalonia.Views.RalbenorInteractiveGroup>(view, "Led.Group").SingleOrDefault();
        await Settle(() => main.FixtureManagerGroups[0].Name == "Front strips" && Renamed()?.Header is "Front strips");
        Assert.Equal("Front strips", main.FixtureManagerGroups[0].Name);
        row = Renamed()!;
        Assert.Equal("Front strips", row.Header);
        Assert.False(row.IsHeaderEditing);
        shown!.Close();
    }

    [AvaloniaFact]
    public async Task TheEditorsRefresh_LeavesAsideEveryRefreshAskedWhileItRuns()
    {
        var (_, _, view, _) = await ShowPage();
        var editor = view.GetVisualDescendants().OfType<RALBENOR.Avalonia.Views.Controls.LedMapping>().Single();
        var overlay = editor.GetVisualDescendants().OfType<RALBENOR.Avalonia.Views.Controls.LedPixelOverlay>().Single();
        var handed = new List<double>();
        // While the refresh hands the LED width to the pixels, the editor's width changes twice more.
        overlay.PropertyChanged += (_, e) =>
        {
            if (e.Property != RALBENOR.Avalonia.Views.Controls.LedPixelOverlay.LedWidthProperty)
                return;
            handed.Add(overlay.LedWidth);
            if (handed.Count == 1)
            {
                editor.LedWidth += 1;
                editor.LedWidth += 1;
            }
        };
        var width = editor.LedWidth + 5;

        editor.LedWidth = width;

        Assert.Equal(new[] { width }, handed);
        shown!.Close();
    }
}
