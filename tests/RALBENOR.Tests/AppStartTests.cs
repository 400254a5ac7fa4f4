using System.Runtime.CompilerServices;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.DependencyInjection;
using RALBENOR.Services;
using RALBENOR.ViewModels;
using RALBENOR.Windows;
using ReactiveUI;
using Velopack;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The program's start as Program.Main joins it: services, then App on a classic desktop lifetime.</summary>
[Collection(RALBENOR.Tests.Output.ArtNetPortCollection.Name)]
public class AppStartTests
{
    private static void Press(Window window, string name) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(window.FindControl<RalbenorButton>(name)!)).Invoke();

    /// <summary>Runs the UI thread's jobs until the probe finds something (about 60 s at most).</summary>
    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 3000; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found)
                return found;
            await Task.Delay(20);
        }
        // App's startup phases are in the program's log: its last lines tell where the start stopped.
        var log = Directory.GetFiles(AppConstraints.LogsFolderPath).Max()!;
        throw new TimeoutException("The start stopped; log tail:\n" + string.Join("\n", File.ReadLines(log).TakeLast(15)));
    }

    /// <summary>
    /// The test run is a desktop user with no RALBENOR data yet, whose home is a temp folder: set
    /// before any test reads a user-data path (the data root is fixed at the first read), and
    /// nothing the start reaches leaves this machine.
    /// </summary>
    [ModuleInitializer]
    internal static void UseATempHome()
    {
        var home = Directory.CreateTempSubdirectory("ralbenor-home-").FullName;
        foreach (var folder in new[] { "Documents", ".config", ".local/share" })
            Directory.CreateDirectory(Path.Combine(home, folder));
        Environment.SetEnvironmentVariable("HOME", home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(home, true); } catch (Exception) { } };
        Environment.SetEnvironmentVariable("RALBENOR_UPDATE_URL", "http://127.0.0.1:9/ralbenor");
        Environment.SetEnvironmentVariable("RALBENOR_FIRMWARE_FEED_URL", "http://127.0.0.1:9/firmware/");
        Environment.SetEnvironmentVariable("RALBENOR_LICENSE_URL", "http://127.0.0.1:9/");
        Environment.SetEnvironmentVariable("RALBENOR_SCAN_ADDRESS", "127.0.0.1");
    }

    [AvaloniaFact]
    public async Task First_launch_accepts_the_eula_and_shows_the_main_window_on_the_faders_tab()
    {
        var previousScheduler = RxApp.MainThreadScheduler;
        try
        {
            Assert.StartsWith(Environment.GetEnvironmentVariable("HOME")!, AppConstraints.RalbenorFolder);
            // A first launch: no preferences yet (other tests of the run may have saved some).
            if (File.Exists(AppConstraints.PreferencesPath)) File.Delete(AppConstraints.PreferencesPath);

            // Program.Main's steps, apart from crash reporting (its DSN is not on this machine), and
            // what its app builder adds to Avalonia's set-up (icons, ReactiveUI on the dispatcher).
            VelopackApp.Build().Run();
            ServiceProviderAccessor.Provider = ServiceRegistration.Build(overrides: ProgramServices.OnThisTestsDispatcher);
            var builder = RALBENOR.Desktop.Program.BuildAvaloniaApp();
            builder.AfterPlatformServicesSetupCallback(builder);
            builder.AfterSetupCallback(builder);
            // ReactiveUI's main thread stays this test's dispatcher (Avalonia's, on the same thread): the program stays up after the test.
            RxApp.MainThreadScheduler = previousScheduler;
            using var lifetime = new ClassicDesktopStyleApplicationLifetime();
            var app = new App { ApplicationLifetime = lifetime };
            app.Initialize();
            app.OnFrameworkInitializationCompleted();

            // The prompts come up over the main window; the user backs the shows up if asked, and
            // accepts the licence agreement.
            var dialogs = App.ServiceProvider.GetRequiredService<IDialogService>();
            var eula = await Until(() => dialogs.ForegroundWindow is { IsVisible: true } and (EulaWindow or MigrationBackupWindow) ? dialogs.ForegroundWindow : null);
            if (eula is MigrationBackupWindow backup)
            {
                Press(backup, "AcceptButton");
                eula = await Until(() => dialogs.ForegroundWindow as EulaWindow);
            }
            Press(eula, "AcceptButton");
            var settings = App.ServiceProvider.GetRequiredService<IAppSettings>();
            await Until(() => settings.EulaAcceptedVersion == "2026.1" ? settings : null);
            Assert.Contains("2026.1", File.ReadAllText(AppConstraints.PreferencesPath));
            // The start made this install's id and saved it.
            Assert.NotEqual(Guid.Empty, settings.Preferences.ApplicationInstanceId);
            Assert.Contains(settings.ApplicationInstanceId, File.ReadAllText(AppConstraints.PreferencesPath));

            var mainWindow = Assert.IsType<MainWindow>(lifetime.MainWindow);
            Assert.True(mainWindow.IsVisible);
            Assert.Equal(1, mainWindow.Opacity);
            var viewModel = Assert.IsType<MainWindowViewModel>(mainWindow.DataContext);
            var tabs = mainWindow.GetLogicalDescendants().OfType<TabControl>().First();
            var faders = Assert.IsType<TabItem>(tabs.SelectedItem);
            Assert.Equal(0, tabs.SelectedIndex);
            Assert.Equal(viewModel.LocalizationStrings["Faders"], faders.Header);
            Assert.True(mainWindow.FindControl<Control>("MasterLevel")!.IsEffectivelyVisible);
        }
        finally
        {
            // The program stays up (closing its main window is its quit, which ends the process);
            // its Art-Net listener lets port 6454 go for the tests after it.
            ServiceProviderAccessor.Provider?.GetService<RALBENOR.Output.ArtNetReceive.IArtNetReceiver>()?.Stop();
            RxApp.MainThreadScheduler = previousScheduler;
        }
    }
}
