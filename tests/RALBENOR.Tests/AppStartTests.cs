using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.DependencyInjection;
using RALBENOR.Services;
using RALBENOR.Utils;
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

    /// <summary>
    /// Program.Main's steps, apart from crash reporting (its DSN is not on this machine), and what its
    /// app builder adds to Avalonia's set-up (icons, ReactiveUI on the dispatcher).
    /// </summary>
    private static ClassicDesktopStyleApplicationLifetime StartTheProgram()
    {
        var scheduler = RxApp.MainThreadScheduler;
        VelopackApp.Build().Run();
        ServiceProviderAccessor.Provider = ServiceRegistration.Build(overrides: ProgramServices.OnThisTestsDispatcher);
        var builder = RALBENOR.Desktop.Program.BuildAvaloniaApp();
        builder.AfterPlatformServicesSetupCallback(builder);
        builder.AfterSetupCallback(builder);
        // ReactiveUI's main thread stays this test's dispatcher (Avalonia's, on the same thread): the program stays up after the test.
        RxApp.MainThreadScheduler = scheduler;
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        var app = new App { ApplicationLifetime = lifetime };
        app.Initialize();
        app.OnFrameworkInitializationCompleted();
        return lifetime;
    }

    [AvaloniaFact]
    public async Task Dmx_remote_kept_in_the_preferences_moves_the_master_after_each_start()
    {
        var previousScheduler = RxApp.MainThreadScheduler;
        // The user's remote control, kept in the preferences: universe 3, Master on channel 5 (its
        // index 4), listened for on this machine; the licence agreement accepted. No saved mappings:
        // the remote comes from the preferences.
        var preferences = SettingsFileService.Load<Preferences>(AppConstraints.PreferencesPath);
        preferences.EulaAcceptedVersion = "2026.1";
        preferences.RemoteControl = new RemoteControlPreferences { DmxEnabled = true, DmxUniverse = 3, MasterLevelChannel = 4, DmxNetworkAddress = "127.0.0.1", DmxNetworkMask = "255.255.255.255" };
        SettingsFileService.Save(preferences, AppConstraints.PreferencesPath);
        var savedMappings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALBENOR", "GlobalAutomations.json");
        if (File.Exists(savedMappings)) File.Delete(savedMappings);
        using var node = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        void Send(short universe, byte value)
        {
            var packet = RALBENOR.Tests.Output.ArtNetInputTests.ArtDmx(universe, 0, 0, 0, 0, value);
            node.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 6454));
        }

        // The program started, then started again (a restart) on the same preferences.
        foreach (var (value, other) in new[] { ((byte)64, (byte)30), ((byte)90, (byte)20) })
        {
            try
            {
                using var lifetime = StartTheProgram();
                var dialogs = App.ServiceProvider.GetRequiredService<IDialogService>();
                var master = await Until(() =>
                {
                    // The user backs the shows up if asked.
                    if (dialogs.ForegroundWindow is MigrationBackupWindow { IsVisible: true } backup && backup.FindControl<RalbenorButton>("AcceptButton")!.IsEnabled)
                        Press(backup, "AcceptButton");
                    return (lifetime.MainWindow as MainWindow)?.FindControl<RalbenorKnob>("MasterLevel") is { } knob
                        && App.ServiceProvider.GetRequiredService<ViewModelServices>().GlobalAutomationService.FindMappingByDmx(3, 4) is not null ? knob : null;
                });
                var seen = new List<double>();
                using var _ = master.GetObservable(RalbenorKnob.ValueProperty).Subscribe(seen.Add);

                // Channel 5 of universe 2 does nothing; of universe 3, it moves the Master knob (sent
                // until it does: the mapping's wiring follows it by a moment).
                await Until(() =>
                {
                    Send(2, other);
                    Send(3, value);
                    return master.Value == value ? master : null;
                });
                Assert.DoesNotContain(other, seen);
            }
            finally
            {
                ServiceProviderAccessor.Provider?.GetService<RALBENOR.Output.ArtNetReceive.IArtNetReceiver>()?.Stop();
                RxApp.MainThreadScheduler = previousScheduler;
            }
        }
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

            using var lifetime = StartTheProgram();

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
