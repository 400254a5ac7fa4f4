/*
 * Starts the program's services and main view model the way ProgramServices.OpenMain does, but
 * also keeps a copy of the service registrations from the build's overrides hook. The first test
 * resolves every non-generic-definition registered type, plus two types looked up elsewhere, and
 * collects all failures into one assertion. The second test runs two starts against the same show
 * on disk. Start opens or creates the named show, Frame pumps the dispatcher and forces render
 * ticks, and the second start reads the first start's saved and unsaved values back from the
 * configuration store.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Audio;
using RALBENOR.Avalonia;
using RALBENOR.Data.Services;
using RALBENOR.DependencyInjection;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The program's service registrations, and the show's saving to disk through them.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class ServiceRegistrationTests
{
    /// <summary>The program's services and main view model as ProgramServices.OpenMain joins them, with the registrations read out.</summary>
    private static (MainWindowViewModel Main, IReadOnlyList<ServiceDescriptor> Registered) OpenMain()
    {
        IReadOnlyList<ServiceDescriptor> registered = [];
        Velopack.VelopackApp.Build().Run();
        // The copy is taken before OnThisTestsDispatcher adds its two singletons, so the list
        // holds only what was registered before this callback ran.
        ServiceProviderAccessor.Provider = ServiceRegistration.Build(overrides: s => { registered = s.ToList(); ProgramServices.OnThisTestsDispatcher(s); });
        EarlyStartup.Bootstrap(App.ServiceProvider);
        var main = new MainWindowViewModel(App.ServiceProvider.GetRequiredService<ViewModelServices>(),
            new Dictionary<ToggleInstance, RalbenorToggle> { [ToggleInstance.IsLocked] = new(), [ToggleInstance.Invert] = new() }, new(), new());
        // Set before anything is resolved in the tests; the first test's last assertion expects
        // IFixturesViewModel to resolve to this main's FixturesViewModel.
        LateBoundServices.MainWindowViewModel = main;
        return (main, registered);
    }

    [AvaloniaFact]
    public void EveryRegisteredService_AndEveryServiceTheProgramLooksUpByType_Resolves()
    {
        var (main, registered) = OpenMain();
        // Besides the registrations: what the main window's merge set-up and the fixture drag behaviours look up.
        var looked = new[] { typeof(IAudioLevelSource), typeof(IFixturesViewModel) };
        var failed = new List<string>();
        // Open generic definitions cannot be resolved by GetService, so they are skipped. Distinct
        // keeps a type registered several times, or listed in both sources, to one check.
        foreach (var type in registered.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Concat(looked).Distinct())
        {
            // A throwing resolution is recorded rather than rethrown, so one broken service does
            // not hide the failures after it.
            try
            {
                if (App.ServiceProvider.GetService(type) is null)
                    failed.Add(type.Name + ": not registered");
            }
            catch (Exception e)
            {
                failed.Add(type.Name + ": " + e.GetType().Name + " " + e.Message);
            }
        }
        Assert.Empty(failed);
        Assert.Same(main.FixturesViewModel, App.ServiceProvider.GetService<IFixturesViewModel>());
    }

    /// <summary>A start: the program's services, the shows listed from disk, and the named show opened.</summary>
    private static (MainWindowViewModel Main, IConfigurationStore Store, Window Window) Start(string show)
    {
        var (main, _) = OpenMain();
        var window = new Window();
        window.Show();
        ((UiTickService)App.ServiceProvider.GetRequiredService<IUiTickService>()).Attach(window);
        main.AttachInitialProgrammerState();
        EarlyStartup.InitializeUserFixtureShowService(App.ServiceProvider);
        // On the first start the show list may lack the name, so the show is created; the second
        // start finds it and selects it. AddAsync is waited on synchronously on the test's UI
        // thread.
        if (main.ShowManager!.Shows.All(s => s.Name != show))
            main.ShowManager.AddAsync(show).GetAwaiter().GetResult();
        else
            main.ShowManager.Select(show);
        Frame(window);
        return (main, App.ServiceProvider.GetRequiredService<IConfigurationStore>(), window);
    }

    private static void Frame(Window window)
    {
        // Each round runs queued jobs, then invalidates the window and forces a render tick. Work
        // that one tick queues is therefore run in the next round, and the last RunJobs drains
        // what the third tick queued.
        for (var i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            window.InvalidateVisual();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void ShowSaved_AndMasterChangedWithoutSaving_AreReadBackByTheNextStart()
    {
        var (main, store, window) = Start("Saved show");
        // The fade-in is changed while in edit mode, and the save that follows must leave nothing
        // dirty.
        CommandExecutor.ExecuteCommand(main.EnterEditCommand!);
        main.SelectedProgramFadeIn = 3.5;
        Frame(window);
        CommandExecutor.ExecuteCommand(main.SaveCommand!);
        Frame(window);
        Assert.False(main.IsAnyDirty);

        // The master is written at once: no save follows, and nothing is left unsaved.
        ((FixturesViewModel)main.FixturesViewModel).MasterLevel = 40;
        Frame(window);
        // Only the master level changed after the save, so a false here shows that it never marked
        // the show dirty.
        Assert.False(main.IsAnyDirty);
        window.Close();

        var (next, nextStore, nextWindow) = Start("Saved show");
        Assert.Equal("Saved show", next.ShowManager!.LoadedShow!.Name);
        // The store of a new start, over the same show file, must hold the saved fade-in.
        Assert.Equal(3.5, nextStore.Committed.ActiveProgram!.FadeIn);
        // The master is set as 40 on the view model but read back as 0.4 from the store, so 0 to
        // 100 on screen is 0 to 1 when stored; compared to six decimal places.
        Assert.Equal(0.4, nextStore.Committed.MasterLevel, 6);
        nextWindow.Close();
    }
}
