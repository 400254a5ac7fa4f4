using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Behaviors;
using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Dialogs;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The main window's view model over the program's show manager: banks, programs, edit mode and saving.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class MainWindowShowTests
{
    private static Window window = null!;

    /// <summary>The program's services and main view model, with the first listed show opened as the window opens it.</summary>
    private static (MainWindowViewModel Main, BanksProgramsViewModel Banks, IConfigurationStore Store) OpenMain()
    {
        var main = ProgramServices.OpenMain();
        // The window is the frame clock of the UI tick service the bank view models follow the show state by.
        window = new Window { Width = 400, Height = 300 };
        ProgramServices.OpenFirstShow(main, window);
        Frame();
        return (main, Assert.IsType<BanksProgramsViewModel>(main.ProgramViewModel),
            App.ServiceProvider.GetRequiredService<IConfigurationStore>());
    }

    /// <summary>Runs what is queued and renders two frames: the one a request arms and the one after it.</summary>
    private static void Frame()
    {
        for (var i = 0; i < 2; i++)
        {
            Dispatcher.UIThread.RunJobs();
            window.InvalidateVisual();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        Dispatcher.UIThread.RunJobs();
    }

    private static void Run(System.Windows.Input.ICommand? command)
    {
        CommandExecutor.ExecuteCommand(command!);
        Settled();
    }

    /// <summary>Frames until the selected bank's program switch is done (a new program's first canvas waits on the render loop).</summary>
    private static void Settled()
    {
        Frame();
        var banks = (BanksProgramsViewModel)LateBoundServices.MainWindowViewModel!.ProgramViewModel;
        Until(() => banks.SelectedBank?.WhenProgramSwitchSettled().IsCompleted != false);
    }

    /// <summary>Frames until the condition holds; fails naming it when it does not within about 5 s.</summary>
    private static void Until(Func<bool> done, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(done))] string what = "")
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Thread.Sleep(5);
            Frame();
        }
        Assert.True(done(), $"waited for {what}");
    }

    /// <summary>The main window over the view model, on its Programs page.</summary>
    private static MainWindow OpenProgramsPage(MainWindowViewModel main)
    {
        // Shown unactivated: the window's activation handler reads the view model the program's start makes.
        var mainWindow = new MainWindow { DataContext = main, Width = 1400, Height = 900, ShowActivated = false };
        mainWindow.Show();
        main.SelectTabAsync((int)TabsType.Programs, CancellationToken.None);
        Frame();
        return mainWindow;
    }

    /// <summary>A row of the named list taken by its drag handle and let go over another row.</summary>
    private static void DragRow(MainWindow mainWindow, string list, int from, int to)
    {
        var rows = mainWindow.FindControl<ListBox>(list)!;
        var handle = rows.ContainerFromIndex(from)!.GetVisualDescendants().OfType<Panel>().Single(p => p.Name == "PART_DragHandle");
        var start = handle.TranslatePoint(new(handle.Bounds.Width / 2, handle.Bounds.Height / 2), mainWindow)!.Value;
        var target = rows.ContainerFromIndex(to)!;
        var end = target.TranslatePoint(new(0, target.Bounds.Height / 2), mainWindow)!.Value.Y;
        mainWindow.MouseDown(start, MouseButton.Left);
        // The drag starts past its threshold (6), where the row's ghost is taken up.
        foreach (var y in new[] { start.Y + Math.Sign(end - start.Y) * 7, (start.Y + end) / 2, end })
        {
            mainWindow.MouseMove(start.WithY(y));
            Frame();
        }
        mainWindow.MouseUp(start.WithY(end), MouseButton.Left);
        Settled();
    }

    [AvaloniaFact]
    public void ProgramChosenByIndex_AndNextPreviousProgramAndBank_MoveTheShowsActiveProgramAndBank()
    {
        var (main, banks, store) = OpenMain();
        var bank = banks.SelectedBank!;
        var before = bank.Programs.Count;
        Run(banks.CreateNewProgramCommand);
        Run(banks.CreateNewProgramCommand);
        Assert.Equal(before + 2, bank.Programs.Count);

        main.OnProgramTriggered(0, "test");
        Settled();
        Assert.Same(bank.Programs[0], bank.SelectedProgram);
        Assert.Equal(bank.Programs[0].Name, store.Current.ActiveProgram!.Name);

        Run(banks.NextProgramCommand);
        Assert.Equal(bank.Programs[1].Name, store.Current.ActiveProgram!.Name);
        Assert.EndsWith("|" + bank.Programs[1].Name, main.ProgramFullName);
        Run(banks.PrevProgramCommand);
        Assert.Equal(bank.Programs[0].Name, store.Current.ActiveProgram!.Name);

        Run(banks.CreateNewBankCommand);
        var added = banks.SelectedBank!;
        Assert.NotSame(bank, added);
        Assert.Equal(added.Name, store.Current.ActiveBank!.Name);
        Run(banks.PrevBankCommand);
        Assert.Same(bank, banks.SelectedBank);
        Assert.Equal(bank.Name, store.Current.ActiveBank!.Name);
        Run(banks.NextBankCommand);
        Assert.Equal(added.Name, store.Current.ActiveBank!.Name);
        window.Close();
    }

    [AvaloniaFact]
    public void LoopOnTheBankToolbar_TakesNextProgramFromTheLastToTheFirst_AndOffStaysOnTheLast()
    {
        var (main, banks, store) = OpenMain();
        var bank = banks.SelectedBank!;
        Run(banks.CreateNewProgramCommand);
        Run(banks.CreateNewProgramCommand);
        var mainWindow = OpenProgramsPage(main);
        var loop = (IToggleProvider)ControlAutomationPeer.CreatePeerForElement(
            mainWindow.GetVisualDescendants().OfType<Control>().Single(c => AutomationProperties.GetAutomationId(c) == "Banks.Loop"));
        foreach (var (looped, next) in new[] { (true, 0), (false, bank.Programs.Count - 1) })
        {
            loop.Toggle();
            bank.SelectedProgram = bank.Programs[^1];
            Settled();
            Run(banks.NextProgramCommand);
            Assert.Equal((looped, bank.Programs[next].Name), (store.Current.ActiveBank!.Looped, store.Current.ActiveProgram!.Name));
        }
        window.Close();
    }

    [AvaloniaFact]
    public void ProgramRenamedAsItsNamingBoxCommits_KeepsItsNameForAnEmptyBlankOrTakenName_AndTakesAFreeOne()
    {
        var (_, banks, store) = OpenMain();
        Run(banks.CreateNewProgramCommand);
        var (program, name) = (banks.SelectedBank!.SelectedProgram!, banks.SelectedBank.SelectedProgram!.Name);
        foreach (var (typed, kept) in new[] { ("", name), ("   ", name), (banks.SelectedBank.Programs[0].Name.ToUpperInvariant(), name), ("Opener", "Opener") })
        {
            // The row's naming box (RalbenorListItem) commits the typed text through its CommitRenameCommand, the program's rename.
            program.RenameCommand.Execute(typed);
            Frame();
            Assert.Equal((kept, kept), (program.Name, store.Current.ActiveProgram!.Name));
        }
        window.Close();
    }

    [AvaloniaFact]
    public void ProgramDraggedByItsHandleToTheTop_ComesFirstInTheBank_AndTheNextProgramFollowsTheNewOrder()
    {
        var (main, banks, store) = OpenMain();
        var bank = banks.SelectedBank!;
        Run(banks.CreateNewProgramCommand);
        Run(banks.CreateNewProgramCommand);
        var names = bank.Programs.Select(p => p.Name).ToList();
        var mainWindow = OpenProgramsPage(main);
        DragRow(mainWindow, "ProgramsList", names.Count - 1, 0);
        string[] moved = [names[^1], .. names[..^1]];
        Assert.Equal(moved, bank.Programs.Select(p => p.Name));
        Assert.Equal(moved, store.Current.ActiveBank!.Programs.Select(p => p.Name));
        bank.SelectedProgram = bank.Programs[0];
        Settled();
        Run(banks.NextProgramCommand);
        Assert.Equal(names[0], store.Current.ActiveProgram!.Name);
        window.Close();
    }

    [AvaloniaFact]
    public void BankDraggedByItsHandleAboveTheFirst_ComesFirstInTheShow_AndTheNextBankFollowsTheNewOrder()
    {
        var (main, banks, store) = OpenMain();
        Run(banks.CreateNewBankCommand);
        var names = banks.Banks.Select(b => b.Name).ToList();
        var mainWindow = OpenProgramsPage(main);
        DragRow(mainWindow, "BanksList", names.Count - 1, 0);
        string[] moved = [names[^1], .. names[..^1]];
        Assert.Equal(moved, banks.Banks.Select(b => b.Name));
        Assert.Equal(moved, store.Current.Banks.Select(b => b.Name));
        banks.SelectedBank = banks.Banks[0];
        Settled();
        Run(banks.NextBankCommand);
        Assert.Equal(names[0], store.Current.ActiveBank!.Name);
        window.Close();
    }

    /// <summary>
    /// The selected bank dropped on the target's row in the show list, with the drop behaviour the window's markup gives it
    /// and the data the bank row's drag carries (ListItemDragBehavior; the headless platform runs no drag loop), until the
    /// copy has opened the target.
    /// </summary>
    private static async Task DropSelectedBankOnShowRow(MainWindowViewModel main, RALBENOR.ViewModels.Show.IShowViewModel target)
    {
        var row = new Panel { DataContext = target, Background = Brushes.Transparent };
        DragDrop.SetAllowDrop(row, true);
        Interaction.GetBehaviors(row).Add(new ShowListItemDropBehavior { ViewModel = main.ProgramViewModel });
        window.Content = row;
        Frame();
        var data = new DataObject();
        data.Set("Bank", main.ProgramViewModel.SelectedBank!);
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
            window.DragDrop(new(200, 150), step, data, DragDropEffects.Copy);
        await ProgramServices.Until(() => main.ShowManager!.LoadedShow == target ? target : null);
        Settled();
    }

    [AvaloniaFact]
    public async Task BankDroppedOnAnotherShowsRow_IsCopiedIntoThatShow_WithItsProgramsAndFaderValues()
    {
        var (main, banks, store) = OpenMain();
        await main.ShowManager!.AddAsync("Bank copy target");
        var target = main.ShowManager.LoadedShow!;
        await main.ShowManager.AddAsync("Bank copy source");
        Settled();
        var fader = (await ProgramServices.PatchDimmers(main, 1, Frame))[0];
        Run(main.EnterEditCommand);
        fader.UserValue = 200;
        Run(banks.CreateNewProgramCommand);
        fader.UserValue = 90;
        Run(main.SaveCommand);

        try
        {
            await DropSelectedBankOnShowRow(main, target);
            var copy = store.Current.Banks.Single(b => b.Programs.Count == 2);
            Assert.Equal([200d, 90d], copy.Programs.Select(p => p.States.Single(f => f.Id == fader.Id).Value));
        }
        finally
        {
            // The other tests open the first listed show: these two leave the list.
            window.Close();
            foreach (var show in new[] { "Bank copy target", "Bank copy source" })
                Directory.Delete(Path.Combine(AppConstraints.ShowsPath, show), true);
        }
    }

    [AvaloniaFact]
    public async Task BankDroppedOnAnotherShowsRow_IsHandledThere_SoTheListAroundTheRowDoesNotTakeItToo()
    {
        var (main, _, _) = OpenMain();
        await main.ShowManager!.AddAsync("Bank drop target");
        var target = main.ShowManager.LoadedShow!;
        await main.ShowManager.AddAsync("Bank drop source");
        Settled();
        try
        {
            // The show's row inside a list that takes the drops its rows leave unhandled.
            var row = new Panel { DataContext = target, Background = Brushes.Transparent };
            DragDrop.SetAllowDrop(row, true);
            Interaction.GetBehaviors(row).Add(new ShowListItemDropBehavior { ViewModel = main.ProgramViewModel });
            var list = new Panel { Children = { row } };
            var reachedList = 0;
            list.AddHandler(DragDrop.DropEvent, (_, _) => reachedList++);
            window.Content = list;
            Frame();
            var data = new DataObject();
            data.Set("Bank", main.ProgramViewModel.SelectedBank!);
            foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
                window.DragDrop(new(200, 150), step, data, DragDropEffects.Copy);
            await ProgramServices.Until(() => main.ShowManager.LoadedShow == target ? target : null);
            Settled();
            Assert.Equal(0, reachedList);
        }
        finally
        {
            window.Close();
            foreach (var show in new[] { "Bank drop target", "Bank drop source" })
                Directory.Delete(Path.Combine(AppConstraints.ShowsPath, show), true);
        }
    }

    [AvaloniaFact]
    public async Task BankDroppedThreeTimesOnAnotherShow_AddsItsFixturesOnce_AndComesUnderAFreeNameEachTime()
    {
        var (main, banks, store) = OpenMain();
        await main.ShowManager!.AddAsync("Bank copies target");
        var target = main.ShowManager.LoadedShow!;
        await main.ShowManager.AddAsync("Bank copies source");
        var source = main.ShowManager.LoadedShow!;
        Settled();
        await ProgramServices.PatchDimmers(main, 1, Frame);
        Run(main.EnterEditCommand);
        Run(banks.CreateNewBankCommand);
        Run(banks.CreateNewProgramCommand);
        Run(main.SaveCommand);
        var name = banks.SelectedBank!.Name;
        try
        {
            for (var drop = 0; drop < 3; drop++)
            {
                main.ShowManager.Load(source);
                await ProgramServices.Until(() => banks.Banks.FirstOrDefault(b => b.Name == name));
                banks.SelectedBank = banks.Banks.Single(b => b.Name == name);
                Settled();
                await DropSelectedBankOnShowRow(main, target);
            }
            // The target's file holds the source's one dimmer once.
            var saved = await App.ServiceProvider.GetRequiredService<RALBENOR.Utils.Interfaces.IStorageService>()
                .LoadShowStateAsync(target.Name, RALBENOR.Data.Logger.SerilogLogger.Instance, CancellationToken.None);
            Assert.Single(saved.Show.Fixtures);
            // The target (no bank of its own on disk), opened from its files, lists each copy after the one before.
            Assert.Equal([name, name + "(1)", name + "(2)"], store.Current.Banks.Select(b => b.Name));
        }
        finally
        {
            window.Close();
            foreach (var show in new[] { "Bank copies target", "Bank copies source" })
                Directory.Delete(Path.Combine(AppConstraints.ShowsPath, show), true);
        }
    }

    [AvaloniaFact]
    public void ProgramEditedInEditMode_IsChangedUntilSavedOrDiscardedThroughTheExitPrompt()
    {
        var (main, _, store) = OpenMain();
        var dialogs = (DialogService)App.ServiceProvider.GetRequiredService<IDialogService>();
        dialogs.OnMainWindowReady(window);
        Run(main.EnterEditCommand);
        Assert.True(main.IsInEditMode);
        var fadeIn = main.SelectedProgramFadeIn;

        // An edit of the program marks the show changed; leaving edit mode asks, and Discard drops it.
        main.SelectedProgramFadeIn = fadeIn + 1.5;
        Frame();
        Assert.True(main.IsAnyDirty);
        Assert.True(main.IsUnsavedPillVisible);
        Assert.True(main.SaveCommand!.CanExecute(null));
        // Leaving ends once the prompt is answered; Edit is entered again only after it has ended.
        var leaving = CommandExecutor.ExecuteCommandAsync(main.EnterLiveCommand);
        Until(() => dialogs.ForegroundWindow is EditModeExitDialog);
        var prompt = Assert.IsType<EditModeExitDialog>(dialogs.ForegroundWindow);
        var discard = prompt.GetVisualDescendants().OfType<Control>().First(c => AutomationProperties.GetAutomationId(c) == "ExitDialog.Discard");
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(discard)).Invoke();
        Until(() => leaving.IsCompleted);
        Assert.True(main.IsInLiveMode);
        Assert.False(main.IsAnyDirty);
        Assert.Equal(fadeIn, main.SelectedProgramFadeIn);

        // Edited again and saved: the change is the saved state, and leaving asks nothing.
        Run(main.EnterEditCommand);
        main.SelectedProgramFadeIn = fadeIn + 2.5;
        Frame();
        // The save ends once the show is written; leaving Edit waits for that, as the next step of a user does.
        var saving = CommandExecutor.ExecuteCommandAsync(main.SaveCommand);
        Until(() => saving.IsCompleted);
        Assert.False(main.IsAnyDirty);
        Assert.False(main.SaveCommand.CanExecute(null));
        Assert.Equal(fadeIn + 2.5, store.Committed.ActiveProgram!.FadeIn);
        Run(main.EnterLiveCommand);
        Until(() => main.IsInLiveMode);
        Assert.IsNotType<EditModeExitDialog>(dialogs.ForegroundWindow);
        window.Close();
    }
}
