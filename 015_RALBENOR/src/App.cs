/*
 * Drives application startup for an Avalonia desktop app. Initialize bootstraps services, starts a
 * temp-database swap and loads XAML. OnFrameworkInitializationCompleted then shows a splash
 * screen, loads the startup show in the background and builds the main window. It fades that
 * window in after its first layout pass, sends analytics, runs the migration-backup and EULA
 * prompts in order, and finishes deferred initialization. Each step is wrapped in a StartupTrace
 * phase with a time budget, and a Sentry transaction spans everything from startup until the main
 * window is first painted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Views;
using Avalonia.Markup.Xaml;
using RALBENOR.ViewModels;
using RALBENOR.DependencyInjection;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Services;
using RALBENOR.Diagnostics;
using RALBENOR.Dialogs;
using RALBENOR.Pages;
using RALBENOR.Services;
using RALBENOR.Services.Cloud;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.Licensing;
using RALBENOR.Windows;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Output;
using RALBENOR.Utils.Migration;
using Sentry;

namespace RALBENOR
{
    internal partial class App : Application
    {
        /// <summary>
        /// Resolves the localization view model from the provider on every call, so it works from
        /// any thread or callback as long as the service is registered.
        /// </summary>
        private static string? LocalizedString(string key)
        {
            // The lookup method is asked for the key's localized text; its result may be null, and
            // callers pass it straight into notifications and string.Format.
            return ServiceProvider.GetRequiredService<ILocalizationViewModel>()
                .FindLocalizedStringOrReturnTheKey(key);
        }

        /// <summary>
        /// Order matters here: services are bootstrapped first, because RunDatabaseUpdate and later
        /// startup code resolve services from ServiceProvider.
        /// </summary>
        public override void Initialize()
        {
            // Sets the working directory and bootstraps the service provider, timed against a
            // 15-second budget.
            using (StartupTrace.Phase("app_init.services", TimeSpan.FromSeconds(15)))
                InitializeServices();
            // RunDatabaseUpdate is async void, so Initialize goes on to load XAML without waiting
            // for the database swap or its notification.
            RunDatabaseUpdate();
            using (StartupTrace.Phase("app_init.xaml_load", TimeSpan.FromSeconds(5)))
                AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Used by RunLateServices as a 15000 ms pause before it shows the database-update success
        /// or failure notification.
        /// </summary>
        private const int SentryInitTimeoutMs = 15000; // 15 seconds

        /// <summary>
        /// Configures the Sentry SDK. Stack traces are attached, default PII is not sent, and
        /// sessions are tracked. Tracing, debug output and the diagnostic level follow the local
        /// verbose flag. The environment name is taken from the install channel, and unobserved
        /// task exceptions are not captured.
        /// </summary>
        internal static void EarlyInitSentry()
        {
            var verbose = false;
            SentrySdk.Init(options =>
            {
                // RALBENOR_SENTRY_DSN points crash reports at a local stand-in.
                options.Dsn = Environment.GetEnvironmentVariable("RALBENOR_SENTRY_DSN") ?? AppConstraints.SentryDsn;
                options.AttachStacktrace = true;
                // Keeps Sentry from attaching default personally identifying data, such as user
                // and IP information, to events.
                options.SendDefaultPii = false;
                options.AutoSessionTracking = true;
                options.TracesSampleRate = verbose ? 1.0 : 0.2;
                options.Debug = verbose;
                options.DiagnosticLevel = verbose ? SentryLevel.Info : SentryLevel.Error;
                // Development and Preview channels map to their own environment names; any other
                // channel value falls into "production".
                options.Environment = UpdateService.GetInstallChannel() switch
                {
                    RalbenorStage.Development => "development",
                    RalbenorStage.Preview => "preview",
                    _ => "production"
                };
                // Stops Sentry from reporting unobserved task exceptions, so exceptions in
                // discarded fire-and-forget tasks are not reported that way.
                options.DisableUnobservedTaskExceptionCapture();

                if (verbose)
                {
                    options.Release = "development";
                }
            });
        }

        private void InitializeServices()
        {
            // Makes relative file paths used later in startup resolve against the application's
            // base directory instead of whatever directory the process was launched from.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            EarlyStartup.Bootstrap(ServiceProvider);
        }

        /// <summary>
        /// Fire-and-forget wrapper around RunLateServices that passes no cancellation;
        /// ConfigureAwait(false) lets the rest of it run off the UI thread.
        /// </summary>
        private async void RunDatabaseUpdate()
        {
            // RunLateServices catches and logs its own exceptions, so a failed swap only produces
            // a notification and never reaches this async void method.
            await RunLateServices(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Async void override, so Avalonia does not wait for it: the body runs on the UI thread up
        /// to each await and resumes there because every await uses ConfigureAwait(true).
        /// </summary>
        public override async void OnFrameworkInitializationCompleted()
        {
            // This transaction spans startup up to the main window's first paint, where it is
            // finished.
            var transaction = SentrySdk.StartTransaction(
                name: "app.startup",
                operation: "app.lifecycle");

            // Setting it on the scope makes events captured during startup attach to this
            // transaction.
            SentrySdk.ConfigureScope(scope => scope.Transaction = transaction);

            var logger = ServiceProvider.GetRequiredService<IRalbenorLogger>();
            var loadingProgress = ServiceProvider.GetRequiredService<ILoadingProgressService>();
            // Later StartupTrace phases in this method report through this logger.
            StartupTrace.Logger = logger;

            // Wire diagnostic emitters for preferences and license cache integrity.
            RALBENOR.Utils.SettingsFileService.OnPreferencesAtRisk = (state, meta, fields) =>
                logger.LogDiagnostic("PreferencesIntegrity", state, meta, fields);
            // Like the preferences hook just before it, this routes license-cache integrity
            // signals into the logger's diagnostic channel under its own category name.
            RALBENOR.Utils.Licensing.EntitlementCache.OnLicenseCacheAtRisk = (state, meta, fields) =>
                logger.LogDiagnostic("LicenseCacheIntegrity", state, meta, fields);

            var timingProvider = ServiceProvider.GetRequiredService<ITimingProvider>();

            // Show splash screen
            RalbenorLedMappingSplashScreen splashScreen;
            // The splash becomes App.MainWindow until the real window is ready, so the user sees
            // something while the rest of startup runs.
            using (var splash_show_phase = StartupTrace.Phase("splash_show", TimeSpan.FromSeconds(10)))
            {
                splashScreen = new RalbenorLedMappingSplashScreen();
                MainWindow = splashScreen;
                splashScreen.ShowActivated = true;
                splashScreen.Show();
            }

            // Start the UI-thread heartbeat watchdog once the UI thread is alive.
            UiThreadHeartbeat.Start();

            // Get OS version
            var osVersion = timingProvider.GetOSVersion();
            var startupProperties = new Dictionary<string, string>
            {
                { "ClientOSVersion", osVersion }
            };
            logger.LogInfo("OnFrameworkInitializationCompleted started.", startupProperties);
            logger.LogInfo("Splash window has been shown");

            // Collect the Mac model for the Sentry context in the background
            _ = Task.Run(() =>
            {
                // TryGet may return null, and then no Mac model is set on the Sentry context; this
                // runs on the thread pool and nothing awaits it.
                var macModel = MacModelProvider.TryGet();
                if (macModel is not null)
                    ServiceProvider.GetRequiredService<ISentryContextManager>().SetMacModel(macModel);
            });

            // A short yield lets the dispatcher process pending UI work, such as rendering the
            // splash, before the heavier steps; the continuation resumes on the UI thread.
            await Task.Delay(100).ConfigureAwait(true);

            // Resolve the hardware id on the thread pool.
            using (var prime_hardware_id_phase = StartupTrace.Phase("prime_hardware_id", TimeSpan.FromSeconds(15)))
            {
                var hardwareIdProvider = ServiceProvider.GetRequiredService<IHardwareIdProvider>();
                // The hardware id is computed on the thread pool so the UI thread stays
                // responsive. The result is discarded, so the call is made only for what the
                // provider does when asked.
                _ = await Task.Run(() => hardwareIdProvider.GetHardwareId()).ConfigureAwait(true);
            }

            // Fire-and-forget initial license validation.
            using (var license_validate_kick_phase = StartupTrace.Phase("kick_license_validate", TimeSpan.FromSeconds(5)))
            {
                // The validation task is discarded and never awaited, so the phase times only the
                // kickoff, and any failure inside it is not observed here.
                _ = ServiceProvider.GetRequiredService<ILicenseService>()
                    .ValidateAsync(CancellationToken.None);
            }

            loadingProgress.SetStage(LoadingStage.ShowLoaded);

            // These three are declared outside the phase's using block because later code still
            // needs them after the phase is disposed.
            string? showFileToLoad;
            IAppSettings appSettings;
            Task<ShowWithBanksState?> earlyShowLoadTask;
            using (var early_load_show_kickoff_phase = StartupTrace.Phase("early_load_show_kickoff", TimeSpan.FromSeconds(15)))
            {
                var storageService = ServiceProvider.GetRequiredService<RALBENOR.Utils.Interfaces.IStorageService>();
                appSettings = ServiceProvider.GetRequiredService<IAppSettings>();

                // The user fixture, GDTF fixture and library services are initialized before the
                // show load starts.
                EarlyStartup.InitializeUserFixtureShowService(ServiceProvider);
                EarlyStartup.InitializeUserGdtfFixtureService(ServiceProvider);
                EarlyStartup.InitializeUserLibraryService(ServiceProvider);

                // fire-and-forget: kick off the show load in parallel with the remaining startup work.
                var allShowNames = storageService.GetShowNames().ToList();
                var startupShowName = appSettings.Preferences.StartupShowName;
                var lastShow = appSettings.Preferences.LastShow;
                // Picks which show file to open from the stored show names, the startup-show
                // preference and the last opened show; a null result means no show is loaded.
                showFileToLoad = RALBENOR.Data.Shows.StartupShowResolver.Resolve(allShowNames, startupShowName, lastShow);

                // Defaults to an already completed null result, so CreateMainWindowAsync always
                // receives a task, even when there is no show to load.
                earlyShowLoadTask = Task.FromResult<ShowWithBanksState?>(null);
                if (showFileToLoad != null)
                {
                    // Loads the show state on the thread pool in parallel with the merge and color
                    // initialization that follow; the main window creation consumes this task.
                    earlyShowLoadTask = Task.Run(() => storageService.LoadShowState(showFileToLoad, logger));
                }
            } // end early_load_show_kickoff phase

            // Advances the splash progress; the stage order is ShowLoaded, ScenesLoaded,
            // CanvasInitialized, MainWindowCreated, ViewModelInitialized, ShowLoaded again, then
            // FinalizingInitialization.
            loadingProgress.SetStage(LoadingStage.ScenesLoaded);

            // Initialize Merge algorithms.
            using (StartupTrace.Phase("merge_init", TimeSpan.FromSeconds(15)))
                EarlyStartup.InitializeMerge(ServiceProvider);

            // Initialize on UI thread
            using (StartupTrace.Phase("avalonia_colors_init", TimeSpan.FromSeconds(10)))
                _ = AvaloniaColors.Instance;

            logger.LogInfo("Scene loading complete - Canvas will be initialized by MainWindowViewModel");
            // The 50 ms delay after each stage change yields to the UI thread so the progress
            // display can redraw before the next step.
            loadingProgress.SetStage(LoadingStage.CanvasInitialized);
            await Task.Delay(50).ConfigureAwait(true);

            MainWindow? mainWindow = null;
            // CreateMainWindowAsync gets the early show-load task and a callback that advances two
            // more loading stages, with a short yield after each.
            using (var mw_create_viewmodel_phase = StartupTrace.Phase("mw_create_viewmodel", TimeSpan.FromSeconds(30)))
                mainWindow = await EarlyStartup.CreateMainWindowAsync(
                    ServiceProvider,
                    loadingProgress,
                    earlyShowLoadTask,
                    async () =>
                    {
                        loadingProgress.SetStage(LoadingStage.MainWindowCreated);
                        await Task.Delay(50).ConfigureAwait(true);
                        loadingProgress.SetStage(LoadingStage.ViewModelInitialized);
                        await Task.Delay(50).ConfigureAwait(true);
                    }).ConfigureAwait(true);

            // The initial show is loaded into the main window while the splash is still in front.
            using (var mw_load_initial_show_phase = StartupTrace.Phase("mw_load_initial_show", TimeSpan.FromSeconds(30)))
            {
                loadingProgress.SetStage(LoadingStage.ShowLoaded);
                await Task.Delay(50).ConfigureAwait(true); // Allow UI to render Stage.ShowLoaded step before proceeding.

                await mainWindow.LoadInitialShowAsync().ConfigureAwait(true);
            }

            // Not in a using block: this phase is disposed by hand once the first layout pass
            // completes, so it measures the time from here to the first paint.
            var firstPaintPhase = StartupTrace.Phase("mw_first_paint", TimeSpan.FromSeconds(15));

            loadingProgress.SetStage(LoadingStage.FinalizingInitialization);

            // Set final UI state
            switch (ApplicationLifetime)
            {
                case IClassicDesktopStyleApplicationLifetime desktop:
                    desktop.MainWindow = mainWindow;
                    break;
                case ISingleViewApplicationLifetime singleViewPlatform:
                    singleViewPlatform.MainView = mainWindow;
                    break;
            }
            // Called after the lifetime's main window or view is assigned.
            base.OnFrameworkInitializationCompleted();
            loadingProgress.Complete();

            // Override splash window topmost to prevent it from staying on top of other screens
            EarlyStartup.OverrideSplashWindowTopmost(mainWindow);

            // Hide MainWindow until its first layout pass.
            mainWindow.Opacity = 0;

            // --fullscreen surfaces the window maximized; set before Show.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime argsDesktop
                && (argsDesktop.Args?.Any(a => string.Equals(a, "--fullscreen", StringComparison.OrdinalIgnoreCase)) ?? false))
            {
                mainWindow.WindowState = WindowState.Maximized;
                logger.LogInfo("Startup arg --fullscreen detected; WindowState=Maximized set pre-Show.");
            }

            // Wait for the first layout pass so we can fade the main window in. Subscribed before Show,
            // because Show runs the initial layout pass itself.
            var firstPaint = new TaskCompletionSource();
            // Removes itself on the first LayoutUpdated so later layout passes do not touch the
            // completion source; TrySetResult also tolerates a repeat.
            void OnFirstLayoutUpdated(object? sender, EventArgs e)
            {
                mainWindow.LayoutUpdated -= OnFirstLayoutUpdated;
                firstPaint.TrySetResult();
            }
            mainWindow.LayoutUpdated += OnFirstLayoutUpdated;

            App.MainWindow.Show();

            EarlyStartup.LogMergeProbe(ServiceProvider, mainWindow);

            // Startup waits here until the first layout pass; the splash closes and the Sentry
            // transaction finishes only after it.
            await firstPaint.Task.ConfigureAwait(true);

            mainWindow.Opacity = 1;
            App.MainWindow.Activate();
            splashScreen.Close();
            firstPaintPhase.Dispose();
            transaction.Finish();

            logger.LogInfo("MainWindow window has been shown");

            // Analytics: identify + app_started.
            var analytics = ServiceProvider.GetRequiredService<IAnalyticsService>();
            // The identify payload reports "Windows" or "macOS" by platform check, "unknown" when
            // no version number is set, and the license tier as its enum name.
            analytics.Identify(new System.Collections.Generic.Dictionary<string, object?>
            {
                ["os"] = timingProvider.IsWindowsPlatform() ? "Windows" : "macOS",
                ["app_version"] = appSettings.ApplicationVersionNumber ?? "unknown",
                ["license_tier"] = appSettings.LastKnownLicenseTier.ToString(),
            });
            // Recorded just before the AppStarted event is tracked.
            StartedAtUtc = DateTimeOffset.UtcNow;
            analytics.Track(RalvoVo.Contracts.Analytics.AnalyticsEvents.AppStarted);

            // Help-topic opens from any page funnel through app.help_topic_opened.
            RalbenorInteractiveGroup.HelpTopicOpened = (topicId) =>
            {
                try
                {
                    ServiceProvider.GetRequiredService<IAnalyticsService>().Track(
                        RalvoVo.Contracts.Analytics.AnalyticsEvents.HelpTopicOpened,
                        new System.Collections.Generic.Dictionary<string, object?>
                        {
                            ["help_topic_id"] = topicId
                        });
                }
                catch { /* analytics never breaks the app */ }
            };

            // app.configuration_snapshot — fired once per session after the window is shown.
            try
            {
                // Each value is flattened for analytics: a null language becomes an empty string,
                // enums become their names, and the preview size becomes "WIDTHxHEIGHT", for
                // example 1920 and 1080 give "1920x1080".
                var preferences = appSettings.Preferences;
                analytics.Track(RalvoVo.Contracts.Analytics.AnalyticsEvents.ConfigurationSnapshot, new Dictionary<string, object?>
                {
                    ["page"] = "preferences",
                    ["group"] = "app_config",
                    ["language"] = preferences.SelectedLanguage ?? "",
                    ["update_channel"] = preferences.SelectedUpdateChannel.ToString(),
                    ["preview_resolution"] = $"{preferences.PreviewResolutionWidth}x{preferences.PreviewResolutionHeight}",
                    ["auto_download_updates"] = preferences.AutoDownloadUpdates,
                    ["check_update_on_start"] = preferences.CheckUpdateOnStart,
                    ["default_programmer_mode"] = preferences.DefaultProgrammerMode.ToString(),
                    ["scene_list_view_mode"] = preferences.SceneListViewMode,
                    ["hide_led_mapped_fixtures"] = preferences.HideLedMappedFixtures,
                });
            }
            catch { /* analytics never breaks the app */ }

            // app.output_devices_active — fired alongside the snapshot:
            // enabled_count + total_universes + per-type/per-method breakdown.
            try
            {
                // GetService returns null when no output service is registered, and then no output
                // event is sent.
                var outputService = ServiceProvider.GetService<RALBENOR.Output.IOutputService>();
                if (outputService is not null)
                {
                    // A null config list becomes empty, and null entries are dropped by the
                    // c?.IsEnabled == true filter. With no enabled configs the event reports a
                    // count and universe total of 0 and empty breakdowns.
                    var allConfigs = (outputService.GetConfigsToStore()?.ToList() ?? new List<RALBENOR.Data.OutputConfig>());
                    var enabled = allConfigs.Where(c => c?.IsEnabled == true).ToList();
                    // The breakdowns count enabled configs per type and per method name; for
                    // example, two configs of one type and one of another give counts of 2 and 1.
                    analytics.Track(RalvoVo.Contracts.Analytics.AnalyticsEvents.OutputDevicesActive, new Dictionary<string, object?>
                    {
                        ["page"] = "preferences",
                        ["group"] = "outputs",
                        ["enabled_count"] = enabled.Count,
                        ["total_universes"] = enabled.Sum(c => c.UniverseCount),
                        ["device_types"] = enabled.Select(c => c.Type.ToString()).GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count()),
                        ["output_methods"] = enabled.Select(c => c.Method.ToString()).GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count()),
                    });
                }
            }
            catch { /* analytics never breaks the app */ }

            // Check for legacy migration (after MainWindow is visible)
            using (var legacy_migration_check_phase = StartupTrace.Phase("legacy_migration_check", TimeSpan.FromSeconds(30)))
            {
                // Awaited so the legacy migration prompt finishes before the backup check, which
                // keeps the two prompts from overlapping.
                await RALBENOR.Services.LegacyMigrationService.CheckAndPromptAsync(mainWindow).ConfigureAwait(true);
            }

            // Migration backup prompt — runs after legacy migration so both prompts appear in sequence if both are needed.
            var migrationBackup = ServiceProvider.GetRequiredService<IMigrationBackupService>();
            bool needsBackupPrompt;
            using (var migration_needs_backup_phase = StartupTrace.Phase("migration_needs_backup", TimeSpan.FromSeconds(10)))
            {
                // Decides from the shows folder whether the backup prompt is needed at all.
                needsBackupPrompt = migrationBackup.NeedsBackup(AppConstraints.ShowsPath);
            }
            // Records the decision and the shows path in the debug log, so a skipped prompt can be
            // traced.
            ClaudeDebugLog.Write($"[Startup] migration NeedsBackup={needsBackupPrompt} showsPath={AppConstraints.ShowsPath}");
            if (needsBackupPrompt)
            {
                ClaudeDebugLog.Write("[Startup] MigrationBackupWindow.ShowDialog about to start (UI thread)");
                Breadcrumbs.Drop("UI", "Modal.Show", "MigrationBackup");
                // Stays null if the dialog throws, and then neither toast below is shown.
                MigrationBackupResult? backupResult = null;
                var migrationWindow = new MigrationBackupWindow(migrationBackup, AppConstraints.ShowsPath);
                var migrationDialogService = ServiceProvider.GetRequiredService<IDialogService>();
                using (var modal_migration_phase = StartupTrace.Phase("modal_migration_backup", TimeSpan.FromSeconds(60)))
                {
                    try
                    {
                        // Shows the backup window through the dialog service and waits for it to
                        // close before reading its Result.
                        await migrationDialogService.ShowAsync(migrationWindow).ConfigureAwait(true);
                        backupResult = migrationWindow.Result;
                        ClaudeDebugLog.Write($"[Startup] MigrationBackupWindow returned outcome={backupResult?.Outcome.ToString() ?? "null"}");
                    }
                    catch (Exception ex)
                    {
                        // A failing dialog is logged and the window is closed on a best-effort
                        // basis, so startup continues without a backup.
                        ClaudeDebugLog.Write($"[Startup] MigrationBackupWindow THREW {ex.GetType().Name}: {ex.Message}");
                        logger.LogException(ex);
                        try { migrationWindow.Close(); } catch { }
                    }
                    finally
                    {
                        Breadcrumbs.Drop("UI", "Modal.Close", "MigrationBackup");
                    }
                }

                // UserDeclined is read even when the dialog threw, so a decline is logged only if
                // the window recorded one.
                if (migrationWindow.UserDeclined)
                    logger.LogInfo("Migration backup declined — continuing without backup");

                // Toast notification after backup completes
                if (backupResult is { Outcome: MigrationBackupOutcome.Completed, BackupZipPath: not null })
                {
                    ServiceProvider.GetRequiredService<INotificationService>().Notify(new AppNotification(
                        LocalizedString("MigrationBackupCompletedTitle"),
                        string.Format(LocalizedString("MigrationBackupCompletedMessage"), backupResult.BackupZipPath),
                        NotificationLevel.Success,
                        TimeSpan.FromSeconds(10)));
                }
                else if (backupResult is { Outcome: MigrationBackupOutcome.Failed, ErrorMessage: not null })
                {
                    ServiceProvider.GetRequiredService<INotificationService>().Notify(new AppNotification(
                        LocalizedString("MigrationBackupFailedTitle"),
                        backupResult.ErrorMessage,
                        NotificationLevel.Error,
                        TimeSpan.FromSeconds(15)));
                }
            }

            // Show EULA/Disclaimer on first launch or after a version bump.
            ClaudeDebugLog.Write($"[Startup] EULA check accepted='{appSettings.EulaAcceptedVersion}' current='2026.1'");
            // Compares the stored accepted EULA version with the current version string by exact,
            // case-sensitive match, so any other stored value, including null, shows the EULA
            // again.
            if (!string.Equals(appSettings.EulaAcceptedVersion, "2026.1", StringComparison.Ordinal))
            {
                ClaudeDebugLog.Write("[Startup] EulaWindow.ShowDialog about to start (UI thread)");
                Breadcrumbs.Drop("UI", "Modal.Show", "Eula");
                var eulaWindow = new EulaWindow();
                var eulaDialogService = ServiceProvider.GetRequiredService<IDialogService>();
                using (var modal_eula_phase = StartupTrace.Phase("modal_eula", TimeSpan.FromSeconds(120)))
                {
                    try
                    {
                        // If showing the EULA throws, the exception is logged, Accepted is read
                        // from the window anyway, and a window that was never accepted leads to
                        // shutdown.
                        await eulaDialogService.ShowAsync(eulaWindow).ConfigureAwait(true);
                        ClaudeDebugLog.Write($"[Startup] EulaWindow returned accepted={eulaWindow.Accepted}");
                    }
                    catch (Exception ex)
                    {
                        ClaudeDebugLog.Write($"[Startup] EulaWindow THREW {ex.GetType().Name}: {ex.Message}");
                        logger.LogException(ex);
                        try { eulaWindow.Close(); } catch { }
                    }
                    finally
                    {
                        Breadcrumbs.Drop("UI", "Modal.Close", "Eula");
                    }
                }

                // On decline, only a desktop lifetime is shut down; in either case the method
                // returns here and skips deferred initialization and the startup popups.
                if (!eulaWindow.Accepted)
                {
                    logger.LogInfo("EULA declined — shutting down");
                    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
                        desktopLifetime.Shutdown();
                    return;
                }

                // The new version is written into settings before saving, so the save below
                // persists it.
                appSettings.EulaAcceptedVersion = "2026.1";
                // Save synchronously so the accepted EULA is persisted right away.
                ClaudeDebugLog.Write("[Startup] EULA accepted — saving prefs synchronously");
                using (var prefs_save_eula_phase = StartupTrace.Phase("prefs_save_eula", TimeSpan.FromSeconds(5)))
                {
                    // Writes the preferences file immediately instead of waiting for a later save,
                    // so acceptance survives a crash later in startup.
                    SettingsFileService.Save<Preferences>(appSettings.Preferences, AppConstraints.PreferencesPath);
                }
                logger.LogInfo("EULA v2026.1 accepted and persisted");
            }

            ClaudeDebugLog.Write("[Startup] CompleteDeferredInitialization about to start (UI thread)");
            Breadcrumbs.Drop("UI", "CompleteDeferredInit.Start", null);
            var deferredSw = System.Diagnostics.Stopwatch.StartNew();
            using (var vm_deferred_init_phase = StartupTrace.Phase("vm_deferred_init", TimeSpan.FromSeconds(30)))
            {
                // Runs after every modal prompt, so deferred view-model work does not start while
                // the backup or EULA dialog is open.
                EarlyStartup.CompleteDeferredInitialization(mainWindow, logger);
                ClaudeDebugLog.Write($"[Startup] CompleteDeferredInitialization finished in {deferredSw.ElapsedMilliseconds}ms");
            }
            Breadcrumbs.Drop("UI", "CompleteDeferredInit.Done", null);

            ClaudeDebugLog.Write("[Startup] OpenRequiredDialog about to start (UI thread)");
            Breadcrumbs.Drop("UI", "OpenRequiredDialog.Start", null);
            var openDialogSw = System.Diagnostics.Stopwatch.StartNew();
            using (var open_required_dialog_phase = StartupTrace.Phase("open_required_dialog", TimeSpan.FromSeconds(15)))
            {
                try
                {
                    // Errors from the required dialog are logged and startup goes on to focusing
                    // and the popups.
                    mainWindow.OpenRequiredDialog();
                    ClaudeDebugLog.Write($"[Startup] OpenRequiredDialog returned in {openDialogSw.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    ClaudeDebugLog.Write($"[Startup] OpenRequiredDialog THREW {ex.GetType().Name}: {ex.Message}");
                    logger.LogException(ex);
                }
            }
            Breadcrumbs.Drop("UI", "OpenRequiredDialog.Done", null);

            // Focus and startup popups come last, after deferred initialization and any required
            // dialog.
            EarlyStartup.AutoFocusMainWindow(mainWindow);
            ServiceProviderSetup.RunStartupPopups(mainWindow);

            // Background tasks (can overlap each other)
            _ = Task.Run(async () =>
            {
                try
                {
                    // Waits 5 seconds after startup before retrying queued feedback; this task
                    // runs on the thread pool, and its errors are logged rather than thrown.
                    await Task.Delay(5000);
                    await ServiceProvider.GetRequiredService<PendingFeedbackQueue>().RetryPendingAsync(default);
                }
                catch (Exception ex)
                {
                    ServiceProvider.GetRequiredService<IRalbenorLogger>().LogException(ex);
                }
            });
            _ = Task.Run(() =>
            {
                try
                {
                    // Returns early when the VST deployment service reports that nothing is
                    // needed, so the prompt appears only when a deployment is due.
                    if (!ServiceProvider.GetRequiredService<IVstDeploymentService>().IsDeploymentNeeded())
                        return;

                    // The 30-second notification carries one action that starts the VST plugin
                    // install through VstPluginInstall.InstallAsync.
                    ServiceProvider.GetRequiredService<INotificationService>().Notify(new AppNotification(
                        LocalizedString("VstDeployPromptTitle"),
                        LocalizedString("VstDeployPromptMessage"),
                        NotificationLevel.Information,
                        TimeSpan.FromSeconds(30),
                        null,
                        new[]
                        {
                            new NotificationAction(
                                LocalizedString("UpdateInstallNow"),
                                () => ServiceProvider.GetRequiredService<VstPluginInstall>().InstallAsync(),
                                true,
                                false)
                        }));
                }
                catch (Exception ex)
                {
                    // Errors from the deployment check or the notification are logged so this
                    // discarded task never fails silently.
                    ServiceProvider.GetRequiredService<IRalbenorLogger>().LogException(ex);
                }
            });
        }

        /// <summary>
        /// If a temp database file exists, it replaces the writable database, and the user is told
        /// whether that worked; with no temp file nothing happens and no notification appears.
        /// </summary>
        private async Task RunLateServices(CancellationToken cancellationToken)
        {
            var logger = ServiceProvider.GetRequiredService<IRalbenorLogger>();
            var timingProvider = ServiceProvider.GetRequiredService<ITimingProvider>();
            try
            {
                var appSettings = ServiceProvider.GetRequiredService<IAppSettings>();

                // Both paths come from app settings and are logged before any file is touched.
                var tempDbFileName = appSettings.GetTempDatabaseFullName();
                logger.LogInfo($"tempDbFileName: {tempDbFileName}");

                var dbFileName = appSettings.GetWritableDatabaseFullFileName();
                logger.LogInfo($"dbFileName {dbFileName}");

                if (File.Exists(tempDbFileName))
                {
                    // Any existing database is deleted first so the move can take its place. The
                    // temp file is checked again just before the move.
                    if (File.Exists(dbFileName))
                        File.Delete(dbFileName);
                    if (File.Exists(tempDbFileName))
                        File.Move(tempDbFileName, dbFileName);

                    // Waits 15000 ms before notifying. Because of ConfigureAwait(false) the code
                    // resumes off the UI thread, so the notification is marshalled back through
                    // ExecuteInUIThreadAsync.
                    await Task.Delay(SentryInitTimeoutMs, cancellationToken).ConfigureAwait(false);
                    await timingProvider.ExecuteInUIThreadAsync(
                        () => DialogManager.ShowNotification(LocalizedString("DatabaseUpdateTitle"), LocalizedString("DatabaseUpdateSucceeded"), null),
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the delete, the move, the delay or the success notification
                // lands here and is logged, then the failure notification follows after the same
                // wait.
                logger.LogException(ex);

                await Task.Delay(SentryInitTimeoutMs, cancellationToken).ConfigureAwait(false);

                await timingProvider.ExecuteInUIThreadAsync(
                    () => DialogManager.ShowNotification(LocalizedString("DatabaseUpdateTitle"), LocalizedString("DatabaseUpdateFailed"), null),
                    CancellationToken.None).ConfigureAwait(false);
            }
        }

    }
}
