using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.DependencyInjection;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Tests;

/// <summary>The program's services and main view model, as Program.Main and App's first step join them.</summary>
internal static class ProgramServices
{
    public static MainWindowViewModel OpenMain(Action<IServiceCollection>? overrides = null)
    {
        Velopack.VelopackApp.Build().Run();
        // The app builder's UseReactiveUI (ConstructionSetup), which lets the ReactiveWindow pages open.
        Splat.Locator.CurrentMutable.Register(() => new global::Avalonia.ReactiveUI.AvaloniaActivationForViewFetcher(), typeof(ReactiveUI.IActivationForViewFetcher));
        ServiceProviderAccessor.Provider = ServiceRegistration.Build(overrides: s => { OnThisTestsDispatcher(s); overrides?.Invoke(s); });
        // App's first step: service locators, the seeded fixture library, the core services.
        EarlyStartup.Bootstrap(App.ServiceProvider);
        var main = new MainWindowViewModel(App.ServiceProvider.GetRequiredService<ViewModelServices>(),
            new Dictionary<ToggleInstance, RalbenorToggle> { [ToggleInstance.IsLocked] = new(), [ToggleInstance.Invert] = new() }, new(), new());
        LateBoundServices.MainWindowViewModel = main;
        return main;
    }

    /// <summary>The services' UI-thread work held to this test's dispatcher (see <see cref="UiDispatcherThread"/>).</summary>
    public static void OnThisTestsDispatcher(IServiceCollection services)
    {
        var uiThread = new UiDispatcherThread(global::Avalonia.Threading.Dispatcher.UIThread);
        services.AddSingleton<RALBENOR.Data.ITimingProvider>(uiThread).AddSingleton<RALBENOR.Avalonia.Utils.Threading.IUiThreadScheduler>(uiThread);
    }

    /// <summary>The first listed show opened as the window opens it; the window is the frame clock of the UI tick service the bank view models follow the show state by.</summary>
    public static void OpenFirstShow(MainWindowViewModel main, global::Avalonia.Controls.Window window)
    {
        window.Show();
        ((UiTickService)App.ServiceProvider.GetRequiredService<IUiTickService>()).Attach(window);
        main.AttachInitialProgrammerState();
        EarlyStartup.InitializeUserFixtureShowService(App.ServiceProvider);
        main.ShowManager!.Select(main.ShowManager.Shows[0].Name);
    }

    /// <summary>The window the dialogs open over, handed to the dialog service as the main window's opening hands it, once the start's deferred steps have run.</summary>
    public static (global::Avalonia.Controls.Window Owner, IDialogService Dialogs) ShowDialogOwner(MainWindowViewModel main)
    {
        main.CompleteDeferredInitialization();
        var owner = new global::Avalonia.Controls.Window();
        owner.Show();
        var dialogs = App.ServiceProvider.GetRequiredService<IDialogService>();
        dialogs.OnMainWindowReady(owner);
        return (owner, dialogs);
    }

    /// <summary>Dimmers patched into the open show at channels 1, 2, ..., none selected; their faders in that order, once the frames have run.</summary>
    public static async Task<IFaderViewModel[]> PatchDimmers(MainWindowViewModel main, int count, Action frame)
    {
        var fixtures = (FixturesViewModel)main.FixturesViewModel;
        for (var n = 1; n <= count; n++)
            await fixtures.AddFinalFixtureAsync(new FixtureRecord { Id = Guid.NewGuid(), Name = $"Dimmer {n}", Universe = 1, StartChannel = (ushort)n, ChannelCount = 1,
                Source = FixtureSource.Manual, Channels = [new ChannelRecord(Guid.NewGuid(), 0, new LedChannelMetadata { Name = "Dimmer", Function = ChannelType.Dimmer })] }, n, global::Avalonia.Media.Colors.White);
        fixtures.ApplyFixtureSelection([]);
        frame();
        return fixtures.UniverseFixtures.OrderBy(f => f.FixtureName).Select(f => f.Faders[0]).ToArray();
    }

    /// <summary>Runs the UI thread's jobs until the probe holds (about 10 s at most).</summary>
    public static async Task<T> Until<T>(Func<T?> probe, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(probe))] string what = "") where T : class
    {
        for (var i = 0; i < 500; i++)
        {
            global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            if (probe() is { } found)
                return found;
            await Task.Delay(20);
        }
        throw new TimeoutException($"waited for {what}");
    }
}
