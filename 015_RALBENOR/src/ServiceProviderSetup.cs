/*
 * Static startup helpers that pull services out of the dependency-injection container and run them
 * in a fixed order. InitializeServices publishes the container and logger through static
 * accessors, builds the cross-assembly service accessor and makes the instance id. It then seeds
 * the writable database and initializes fixtures, storage and the display controller.
 * LoadMainWindow publishes localized control text, then builds the main window and its view-model.
 * The remaining helpers repair folder names and recover saves, mark intros and release notes as
 * seen on fresh installs, and pass the finished window to static state, the dialog service and
 * deferred initialization.
 */
using DynamicData;
using RALBENOR.DependencyInjection;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Localization;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Models;
using RALBENOR.Rendering.Services;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Interfaces;
using RALBENOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.PageIntros;

namespace RALBENOR
{
    internal static class ServiceProviderSetup
    {
        /// <summary>
        /// Wires up the service locator and initializes the startup services
        /// </summary>
        public static void InitializeServices(IServiceProvider services)
        {
            // These are assigned first, so the static logger and service locator are set before
            // any later step resolves services or logs through them.
            App.Logger = services.GetRequiredService<IRalbenorLogger>();
            RALBENOR.Avalonia.ServiceLocator.Provider = services;

            // Wire up cross-assembly service accessor
            RALBENOR.Avalonia.AvaloniaServiceAccessor.Instance = new AvaloniaServiceAccessorImpl(
                services.GetRequiredService<RALBENOR.Avalonia.Tutorial.ITutorialService>(),
                services.GetRequiredService<global::RALBENOR.Data.Services.IVisibleFaderTracker>(),
                services.GetRequiredService<RALBENOR.Avalonia.IRalbenorAvaloniaFabric>(),
                services.GetRequiredService<IAppSettings>(),
                services.GetRequiredService<ITimingProvider>());

            // The instance id is made before the Sentry context manager reads it.
            services.GetRequiredService<IAppSettings>().EnsureApplicationInstanceId();
            // Resolve the Sentry context manager eagerly so it is constructed at startup.
            services.GetRequiredService<ISentryContextManager>();

            // Seeding runs before the fixture and storage services initialize, so they start
            // against the writable database copy whenever it could be made; seeding failures are
            // swallowed and logged.
            EnsureUserDatabaseSeeded(services);

            // Initialize core services
            services
                .GetRequiredService<IFixtureService>()
                .Initialize();

            // Unlike the display controller below, exceptions from fixture or storage
            // initialization are not caught here and propagate to the caller.
            services
                .GetRequiredService<IStorageService>()
                .Initialize();

            // Initialize the display controller; a failure here is logged and does not
            // abort startup.
            try
            {
                services.GetRequiredService<IDisplayController>().Initialize();
            }
            catch (Exception displayInitEx)
            {
                services.GetRequiredService<IRalbenorLogger>().LogException(displayInitEx);
            }

            // These two info lines are reached only when every step above either succeeded or had
            // its failure caught.
            var logger = services.GetRequiredService<IRalbenorLogger>();
            logger.LogInfo("InitializeServices (DI)");
            var settings = services.GetRequiredService<IAppSettings>();
            // Log SentryInstanceId
            logger.LogInfo($"Sentry InstanceId: {settings.ApplicationInstanceId}");
        }

        public static void InitializeOscillation(IServiceProvider serviceProvider)
        {
            // Both callbacks passed to the merge initialization service return null.
            serviceProvider.GetRequiredService<IMergeInitializationService>()
                .InitializeMergeService(
                    () => null,
                    () => null);
        }

        /// <summary>
        /// Constructs the main window and its view-model
        /// </summary>
        public static async Task<MainWindow> LoadMainWindow(
            IServiceProvider serviceProvider,
            ILoadingProgressService progress,
            Task<ShowWithBanksState> loadShowDataTask,
            Func<Task>? initializeAppServicesAsync = null)
        {
            // Control text is published into the application resources before the window is
            // constructed, so those resources already exist while it is built.
            SetupLocalizationResources(serviceProvider
                .GetRequiredService<ILocalizationViewModel>());

            var loadWindowAwaitable = new MainWindow();

            // The optional callback runs after the window exists but before its view-model is
            // created; when it is null it is skipped.
            if (initializeAppServicesAsync is not null)
                await initializeAppServicesAsync();

            // Create the MainWindow's view-model.
            await loadWindowAwaitable.CreateViewModelAsync(progress, loadShowDataTask);

            return loadWindowAwaitable;
        }

        /// <summary>
        /// Publishes localized control text as application resources and keeps it in sync.
        /// </summary>
        private static void SetupLocalizationResources(ILocalizationViewModel localizationViewModel)
        {
            // Without a running application nothing is published and no change handler is
            // attached.
            if (global::Avalonia.Application.Current is not { } application)
                return;

            ControlText.Publish(
                application.Resources,
                localizationViewModel.FindLocalizedStringOrReturnTheKey);

            // Republish on every later language or dictionary switch.
            localizationViewModel.PropertyChanged += (_, e) =>
            {
                // Only a change of Strings republishes. The handler is never removed, so it keeps
                // the application and view-model referenced.
                if (e.PropertyName == nameof(ILocalizationViewModel.Strings))
                {
                    ControlText.Publish(
                        application.Resources,
                        localizationViewModel.FindLocalizedStringOrReturnTheKey);
                }
            };
        }

        /// <summary>
        /// Repairs folder names that can't be opened, tells the operator about each rename,
        /// then recovers saves that a crash interrupted.
        /// </summary>
        public static void HandleInterruptedSaves(IServiceProvider serviceProvider)
        {
            var storage = serviceProvider.GetRequiredService<IStorageService>();
            // Each renamed folder is announced before RecoverInterruptedSaves runs, so recovery
            // works on the repaired names.
            var renamedFolders = storage.RepairUnopenableFolderNames();
            foreach (var folder in renamedFolders)
                NotifyFolderRenamed(serviceProvider, folder);
            storage.RecoverInterruptedSaves();
        }

        public static void MarkPageIntrosSeenOnFreshInstall(IServiceProvider serviceProvider)
        {
            PageIntroPresenter.MarkAllSeenOnFreshInstall(
                serviceProvider.GetRequiredService<IAppSettings>(),
                null);
        }

        public static void MarkWhatsNewSeenOnFreshInstall(IServiceProvider serviceProvider)
        {
            WhatsNewService.MarkSeenOnFreshInstall(
                serviceProvider.GetRequiredService<IAppSettings>(),
                AppVersion.Current);
        }

        public static void RunStartupPopups(MainWindow mainWindow)
        {
            // RunStartupPopupsAsync is called without await, so this method returns without
            // waiting for the popups.
            mainWindow.RunStartupPopupsAsync();
        }

        public static void SetMainWindow(MainWindow mainWindow)
        {
            App.MainWindow = mainWindow;
        }

        public static void AttachDialogService(IServiceProvider serviceProvider, MainWindow mainWindow)
        {
            serviceProvider.GetRequiredService<IDialogService>().OnMainWindowReady(mainWindow);
        }

        public static void CompleteDeferredInitialization(MainWindow mainWindow, IRalbenorLogger logger)
        {
            // Deferred initialization runs only when the window's DataContext is a
            // MainWindowViewModel; otherwise the debug log records the skip.
            if (mainWindow.DataContext is MainWindowViewModel viewModel)
            {
                try
                {
                    viewModel.CompleteDeferredInitialization();
                    ClaudeDebugLog.Write("[Startup] CompleteDeferredInitialization done");
                }
                catch (Exception ex)
                {
                    // A failure is written to the debug log with its type and message and logged
                    // through the logger. It is not rethrown, so startup continues.
                    ClaudeDebugLog.Write($"[Startup] CompleteDeferredInitialization THREW {ex.GetType().Name}: {ex.Message}");
                    logger.LogException(ex);
                }
            }
            else
            {
                ClaudeDebugLog.Write("[Startup] CompleteDeferredInitialization skipped — DataContext was not MainWindowViewModel");
            }
        }

        /// <summary>
        /// Seeds the writable fixture database from the bundled database file.
        /// </summary>
        private static void EnsureUserDatabaseSeeded(IServiceProvider serviceProvider)
        {
            try
            {
                var settings = serviceProvider.GetRequiredService<IAppSettings>();
                IRalbenorLogger? logger = serviceProvider.GetRequiredService<IRalbenorLogger>();

                // The bundled source file sits under the application's base directory; the
                // destination is the writable location taken from settings.
                var sourcePath = System.IO.Path.Combine(
                    AppContext.BaseDirectory,
                    AppConstraints.RalbenorDatabaseFile);
                var destinationPath = settings.GetWritableDatabaseFullFileName();
                FixtureDatabaseSeeder.EnsureSeeded(sourcePath, destinationPath, logger);
            }
            catch (Exception ex)
            {
                // The logger lookup and call are guarded themselves, so nothing escapes this
                // method even if logging fails.
                try { serviceProvider.GetRequiredService<IRalbenorLogger>().LogException(ex); } catch { }
            }
        }

        /// <summary>
        /// Records a breadcrumb, updates the startup show settings when a show folder was
        /// renamed, and notifies the operator.
        /// </summary>
        private static void NotifyFolderRenamed(
            IServiceProvider serviceProvider, RALBENOR.Utils.RenamedFolder folder)
        {
            // A null Show marks the renamed folder as a show; otherwise it is a bank inside the
            // named show. This choice picks both the breadcrumb label and the message.
            RALBENOR.Utils.Analytics.Breadcrumbs.Drop(
                "Show", "FolderRenamed",
                folder.Show is null ? "show" : "bank");

            // Only a show rename touches settings: the startup show name and the last-show
            // preference both go through PinAfterRename with the old and new names, and are then
            // saved.
            if (folder.Show is null)
            {
                // The global last-show pin and the persisted startup pin both point at the
                // show; a stale name there just fails at next launch.
                var settings = serviceProvider.GetRequiredService<IAppSettings>();
                settings.StartupShowName = RALBENOR.Data.Shows.StartupShowResolver.PinAfterRename(
                    settings.StartupShowName, folder.OldName, folder.NewName);
                settings.Preferences.LastShow = RALBENOR.Data.Shows.StartupShowResolver.PinAfterRename(
                    settings.Preferences.LastShow, folder.OldName, folder.NewName);
                settings.Save();
            }

            var localization = serviceProvider.GetRequiredService<ILocalizationViewModel>();
            // The show message is formatted with the old and new names; the bank message also gets
            // the show as a third argument. The notification expires after 15 seconds.
            serviceProvider.GetRequiredService<RALBENOR.Data.Services.INotificationService>().Notify(new RALBENOR.Data.Services.AppNotification(
                localization.FindLocalizedStringOrReturnTheKey("FolderRenamedTitle"),
                folder.Show is null
                    ? string.Format(localization.FindLocalizedStringOrReturnTheKey("ShowFolderRenamedMessage"), folder.OldName, folder.NewName)
                    : string.Format(localization.FindLocalizedStringOrReturnTheKey("BankFolderRenamedMessage"), folder.OldName, folder.NewName, folder.Show),
                Expiration: TimeSpan.FromSeconds(15)));
        }

    }
}
