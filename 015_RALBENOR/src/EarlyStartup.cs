using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.State;
using RALBENOR.Merge;
using RALBENOR.Models;
using RALBENOR.Pages;
using RALBENOR.Utils;
using RALBENOR.Utils.Interfaces;

namespace RALBENOR
{
    /// <summary>
    /// The startup steps App runs, in order. Most are ServiceProviderSetup's methods under the
    /// names App calls them by.
    /// </summary>
    internal static class EarlyStartup
    {
        /// <summary>
        /// Wires the service locators and starts the core services, then repairs folders and
        /// recovers saves a crash interrupted.
        /// </summary>
        public static void Bootstrap(IServiceProvider services)
        {
            ServiceProviderSetup.InitializeServices(services);
            ServiceProviderSetup.HandleInterruptedSaves(services);
            ServiceProviderSetup.MarkPageIntrosSeenOnFreshInstall(services);
            ServiceProviderSetup.MarkWhatsNewSeenOnFreshInstall(services);
        }

        /// <summary>
        /// Lists the user's shows from storage (a default show when there are none).
        /// </summary>
        public static void InitializeUserFixtureShowService(IServiceProvider services)
        {
            if (services.GetRequiredService<IShowManager>() is ShowManager { IsInitialized: false } showManager)
                showManager.Initialize();
        }

        /// <summary>
        /// Resolving the sanitizer loads the user's GDTF library and hands it to the channel
        /// metadata enricher, before the show load reads fixtures.
        /// </summary>
        public static void InitializeUserGdtfFixtureService(IServiceProvider services)
        {
            services.GetRequiredService<IShowStateSanitizer>();
        }

        /// <summary>
        /// Builds the fixture library over the initialised fixture service.
        /// </summary>
        public static void InitializeUserLibraryService(IServiceProvider services)
        {
            services.GetRequiredService<TalvoliaLibrary>();
        }

        public static void InitializeMerge(IServiceProvider services)
            => ServiceProviderSetup.InitializeOscillation(services);

        /// <summary>
        /// Builds the main window and its view model, makes it the app's main window and hands it
        /// to the dialog service.
        /// </summary>
        public static async Task<MainWindow> CreateMainWindowAsync(
            IServiceProvider services,
            ILoadingProgressService progress,
            Task<ShowWithBanksState?> loadShowDataTask,
            Func<Task>? initializeAppServicesAsync = null)
        {
            var mainWindow = await ServiceProviderSetup.LoadMainWindow(services, progress, loadShowDataTask!, initializeAppServicesAsync);
            ServiceProviderSetup.SetMainWindow(mainWindow);
            ServiceProviderSetup.AttachDialogService(services, mainWindow);
            return mainWindow;
        }

        /// <summary>
        /// The splash is shown topmost; once the main window exists it must not stay above it
        /// or above other applications.
        /// </summary>
        public static void OverrideSplashWindowTopmost(MainWindow mainWindow)
        {
            if (global::Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                return;
            foreach (var splash in desktop.Windows.OfType<RalbenorLedMappingSplashScreen>())
                splash.Topmost = false;
            mainWindow.Topmost = false;
        }

        /// <summary>
        /// Logs the merge engine's state once the main window is shown.
        /// </summary>
        public static void LogMergeProbe(IServiceProvider services, MainWindow mainWindow)
        {
            var merge = services.GetService<IMergeService>();
            if (merge is null)
                return;
            services.GetRequiredService<IRalbenorLogger>().LogInfo(
                "Merge probe after main window shown",
                new Dictionary<string, string>
                {
                    ["IsRunning"] = merge.IsRunning.ToString(),
                    ["State"] = merge.State.ToString(),
                    ["ContributorCount"] = merge.ContributorCount.ToString(),
                    ["TargetFps"] = merge.TargetFps.ToString(),
                    ["MainWindowVisible"] = mainWindow.IsVisible.ToString(),
                });
        }

        public static void CompleteDeferredInitialization(MainWindow mainWindow, IRalbenorLogger logger)
            => ServiceProviderSetup.CompleteDeferredInitialization(mainWindow, logger);

        /// <summary>
        /// Brings the main window to the front with keyboard focus once the startup prompts are
        /// done.
        /// </summary>
        public static void AutoFocusMainWindow(MainWindow mainWindow)
        {
            if (mainWindow.WindowState == WindowState.Minimized)
                mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
            mainWindow.Focus();
        }
    }
}
