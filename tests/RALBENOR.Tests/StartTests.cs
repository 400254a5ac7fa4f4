using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Models;
using RALBENOR.DependencyInjection;
using RALBENOR.Utils.Migration;
using RALBENOR.ViewModels;
using RALBENOR.Windows;
using Xunit;

namespace RALBENOR.Tests;

/// <summary>The program's start: the prompts App puts up before the main window is used.</summary>
public class StartTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ralbenor-start-").FullName;

    public StartTests()
    {
        // The migration prompt's view model takes its texts from the app-wide provider.
        ServiceProviderAccessor.Provider = new ServiceCollection()
            .AddSingleton<ILocalizationViewModel>(new KeyLocalization())
            .BuildServiceProvider();
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private static void Press(Window window, string name) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(window.FindControl<RalbenorButton>(name)!)).Invoke();

    [AvaloniaFact]
    public async Task Migration_backup_prompt_backs_up_the_shows_on_accept_and_closes()
    {
        var shows = Path.Combine(_dir, "Shows");
        Directory.CreateDirectory(Path.Combine(shows, "My Show"));
        File.WriteAllText(Path.Combine(shows, "My Show", "show.xml"), "<Show/>");
        var service = new MigrationBackupService();
        Assert.True(service.NeedsBackup(shows));

        var window = new MigrationBackupWindow(service, shows);
        window.Show();
        Press(window, "AcceptButton");
        for (var i = 0; i < 200 && window.IsVisible; i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.False(window.IsVisible);
        Assert.False(window.UserDeclined);
        Assert.Equal(MigrationBackupOutcome.Completed, window.Result!.Outcome);
        Assert.True(File.Exists(window.Result.BackupZipPath));
        Assert.False(service.NeedsBackup(shows));
    }

    [AvaloniaFact]
    public void Migration_backup_prompt_closed_unanswered_is_declined_and_backs_nothing_up()
    {
        var window = new MigrationBackupWindow(new MigrationBackupService(), Path.Combine(_dir, "Shows"));
        window.Show();
        Press(window, "CloseButton");

        Assert.False(window.IsVisible);
        Assert.True(window.UserDeclined);
        Assert.Null(window.Result);
    }

    [AvaloniaFact]
    public void Whats_new_window_shows_the_release_and_closes_on_got_it_or_the_close_button()
    {
        var release = new VersionHistoryEntry("2026.1", "Stable", "2026-01-15",
            new ReleaseNotes("", new[] { new NoteEntry("Visualiser") }, Array.Empty<NoteEntry>(), Array.Empty<NoteEntry>()));

        foreach (var button in new[] { "GotItButton", "CloseButton" })
        {
            var viewModel = new WhatsNewWindowViewModel(release);
            var window = new WhatsNewWindow(viewModel);
            window.Show();
            Assert.Same(viewModel, window.DataContext);
            Assert.True(viewModel.HasFeatures);
            Assert.False(viewModel.HasFixes);
            Assert.NotNull(viewModel.Localization);

            Press(window, button);
            Assert.False(window.IsVisible);
        }
    }
}
