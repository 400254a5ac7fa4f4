/*
 * Builds the application's dependency-injection container. Build fills a fresh ServiceCollection
 * with the app's services, from settings, logging and licensing through fixtures, mutation,
 * rendering, MIDI/VST/Art-Net input and output, to the view-model bundle. It then lets the
 * caller's overrides add or replace registrations last, and returns a provider without build-time
 * validation. Nearly every registration is a singleton made by a factory lambda, so most objects
 * are created on first resolve rather than during Build. Lazy<T> wrappers break the cycles among
 * the mutation dispatcher, mode service, palette provenance, show manager and persistence.
 * RegisterShowSessionParticipants hooks session-aware services into the ShowManager as it is
 * created, and RegisterWindowsServices picks the Windows presentation pacer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using Avalonia.Controls;
using RALBENOR.VstPlugin;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Tutorial;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Avalonia.Utils.Threading;
using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.Selection;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Dialogs;
using RALBENOR.Output;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Output.ArtNetScan;
using RALBENOR.Output.ArtNetSend;
using RALBENOR.Output.DmxInput;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.MidiInput;
using RALBENOR.Output.Network;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.VstInput;
using RALBENOR.Merge;
using RALBENOR.Merge.Service;
using RALBENOR.Commands.Core;
using RALBENOR.Commands.Mutations;
using RALBENOR.Merge.Security;
using RALBENOR.Mutations;
using RALBENOR.Midi;
using RALBENOR.Models;
using RALBENOR.Platform;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Outputs;
using RALBENOR.Rendering.Presentation;
using RALBENOR.Rendering.Services;
using RALBENOR.Audio;
using DORMEREL.Devices;
using RALBENOR.Rendering.Stage.Profiles;
using RALBENOR.Rendering.Stage.Visualiser;
using RALBENOR.Services;
using RALBENOR.Services.Cloud;
using RALBENOR.Services.LedMapping;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Faders;
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.Licensing;
using RALBENOR.Utils.Migration;
using RALBENOR.Utils.RecycleBin;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.MacOS;
using RALBENOR.Utils.Selection;
using RALBENOR.ViewModels;
using RALBENOR.Visualiser;
using RALBENOR.Visualiser.FaderPopup;
using RALBENOR.Data.Models;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Serilog.Extensions.Logging;
using Splat;

using FilesystemProvider = RALBENOR.Utils.FilesystemProvider;

namespace RALBENOR.DependencyInjection
{
    public static partial class ServiceRegistration
    {
        /// <summary>
        /// Each non-null argument replaces one default. preferences and sceneLibrary skip loading
        /// from disk, the two paths redirect loading and the paths AppSettings is given, and
        /// overrides sees the finished collection. Every call starts a new ServiceCollection, so
        /// each returned provider owns its own singletons. Only values taken from static members,
        /// such as OutputFabric.Instance, DeviceFabric.Instance, TimeProvider.System and
        /// Random.Shared, are shared between providers.
        /// </summary>
        public static IServiceProvider Build(
            Preferences? preferences = null,
            SceneLibrary? sceneLibrary = null,
            string? preferencesPath = null,
            string? sceneLibraryPath = null,
            Action<IServiceCollection>? overrides = null)
        {
            // The paths are fixed here and captured by the IAppSettings factory. A caller that
            // passes a Preferences object but no path still has AppConstraints.PreferencesPath
            // handed to AppSettings.
            string prefsPath = preferencesPath ?? AppConstraints.PreferencesPath;
            string libraryPath = sceneLibraryPath ?? AppConstraints.SceneLibraryPath;

            ServiceCollection services = new ServiceCollection();

            // Open-generic mapping: every request for Lazy<T> is met with a LazyResolver<T> made
            // by the container. This covers the render service, preview capture, footswitch
            // actions, GdtfLibraryStore and analytics below. Being transient, each such request
            // gets its own wrapper object.
            services.AddTransient(typeof(Lazy<>), typeof(LazyResolver<>));

            // The logger, network sender factory, entitlement cache, license service, command
            // manager and others all take this provider. Overriding it changes their timing source
            // together.
            services.AddSingleton<RALBENOR.Data.ITimingProvider, RALBENOR.Avalonia.Utils.AvaloniaTimingProvider>();
            // ── Logging ────────────────────────────────────────────────────────────
            // Microsoft.Extensions.Logging consumers write through the shared Serilog pipeline.
            services.AddSingleton<ILoggerFactory>(_ => new SerilogLoggerFactory(RALBENOR.Data.Logger.SerilogLogger.Pipeline));

            // ── Time / scheduling ──────────────────────────────────────────────────
            // Both the wall clock and the UI dispatcher are provider-resolved so tests can
            // swap them: a TestClock and a TestScheduler/ManualUiDispatcher drive every
            // output loop and binding off a virtual clock instead of the wall
            // clock. Production uses the defaults (TimeProvider.System + RxApp).
            services.AddSingleton(TimeProvider.System);
            // The schedulers are built over the registered TimeProvider, so an override that swaps
            // TimeProvider hands the substitute clock to them as well.
            services.AddSingleton<IRalbenorSchedulers>(sp =>
                new RalbenorSchedulers(sp.GetRequiredService<TimeProvider>()));
            // One TaskRunBackgroundWork instance is shared by the render service, VST plug-in
            // install, VST connector, Avalonia fabric and ViewModelServices. Replacing it here
            // reroutes all their background work at once.
            services.AddSingleton<IBackgroundWork, TaskRunBackgroundWork>();

            // ── Visualiser ────────────────────────────────────────────────────
            // The 3-D visualiser is out of the build.
            services.AddSingleton<ITempoCalculator>(sp =>
                new TempoCalculator(sp.GetRequiredService<TimeProvider>()));
            // The sender factory takes ITimingProvider rather than TimeProvider, so it follows the
            // Avalonia timing provider registered above and not the wall-clock registration.
            services.AddSingleton<INetworkUniverseBackgroundSenderFactory>(sp =>
                new NetworkUniverseTimerSenderFactory(sp.GetRequiredService<ITimingProvider>()));

            // Random.Shared is registered as an existing instance. The container hands out the
            // process-wide generator, which reaches view models through ViewModelServices.
            services.AddSingleton(Random.Shared);

            // The OUTPUT mirror and its tap are out of the build (they rest on hidden constants).
            // This instance is created when Build runs, not on first resolve.
            services.AddSingleton<IScreenCatchUp>(new ScreenCatchUp());
            // The 3-D visualiser is out of the build.
            services.AddSingleton<INotificationService, NotificationService>();
            // These are plain type mappings: on first resolve the container picks a public
            // constructor of each implementation and fills its parameters from this collection.
            services.AddSingleton<IDialogService, DialogService>();
            services.AddSingleton<IAppShutdown, ProcessAppShutdown>();
            services.AddSingleton<IMotionPreference, OsMotionPreference>();
            services.AddSingleton<IMigrationBackupService, MigrationBackupService>();
            services.AddSingleton<IUpdateService, UpdateService>();
            // Each AddHttpClient call also registers IHttpClientFactory, which AnalyticsService
            // and BabylonClient take directly. The name only configures a client of that name,
            // which a consumer obtains by passing the same string to the factory.
            services.AddHttpClient("UpdateService");   // IHttpClientFactory member, pooled
            services.AddSingleton<IFirmwareFeed, FirmwareFeed>();
            services.AddHttpClient("FirmwareFeed");
            services.AddSingleton<IVstDeploymentService, VstDeploymentService>();
            // VstPluginInstall takes the localization view model, so its first resolve also loads
            // settings through ILocalizationViewModel and IAppSettings.
            services.AddSingleton<VstPluginInstall>(sp => new VstPluginInstall(
                sp.GetRequiredService<IVstDeploymentService>(),
                sp.GetRequiredService<INotificationService>(),
                sp.GetRequiredService<IBackgroundWork>(),
                sp.GetRequiredService<ILocalizationViewModel>()));
            services.AddHttpClient("RalvoVo");   // IHttpClientFactory member, pooled
            services.AddSingleton<IRalvoVoService, RalvoVoClient>();
            services.AddSingleton<PendingFeedbackQueue>();
            // AppVersion.Current is read once, when the service is first resolved, and stays fixed
            // for the provider's life.
            services.AddSingleton<IWhatsNewService>(sp => new WhatsNewService(
                sp.GetRequiredService<IUpdateService>(),
                sp.GetRequiredService<IAppSettings>(),
                AppVersion.Current));
            services.AddSingleton<IFilesystemProvider, FilesystemProvider>();
            // The container creates DataFabric, and both AppSettings and ShowManager receive this
            // same instance.
            services.AddSingleton<IDataFabric, DataFabric>();

            // Both fabrics are process-wide statics that the factories only return. The container
            // tracks what its factories return, so disposing a provider would also dispose these
            // shared objects if they implement IDisposable.
            services.AddSingleton<IOutputFabric>(_ => OutputFabric.Instance);
            services.AddSingleton<IDeviceFabric>(_ => DeviceFabric.Instance);

            // Nothing is read from disk until IAppSettings is first resolved. Many services force
            // that resolve, including the logger, localization and licensing. Both files are then
            // loaded in the same call.
            services.AddSingleton<IAppSettings>(sp =>
            {
                // A Preferences object supplied by the caller is used as given but still passes
                // through the audio migration below. When AudioConfig is null the migration is
                // skipped.
                Preferences prefs = preferences ?? SettingsFileService.Load<Preferences>(prefsPath);
                // The loader's step: legacy band values (or none, on a first start) become the audio triggers.
                prefs.AudioConfig?.MigrateIfNeeded();
                // The library is loaded after the preferences and their migration, from
                // libraryPath, unless the caller passed a library object.
                SceneLibrary library = sceneLibrary ?? SettingsFileService.Load<SceneLibrary>(libraryPath);
                // AppSettings receives both paths even when the caller supplied the objects
                // themselves.
                return new AppSettings(sp.GetRequiredService<IDataFabric>(), prefs, library, prefsPath, libraryPath);
            });

            // AppLogger takes IAppSettings, so the first resolve of the logger loads the settings
            // files. The comments on PoisonTelemetry and AudioControl below build on this chain.
            services.AddSingleton<IRalbenorLogger>(sp =>
            {
                ITimingProvider timingProvider = sp.GetRequiredService<ITimingProvider>();
                IAppSettings settingsHandler = sp.GetRequiredService<IAppSettings>();

                return new AppLogger(timingProvider, settingsHandler);
            });
            services.AddSingleton<IRalbenorDataConverter, RalbenorDataConverter>();
            services.AddSingleton<ISentryContextManager, SentryContextManager>(sp => new SentryContextManager(
                sp.GetRequiredService<IAppSettings>(),
                sp.GetRequiredService<ITimingProvider>()));
            services.AddSingleton<IAnalyticsService, AnalyticsService>(sp => new AnalyticsService(
                sp.GetRequiredService<IHttpClientFactory>(),
                sp.GetRequiredService<IAppSettings>()));
            services.AddSingleton<IInternetProvider, InternetProvider>();
            // The database provider combines network access, the filesystem and settings. The
            // recovery service below receives this same instance.
            services.AddSingleton<IDevicesDatabaseProvider>(sp =>
                new DevicesDatabaseProvider(
                    sp.GetRequiredService<IInternetProvider>(),
                    sp.GetRequiredService<IFilesystemProvider>(),
                    sp.GetRequiredService<IAppSettings>()));
            // The updater gets a delegate, not a value. Each call resolves ILicenseService and
            // reads CurrentFixtureLibraryEntitled at that moment, so entitlement changes after
            // start-up are seen. Building the updater does not build the license service and its
            // long list of dependencies.
            services.AddSingleton<IDevicesDatabaseUpdater>(sp => new DevicesDatabaseUpdater(
                () => sp.GetRequiredService<ILicenseService>().CurrentFixtureLibraryEntitled));
            // Recovery is built before FixtureService and handed to it. The fixture service's
            // first resolve therefore also builds the database provider, the updater,
            // notifications and the logger.
            services.AddSingleton<IFixtureDatabaseRecoveryService>(sp =>
                new FixtureDatabaseRecoveryService(
                    sp.GetRequiredService<IAppSettings>(),
                    sp.GetRequiredService<IDevicesDatabaseProvider>(),
                    sp.GetRequiredService<IDevicesDatabaseUpdater>(),
                    sp.GetRequiredService<INotificationService>(),
                    sp.GetRequiredService<IRalbenorLogger>()));
            // The logger is resolved first, so settings are already loaded by the time appSettings
            // is fetched.
            services.AddSingleton<IFixtureService>(sp =>
            {
                IRalbenorLogger logger = sp.GetRequiredService<IRalbenorLogger>();
                IAppSettings appSettings = sp.GetRequiredService<IAppSettings>();
                IFixtureDatabaseRecoveryService recovery = sp.GetRequiredService<IFixtureDatabaseRecoveryService>();
                return new FixtureService(logger, appSettings, recovery);
            });
            // This forwards to the fixture service's BrowserCache property, read on the first
            // resolve. Later resolves return that same object even if the property changes
            // afterwards.
            services.AddSingleton<IFixtureBrowserCache>(sp => sp.GetRequiredService<IFixtureService>().BrowserCache);
            // One enricher is shared by TalvoliaLibrary, the sanitizer and ViewModelServices, so
            // the GDTF lookup attached below reaches all of them.
            services.AddSingleton<IChannelMetadataEnricher>(sp => new ChannelMetadataEnricher(
                sp.GetRequiredService<IFixtureService>()));
            // The store is a singleton, so the instance the sanitizer factory initializes is the
            // one any other resolve of GdtfLibraryStore returns.
            services.AddSingleton<GdtfLibraryStore>();
            services.AddSingleton<GdtfImportService>();
            // The library receives the same fixture service and enricher instances as the rest of
            // the graph.
            services.AddSingleton<TalvoliaLibrary>(sp => new TalvoliaLibrary(
                sp.GetRequiredService<IFixtureService>(),
                sp.GetRequiredService<IChannelMetadataEnricher>()));
            // Building the sanitizer has side effects on shared singletons. The GDTF store is
            // initialized and attached to the enricher on first resolve of IShowStateSanitizer,
            // normally through IStorageService, not when the store or enricher is created.
            services.AddSingleton<IShowStateSanitizer>(sp =>
            {
                IChannelMetadataEnricher enricher = sp.GetRequiredService<IChannelMetadataEnricher>();
                GdtfLibraryStore gdtfLookup = sp.GetRequiredService<GdtfLibraryStore>();
                // Initialize is called before the store is passed to SetGdtfFixtureLookup, so the
                // enricher receives an initialized store.
                gdtfLookup.Initialize();
                enricher.SetGdtfFixtureLookup(gdtfLookup);
                return new ShowStateSanitizer(enricher);
            });
            // The recycle bin is chosen per OS when it is first resolved. Other platforms use the
            // freedesktop trash.
            services.AddSingleton<ISystemRecycleBin>(_ =>
            {
                // WindowsRecycleBin (RALBENOR.Utils.Win32) is out of the build.
                if (OperatingSystem.IsMacOS())
                    return new MacTrash();
                return new XdgTrash();
            });
            // The STA worker is a separate singleton. The queue below combines it with the
            // OS-chosen bin and the logger.
            services.AddSingleton<IRecycleBinWorker, StaRecycleBinWorker>();
            // This one queue is shared by StorageService, ShowManager and ViewModelServices.
            services.AddSingleton<IRecycleBinQueue>(sp => new RecycleBinQueue(
                sp.GetRequiredService<ISystemRecycleBin>(),
                sp.GetRequiredService<IRecycleBinWorker>(),
                sp.GetRequiredService<IRalbenorLogger>()));
            // The sanitizer is resolved first, so the first resolve of storage also triggers the
            // GDTF set-up above.
            services.AddSingleton<IStorageService>(sp =>
            {
                IShowStateSanitizer sanitizer = sp.GetRequiredService<IShowStateSanitizer>();
                IFilesystemProvider filesystemProvider = sp.GetRequiredService<IFilesystemProvider>();
                IRalbenorLogger logger = sp.GetRequiredService<IRalbenorLogger>();
                return new StorageService(sanitizer, filesystemProvider, logger, sp.GetRequiredService<IRecycleBinQueue>());
            });
            // ConfigurationStore is registered by concrete type and IConfigurationStore forwards
            // to it. Both keys yield one object, so the dispatcher, which asks for the concrete
            // type, and interface users share its state.
            services.AddSingleton<ConfigurationStore>(sp =>
            {
                IFixtureStore fixtureStore = sp.GetRequiredService<IFixtureStore>();

                return new ConfigurationStore(fixtureStore);
            });
            services.AddSingleton<IConfigurationStore>(sp => sp.GetRequiredService<ConfigurationStore>());

            // Same concrete-plus-forwarding pattern: DevicePatchStore and IDevicePatchStore
            // resolve to one instance.
            services.AddSingleton<DevicePatchStore>();
            services.AddSingleton<IDevicePatchStore>(sp => sp.GetRequiredService<DevicePatchStore>());

            // The composition stage stands on the mutation path.
            // The 3-D visualiser is out of the build.

            services.AddSingleton<MutationDispatcher>(sp =>
            {
                // The dispatcher takes the concrete stores, not the interfaces. An override that
                // replaces IConfigurationStore, IDevicePatchStore or IFixtureStore does not change
                // what the dispatcher is given unless the concrete registration is replaced too.
                ConfigurationStore configStore = sp.GetRequiredService<ConfigurationStore>();
                DevicePatchStore devicePatchStore = sp.GetRequiredService<DevicePatchStore>();
                // FixtureStore is registered further down. Order of registration does not matter
                // here, since nothing is resolved until the provider exists.
                FixtureStore fixtureStore = sp.GetRequiredService<FixtureStore>();

                // Lazily resolved: IModeService also depends on IMutationDispatcher -> eager injection would recurse.
                return new MutationDispatcher(configStore, devicePatchStore, fixtureStore,
                    new Lazy<IModeService>(sp.GetRequiredService<IModeService>));
                    // The 3-D visualiser is out of the build.
            });
            // Interface users get the same dispatcher as code that asks for MutationDispatcher.
            services.AddSingleton<IMutationDispatcher>(sp => sp.GetRequiredService<MutationDispatcher>());
            services.AddSingleton<IExitConfirmationPresenter, AvaloniaExitConfirmationPresenter>();
            services.AddSingleton<IPaletteSavePrompt, AvaloniaPaletteSavePrompt>();

            // Both Lazy wrappers call back into sp when forced. Reading either Value inside
            // ModeService's constructor would re-enter the cycles they break, because ShowManager
            // and PaletteProvenance both need IModeService, ShowManager through the presenter
            // cache.
            services.AddSingleton<IModeService>(sp =>
            {
                // Lazy: ShowManager depends on IMutationDispatcher which depends on IModeService (mutual recursion); a direct IShowManager param stack-overflows.
                Lazy<IShowManager> showLazy = new Lazy<IShowManager>(sp.GetRequiredService<IShowManager>);
                // Lazy: the live-carry-over port is implemented by PaletteProvenance, which itself depends on IModeService.
                Lazy<ILiveCarryOver> liveCarryOverLazy = new Lazy<ILiveCarryOver>(sp.GetRequiredService<PaletteProvenance>);
                // ActivatorUtilities matches the two Lazy arguments to ModeService's constructor
                // parameters by type and resolves every other parameter from sp. A new constructor
                // dependency therefore needs only a registration, not a change here.
                return ActivatorUtilities.CreateInstance<ModeService>(sp, showLazy, liveCarryOverLazy);
            });
            services.AddSingleton<IShowPersistenceService>(sp =>
            {
                IConfigurationStore configStore = sp.GetRequiredService<IConfigurationStore>();
                IDevicePatchStore devicePatchStore = sp.GetRequiredService<IDevicePatchStore>();
                IFixtureStore fixtureStore = sp.GetRequiredService<IFixtureStore>();

                // Lazy(): the store import hands ShowManager back to this service, so resolving
                // it eagerly would loop (IShowManager -> IStorageService -> here -> IShowManager).
                // Same break as MutationDispatcher / ModeService above.
                Lazy<IShowManager> showLazy = new Lazy<IShowManager>(sp.GetRequiredService<IShowManager>);
                // The dispatcher is also passed lazily, so building this service does not build
                // the dispatcher.
                Lazy<IMutationDispatcher> mutationsLazy = new Lazy<IMutationDispatcher>(
                    sp.GetRequiredService<IMutationDispatcher>);

                // Storage and the logger are resolved eagerly, so the first resolve of persistence
                // also loads settings and runs the sanitizer's GDTF set-up.
                return new ShowPersistenceService(
                    configStore, devicePatchStore, fixtureStore, showLazy, mutationsLazy,
                    sp.GetRequiredService<IStorageService>(),
                    sp.GetRequiredService<IRalbenorLogger>());
            });
            services.AddSingleton<IVisibleFaderTracker, VisibleFaderTracker>();

            // One FixtureStore object sits behind both keys. MutationDispatcher asks for the
            // concrete type, and most other services ask for IFixtureStore.
            services.AddSingleton<FixtureStore>();
            services.AddSingleton<IFixtureStore>(sp => sp.GetRequiredService<FixtureStore>());

            services.AddSingleton<IChannelKindResolver, ChannelKindResolver>();
            // Palettes, presenters, merge initialization, the learn services, the VST connector
            // and ShowManager all receive this one programmer state.
            services.AddSingleton<IProgrammerState>(sp =>
                new ProgrammerState(
                    sp.GetRequiredService<IChannelKindResolver>(),
                    sp.GetRequiredService<IFixtureStore>()));
            // TouchedAttributes resolves IModeService eagerly. That works because ModeService
            // reaches back to PaletteProvenance and ShowManager only through Lazy.
            services.AddSingleton<ITouchedAttributes>(sp =>
                new TouchedAttributes(
                    sp.GetRequiredService<IMutationDispatcher>(),
                    sp.GetRequiredService<IModeService>()));
            // ModeService's Lazy<ILiveCarryOver> resolves this concrete PaletteProvenance. Because
            // PaletteProvenance needs IModeService eagerly, the lazy wrapper keeps it from being
            // built until the mode service exists.
            services.AddSingleton<PaletteProvenance>(sp =>
                new PaletteProvenance(
                    sp.GetRequiredService<IMutationDispatcher>(),
                    sp.GetRequiredService<IModeService>(),
                    sp.GetRequiredService<IFixtureStore>()));
            // IPaletteProvenance forwards to the same instance, so the mode service's carry-over
            // port and palette users see one object.
            services.AddSingleton<IPaletteProvenance>(sp => sp.GetRequiredService<PaletteProvenance>());
            // PaletteService pulls in the presenter cache, programmer state, mode service, touched
            // attributes and undoable dispatch, so its first resolve builds most of the editing
            // graph.
            services.AddSingleton<IPaletteService>(sp =>
                new PaletteService(
                    sp.GetRequiredService<IConfigurationStore>(),
                    sp.GetRequiredService<IFixtureStore>(),
                    sp.GetRequiredService<IFixturePresenterCache>(),
                    sp.GetRequiredService<IProgrammerState>(),
                    sp.GetRequiredService<IModeService>(),
                    sp.GetRequiredService<ITouchedAttributes>(),
                    sp.GetRequiredService<IPaletteProvenance>(),
                    sp.GetRequiredService<IMutationDispatcher>(),
                    sp.GetRequiredService<IUndoableDispatch>(),
                    sp.GetRequiredService<ILocalizationViewModel>()));
                    // The 3-D visualiser is out of the build.

            services.AddSingleton<LedPixelStore>();
            // One LedPixelIndex is shared: the projection service gets the index itself, and
            // MergeInitializationService gets its Pixels value as read when merge initialization
            // is built.
            services.AddSingleton<LedPixelIndex>();
            // The projection is given RxApp.MainThreadScheduler as read at first resolve, not the
            // IUiThreadScheduler or IRalbenorSchedulers registrations. Swapping those in tests
            // does not affect it.
            services.AddSingleton<LedMappingProjectionService>(sp =>
                new LedMappingProjectionService(
                    sp.GetRequiredService<IConfigurationStore>(),
                    sp.GetRequiredService<IFixtureStore>(),
                    sp.GetRequiredService<IFixturePresenterCache>(),
                    sp.GetRequiredService<LedPixelStore>(),
                    sp.GetRequiredService<LedPixelIndex>(),
                    sp.GetRequiredService<IMultiCanvasRenderService>(),
                    RxApp.MainThreadScheduler));

            // Besides creating the service, the factory publishes it through the static
            // UiTickService.Current. With several providers in one process, Current holds
            // whichever was resolved most recently, not necessarily this provider's instance.
            services.AddSingleton<IUiTickService>(_ => { var s = new UiTickService(); UiTickService.Current = s; return s; });
            // The cache depends eagerly on IModeService and IMutationDispatcher. Anything built on
            // it, such as selection, palettes, the LED projection and ShowManager, also builds the
            // mode service.
            services.AddSingleton<IFixturePresenterCache>(sp =>
                new FixturePresenterCache(
                    sp.GetRequiredService<IFixtureStore>(),
                    sp.GetRequiredService<IConfigurationStore>(),
                    sp.GetRequiredService<IProgrammerState>(),
                    sp.GetRequiredService<IRalbenorDataConverter>(),
                    sp.GetRequiredService<ILocalizationViewModel>(),
                    sp.GetRequiredService<IMutationDispatcher>(),
                    sp.GetRequiredService<IChannelKindResolver>(),
                    sp.GetRequiredService<IModeService>(),
                    sp.GetRequiredService<IRalbenorLogger>(),
                    sp.GetRequiredService<IUndoableDispatch>()));
            // ISelectionView for the LEDMapping canvas. Backed by the presenter cache, built above.
            services.AddSingleton<ISelectionView>(sp => sp.GetRequiredService<IFixturePresenterCache>());
            // The selection service wraps the presenter cache. It is offered to ShowManager as a
            // session participant below.
            services.AddSingleton<IFixtureSelection>(sp =>
                new FixtureSelectionService(sp.GetRequiredService<IFixturePresenterCache>()));

            services.AddSingleton<IMergeService>(sp =>
            {
                TimeProvider clock = sp.GetRequiredService<TimeProvider>();
                // The merge service reads time through a delegate: each nowMs call asks
                // RalbenorClock for the milliseconds of the registered TimeProvider, so a test
                // clock advanced later still drives it. GetService leaves frameDriver null when no
                // IFrameDriver is registered, and 32 is passed as given.
                return new MergeService(32, logger: null, nowMs: () => RalbenorClock.NowMs(clock), frameDriver: sp.GetService<IFrameDriver>());
            });

            // ── Art-Net node (the app's default transport) ─────
            // One receiver (node identity, bind, node-level stats) and one sender
            // (socket, dense bases, priorities).
            services.AddSingleton<IArtNetReceiver, ArtNetReceiver>();
            // The receiver and sender are singletons shared by the scan service, DMX input and
            // OutputService.
            services.AddSingleton<IArtNetSender, ArtNetSender>();

            // ── Art-Net scan ────
            // The dashboard's one door to scanning and identifying, over the shared
            // receiver and sender.
            services.AddSingleton(sp => new ArtNetScanService(
                sp.GetRequiredService<IArtNetReceiver>(),
                sp.GetRequiredService<IArtNetSender>()));

            // ── DMX input (Art-Net node + per-universe processing) ────
            // Reads ArtDmx from the shared Art-Net receiver.
            services.AddSingleton<IDmxInputService>(sp =>
                new DmxInputService(sp.GetRequiredService<IArtNetReceiver>()));

            services.AddSingleton<IMidiInputService, MidiInputService>();
            // The injector is the same object cast to the concrete MidiInputService. If an
            // override registers another IMidiInputService type, resolving IMidiInputInjector
            // throws InvalidCastException.
            services.AddSingleton<IMidiInputInjector>(sp =>
                (MidiInputService)sp.GetRequiredService<IMidiInputService>());

            services.AddSingleton<IContentSourceFactory>(sp =>
            {
                IRalbenorLogger logger = sp.GetRequiredService<IRalbenorLogger>();
                // The render service is requested as Lazy<IMultiCanvasRenderService> through the
                // open-generic mapping, so this factory is built without building the render
                // service. LedMappingProjectionService, by contrast, takes it eagerly.
                Lazy<IMultiCanvasRenderService> renderServiceLazy =
                    sp.GetRequiredService<Lazy<IMultiCanvasRenderService>>();

                return new ContentSourceFactory(logger, renderServiceLazy);
            });

            // ── Render services ────────────────────────────────────────────────
            // The service owns its own render-cadence timer; there is no external loop to register.
            services.AddSingleton<IMultiCanvasRenderService>(sp =>
                new MultiCanvasRenderService(
                    sp.GetRequiredService<ILoggerFactory>(),
                    backgroundWork: sp.GetRequiredService<IBackgroundWork>()));

            // The controller receives a delegate that is called per routing. The platform choice
            // therefore happens when a display is routed, not when the controller is built. Where
            // the Windows check fails, the exception comes from that delegate call, not from
            // container resolution.
            services.AddSingleton<IDisplayController>(sp =>
            {
                IMultiCanvasRenderService renderService = sp.GetRequiredService<IMultiCanvasRenderService>();
                IConfigurationStore configStore = sp.GetRequiredService<IConfigurationStore>();
                IMutationDispatcher dispatcher = sp.GetRequiredService<IMutationDispatcher>();

                // Per-OS factory for a routed external display. macOS builds the Metal
                // output; Windows builds the external display output sharing the main
                // RhiEngine of the render service. A platform with no display output yet throws.
                return new DisplayController(
                    renderService,
                    configStore,
                    dispatcher,
                    (routing) =>
                    {
                        // On macOS each routed display gets a Metal output whose id is derived
                        // from the routing id, for example "ext-display-3" for a routing with Id
                        // 3.
                        // MetalDisplayOutput (RALBENOR.Rendering.Outputs.macOS) is out of the build.
                        // On Windows the external output shares the render service's RhiEngine
                        // rather than creating its own.
                        if (OperatingSystem.IsWindows())
                            return ExternalDisplayOutputFactory.Create(
                                $"ext-display-{routing.Id}", routing.RenderWidth, routing.RenderHeight, routing.MonitorIndex,
                                renderService.RhiEngine);
                        throw new PlatformNotSupportedException(
                            "External display routing currently supports Windows and macOS only.");
                    });
            });

            // Pacer per platform. macOS: the CAMetalLayer is the vsync, paced by
            // DisplayLinkPacers. Windows: DwmFlush while desktop composition is on,
            // a 60 Hz sleep otherwise; it registers only under the OS guard.
            if (OperatingSystem.IsWindows())
            {
                // The Windows pacer choice probes DWM now, at registration time, rather than on
                // first resolve.
                RegisterWindowsServices(services);
            }
            else if (OperatingSystem.IsMacOS())
            {
                // On an OS that is neither Windows nor macOS, no IPresentationPacers is
                // registered, so requiring one there fails unless overrides supply it.
                services.AddSingleton<IPresentationPacers, DisplayLinkPacers>();
            }

            // One automation router is shared by remote-control start-up, automation wiring, MIDI
            // learn, the automation list, merge initialization and ViewModelServices.
            services.AddSingleton<IGlobalAutomationService, GlobalAutomationService>();
            // This initializer is registered by concrete type, and it is built only when something
            // resolves that type.
            services.AddSingleton(sp => new RemoteControlStartupInitializer(
                sp.GetRequiredService<IAppSettings>(),
                sp.GetRequiredService<IDmxInputService>(),
                sp.GetRequiredService<IGlobalAutomationService>()));

            // Source of VST3 control-in events.
            services.AddSingleton<IVstInputService, VstInputService>();
            // Subscribes the source services to the global automation router.
            services.AddSingleton(sp => new AutomationWiringService(
                sp.GetRequiredService<IGlobalAutomationService>(),
                sp.GetRequiredService<IConfigurationStore>(),
                sp.GetRequiredService<IDmxInputService>(),
                sp.GetRequiredService<IMidiInputService>(),
                sp.GetRequiredService<IRalbenorSchedulers>()));
            // The MIDI learn service is shared by the Avalonia fabric and ViewModelServices, and
            // is offered to ShowManager as a session participant.
            services.AddSingleton<IMidiLearnService, MidiLearnService>(sp =>
                new MidiLearnService(
                    sp.GetRequiredService<IConfigurationStore>(),
                    sp.GetRequiredService<IMutationDispatcher>(),
                    sp.GetRequiredService<IGlobalAutomationService>(),
                    sp.GetRequiredService<IProgrammerState>(),
                    sp.GetRequiredService<IUndoableDispatch>()));
            // VST learn reaches merge initialization, the automation list and ViewModelServices as
            // this one instance.
            services.AddSingleton<IVstLearnService, VstLearnService>(sp =>
                new VstLearnService(
                    sp.GetRequiredService<IConfigurationStore>(),
                    sp.GetRequiredService<IUndoableDispatch>(),
                    sp.GetRequiredService<IProgrammerState>()));
            services.AddSingleton<IAutomationListService>(sp =>
            {
                IConfigurationStore configStore = sp.GetRequiredService<IConfigurationStore>();
                IMutationDispatcher dispatcher = sp.GetRequiredService<IMutationDispatcher>();
                IGlobalAutomationService globalAutomation = sp.GetRequiredService<IGlobalAutomationService>();
                IAppSettings appSettings = sp.GetRequiredService<IAppSettings>();
                IFixturePresenterCache presenterCache = sp.GetRequiredService<IFixturePresenterCache>();
                // Audio config is passed as a delegate, so each call reads the current
                // appSettings.Preferences.AudioConfig, even if it is replaced later. The MIDI
                // MessageReceived value, by contrast, is read once when this service is built.
                return new AutomationListService(
                    configStore,
                    dispatcher,
                    globalAutomation,
                    () => appSettings.Preferences.AudioConfig,
                    presenterCache,
                    sp.GetRequiredService<IRalbenorSchedulers>(),
                    sp.GetRequiredService<ILocalizationViewModel>(),
                    sp.GetRequiredService<IMidiInputService>().MessageReceived,
                    sp.GetRequiredService<IVstLearnService>(),
                    sp.GetRequiredService<IUndoableDispatch>(),
                    sp.GetRequiredService<ICommandManager>());
            });
            // The service is registered by concrete type, so merge initialization and
            // ViewModelServices receive the same instance.
            services.AddSingleton<SceneParameterAutomationService>(sp =>
                new SceneParameterAutomationService(
                    sp.GetRequiredService<IConfigurationStore>(),
                    () => null));
            // Merge initialization gathers most of the engine: the merge service, stores, the
            // Avalonia fabric, licensing, and the poison and seed stores. Resolving it therefore
            // also builds the license service and everything behind it.
            services.AddSingleton<IMergeInitializationService, MergeInitializationService>(sp =>
                new MergeInitializationService(
                    sp.GetRequiredService<IMergeService>(),
                    sp.GetRequiredService<IConfigurationStore>(),
                    sp.GetRequiredService<IMutationDispatcher>(),
                    sp.GetRequiredService<IRalbenorAvaloniaFabric>(),
                    sp.GetRequiredService<IAppSettings>(),
                    sp.GetRequiredService<IProgrammerState>(),
                    sp.GetRequiredService<IChannelKindResolver>(),
                    sp.GetRequiredService<IVstLearnService>(),
                    sp.GetRequiredService<IPoisonStore>(),
                    sp.GetRequiredService<ISeedStore>(),
                    sp.GetRequiredService<ILicenseService>(),
                    sp.GetRequiredService<LedPixelIndex>().Pixels,
                    sp.GetRequiredService<IFixtureStore>(),
                    sp.GetRequiredService<SceneParameterAutomationService>(),
                    sp.GetRequiredService<TimeProvider>()));

            // IUndoableDispatch is the ViewModel-facing door for undoable mutations,
            // recorded through the command manager.
            services.AddSingleton<ICommandManager>(sp => new CommandManager(
                sp.GetRequiredService<IRalbenorLogger>(),
                sp.GetRequiredService<ITimingProvider>()));
            // UndoableDispatch pairs the shared command manager with the shared dispatcher.
            // ICommandManager does not depend on the dispatcher, so either can be built first.
            services.AddSingleton<IUndoableDispatch>(sp =>
                new UndoableDispatch(
                    sp.GetRequiredService<ICommandManager>(),
                    sp.GetRequiredService<IMutationDispatcher>()));

            // The job manager is given TimeProvider rather than ITimingProvider.
            services.AddSingleton<IPeriodicJobManager>(sp =>
                new PeriodicJobManager(
                    sp.GetRequiredService<TimeProvider>(),
                    sp.GetRequiredService<IRalbenorLogger>()));
            services.AddSingleton<ISelectionManager, SelectionManager>();
            services.AddSingleton<LedMappingSelectionManagerAdapter>(sp =>
                new LedMappingSelectionManagerAdapter(
                    sp.GetRequiredService<ISelectionManager>()));

            services.AddSingleton<ISystemFilePicker, AvaloniaFilePicker>();
            // DialogManager receives the provider itself rather than specific services. For a
            // singleton factory that is the root provider.
            services.AddSingleton<IDialogManager, DialogManager>(sp => new DialogManager(sp));
            services.AddSingleton<ILocalizationViewModel, LocalizationViewModel>(sp =>
                new LocalizationViewModel(sp.GetRequiredService<IAppSettings>()));
            services.AddSingleton<ITutorialService, TutorialService>(sp =>
                new TutorialService(sp.GetRequiredService<IAppSettings>()));
            services.AddSingleton<ISceneLoader>(
                sp => new SceneLoader(
                    sp.GetRequiredService<IFilesystemProvider>(),
                    sp.GetRequiredService<IRalbenorLogger>()));
            services.AddSingleton<ILedHighlightService, LedHighlightService>();
            services.AddSingleton<ILoadingProgressService, LoadingProgressService>();

            services.AddSingleton<IUiThreadScheduler, AvaloniaUiThreadScheduler>();
            services.AddSingleton<IThumbnailStorageService, ThumbnailStorageService>();
            services.AddSingleton<ISceneVariationLibrary, SceneVariationLibrary>();
            services.AddSingleton<IShowArchive, ShowArchive>();
            services.AddSingleton<IPreviewCaptureService, RALBENOR.Avalonia.Rendering.PreviewCaptureService>();
            services.AddSingleton<IFootswitchActionsContainer, FootswitchActionsContainer>();
            services.AddSingleton<IRalbenorAvaloniaFabric>(sp =>
            {
                // The fabric is filled by property setters after construction, and each value is
                // resolved on the spot. Building the fabric therefore builds the stores,
                // dispatcher, undoable dispatch, tick service and MIDI learn service. None of
                // these properties is set yet while RalbenorAvaloniaFabric's own constructor runs.
                RalbenorAvaloniaFabric fabric = new RalbenorAvaloniaFabric();
                IConfigurationStore configurationStore = sp.GetRequiredService<IConfigurationStore>();
                fabric.ConfigurationStore = configurationStore;
                fabric.FixtureStore = sp.GetRequiredService<IFixtureStore>();
                fabric.Clock = sp.GetRequiredService<TimeProvider>();
                fabric.BackgroundWork = sp.GetRequiredService<IBackgroundWork>();
                fabric.Dispatcher = sp.GetRequiredService<IMutationDispatcher>();
                fabric.UndoableDispatch = sp.GetRequiredService<IUndoableDispatch>();
                fabric.UiTickService = sp.GetRequiredService<IUiTickService>();
                IMidiLearnService learnService = sp.GetRequiredService<IMidiLearnService>();
                fabric.MidiLearnService = learnService;

                return fabric;
            });
            // The assistant shares the Avalonia fabric and dialog manager singletons with
            // ViewModelServices.
            services.AddSingleton<IRalbenorAssistant, Assistant>(sp =>
            {
                IRalbenorAvaloniaFabric avaloniaFabric = sp.GetRequiredService<IRalbenorAvaloniaFabric>();
                IDialogManager dialogManager = sp.GetRequiredService<IDialogManager>();
                return new Assistant(avaloniaFabric, dialogManager);
            });
            // The id provider wraps a DeviceIdHardwareIdProvider created fresh in this factory,
            // not one taken from the container.
            services.AddSingleton<IHardwareIdProvider>(sp => new HardwareIdProvider(
                new DeviceIdHardwareIdProvider(),
                sp.GetRequiredService<IRalbenorLogger>(),
                sp.GetRequiredService<IAppSettings>()));

            // The environment variable is read at first resolve of IBabylonClient, not during
            // Build. Because ?? replaces only null, an unset variable falls back to
            // AppConstraints.BabylonBaseUrl, but an empty one is passed through as it is.
            services.AddHttpClient("BabylonClient");
            // RALBENOR_LICENSE_URL points the licence server (validate, deactivate) at a local stand-in.
            services.AddSingleton<IBabylonClient>(sp => new BabylonClient(
                sp.GetRequiredService<IHttpClientFactory>(), Environment.GetEnvironmentVariable("RALBENOR_LICENSE_URL") ?? AppConstraints.BabylonBaseUrl));
            // The entitlement cache receives both the current and the legacy cache path.
            services.AddSingleton<IEntitlementCache>(sp => new EntitlementCache(
                sp.GetRequiredService<IHardwareIdProvider>(), sp.GetRequiredService<ITimingProvider>(),
                AppConstraints.LicenseCachePath, AppConstraints.LegacyLicenseCachePath));
            services.AddSingleton<ISeedStore, SeedStore>();
            // The license service takes its collaborators eagerly. The gate, the database
            // updater's delegate and ViewModelServices' Lazy all reach this one instance.
            services.AddSingleton<ILicenseService>(sp => new LicenseService(
                sp.GetRequiredService<IBabylonClient>(), sp.GetRequiredService<IEntitlementCache>(),
                sp.GetRequiredService<ISeedStore>(), sp.GetRequiredService<IHardwareIdProvider>(),
                sp.GetRequiredService<IAppSettings>(), sp.GetRequiredService<ITimingProvider>(),
                sp.GetRequiredService<IRalbenorLogger>(),
                sp.GetRequiredService<ISentryContextManager>(),
                sp.GetRequiredService<INotificationService>(),
                sp.GetRequiredService<ILocalizationViewModel>()));
            // The gate fetches IPoisonStore with GetService, so it is still built, with null, when
            // an override removes the poison store registration.
            services.AddSingleton<ILicenseGate>(sp => new LicenseGate(
                sp.GetRequiredService<ILicenseService>(),
                sp.GetRequiredService<ISeedStore>(),
                sp.GetService<IPoisonStore>()));

            // The logger is looked up on each call through GetService and may be null.
            // PoisonTelemetry therefore never forces IRalbenorLogger, and with it IAppSettings, to be
            // built when the telemetry is.
            services.AddSingleton<PoisonTelemetry>(sp =>
            {
                IRalbenorLogger? Logger() => sp.GetService<IRalbenorLogger>();
                return new PoisonTelemetry(sp.GetRequiredService<IAppSettings>(), Logger);
            });
            // Telemetry is resolved first, and its OnLatched method is given to the store as a
            // callback.
            services.AddSingleton<IPoisonStore>(sp =>
            {
                PoisonTelemetry poisonTelemetry = sp.GetRequiredService<PoisonTelemetry>();
                return new PoisonStore(
                    sp.GetRequiredService<ITimingProvider>(),
                    poisonTelemetry.OnLatched);
            });
            services.AddSingleton<ColorEngineService>();
            services.AddSingleton<IDockLayoutService, DockLayoutService>();
            services.AddSingleton<IFaderUserValueHandlerFabric, CompositeColorHandlerFabric>();

            // ShowManager is constructed and then passed through RegisterShowSessionParticipants
            // before the factory returns, so the singleton is published only after every
            // participant is registered. That call builds the learn, mode, command, projection,
            // selection and palette services while this factory is still running. This is why
            // those services may reach IShowManager only lazily.
            services.AddSingleton<IShowManager, ShowManager>(sp =>
            {
                // capturedSp is the same provider as sp, and ShowManager also receives it as its
                // first argument.
                IServiceProvider capturedSp = sp;
                return RegisterShowSessionParticipants(capturedSp, new ShowManager(
                capturedSp,
                sp.GetRequiredService<IRalbenorLogger>(),
                sp.GetRequiredService<IAppSettings>(),
                sp.GetRequiredService<IRalbenorDataConverter>(),
                sp.GetRequiredService<ILocalizationViewModel>(),
                sp.GetRequiredService<IRalbenorAssistant>(),
                sp.GetRequiredService<IDataFabric>(),
                sp.GetRequiredService<ITimingProvider>(),
                sp.GetRequiredService<IDialogManager>(),
                sp.GetRequiredService<IStorageService>(),
                sp.GetRequiredService<IRecycleBinQueue>(),
                sp.GetRequiredService<IConfigurationStore>(),
                sp.GetRequiredService<IProgrammerState>(),
                sp.GetRequiredService<IFixtureStore>(),
                sp.GetRequiredService<IDevicePatchStore>(),
                sp.GetRequiredService<IFixturePresenterCache>(),
                sp.GetRequiredService<INotificationService>(),
                new Lazy<IMutationDispatcher>(sp.GetRequiredService<IMutationDispatcher>),
                sp.GetRequiredService<IUiTickService>(),
                sp.GetRequiredService<IShowArchive>()));
            });

            // Nearly the whole graph is resolved eagerly in the order listed. The first resolve of
            // ViewModelServices therefore builds ShowManager, persistence, palettes, merge and
            // automation at once, and the services passed as Lazy<T> are built only on their first
            // Value.
            services.AddSingleton<ViewModelServices>(sp =>
            {
                IServiceProvider capturedSp = sp;
                IDialogManager dialogManager = capturedSp.GetRequiredService<IDialogManager>();
                IRalbenorLogger logger = capturedSp.GetRequiredService<IRalbenorLogger>();
                ITimingProvider timingProvider = capturedSp.GetRequiredService<ITimingProvider>();
                ILocalizationViewModel localizationViewModel = capturedSp.GetRequiredService<ILocalizationViewModel>();
                IConfigurationStore configurationStore = capturedSp.GetRequiredService<IConfigurationStore>();
                IMutationDispatcher dispatcher = capturedSp.GetRequiredService<IMutationDispatcher>();
                IRalbenorAvaloniaFabric avaloniaFabric = capturedSp.GetRequiredService<IRalbenorAvaloniaFabric>();
                IRalbenorDataConverter dataConverter = capturedSp.GetRequiredService<IRalbenorDataConverter>();
                IAppSettings appSettings = capturedSp.GetRequiredService<IAppSettings>();
                IStorageService storageService = capturedSp.GetRequiredService<IStorageService>();
                IFilesystemProvider filesystemProvider = capturedSp.GetRequiredService<IFilesystemProvider>();
                ICommandManager commandManager = capturedSp.GetRequiredService<ICommandManager>();
                IRalbenorAssistant assistant = capturedSp.GetRequiredService<IRalbenorAssistant>();
                IProgrammerState programmerState = capturedSp.GetRequiredService<IProgrammerState>();
                IChannelKindResolver channelKindResolver = capturedSp.GetRequiredService<IChannelKindResolver>();
                IModeService modeService = capturedSp.GetRequiredService<IModeService>();
                IMidiLearnService midiLearnService = capturedSp.GetRequiredService<IMidiLearnService>();
                IVstLearnService vstLearnService = capturedSp.GetRequiredService<IVstLearnService>();
                IFixtureService fixtureService = capturedSp.GetRequiredService<IFixtureService>();
                IChannelMetadataEnricher channelMetadataEnricher = capturedSp.GetRequiredService<IChannelMetadataEnricher>();
                IDataFabric dataFabric = capturedSp.GetRequiredService<IDataFabric>();
                IFaderUserValueHandlerFabric faderUserValueHandlerFabric = capturedSp.GetRequiredService<IFaderUserValueHandlerFabric>();
                IUiThreadScheduler uiThreadScheduler = capturedSp.GetRequiredService<IUiThreadScheduler>();
                LedMappingSelectionManagerAdapter ledMappingSelectionManagerAdapter = capturedSp.GetRequiredService<LedMappingSelectionManagerAdapter>();
                IMergeService mergeService = capturedSp.GetRequiredService<IMergeService>();
                IMergeInitializationService mergeInitializationService = capturedSp.GetRequiredService<IMergeInitializationService>();
                SceneParameterAutomationService sceneParameterAutomationService = capturedSp.GetRequiredService<SceneParameterAutomationService>();
                IGlobalAutomationService globalAutomationService = capturedSp.GetRequiredService<IGlobalAutomationService>();
                IVisibleFaderTracker visibleFaderTracker = capturedSp.GetRequiredService<IVisibleFaderTracker>();
                IAutomationListService automationListService = capturedSp.GetRequiredService<IAutomationListService>();
                IShowManager showManager = capturedSp.GetRequiredService<IShowManager>();
                IDeviceFabric deviceFabric = capturedSp.GetRequiredService<IDeviceFabric>();
                ILoadingProgressService loadingProgressService = capturedSp.GetRequiredService<ILoadingProgressService>();
                INotificationService notificationService = capturedSp.GetRequiredService<INotificationService>();
                IUpdateService updateService = capturedSp.GetRequiredService<IUpdateService>();
                IFirmwareFeed firmwareFeed = capturedSp.GetRequiredService<IFirmwareFeed>();
                IDevicePatchStore devicePatchStore = capturedSp.GetRequiredService<IDevicePatchStore>();
                IFixtureStore fixtureStore = capturedSp.GetRequiredService<IFixtureStore>();
                IFixturePresenterCache fixturePresenterCache = capturedSp.GetRequiredService<IFixturePresenterCache>();
                IFixtureSelection fixtureSelection = capturedSp.GetRequiredService<IFixtureSelection>();
                IUiTickService uiTickService = capturedSp.GetRequiredService<IUiTickService>();
                LedPixelStore ledPixelStore = capturedSp.GetRequiredService<LedPixelStore>();
                LedMappingProjectionService ledMappingProjection = capturedSp.GetRequiredService<LedMappingProjectionService>();
                IShowPersistenceService showPersistence = capturedSp.GetRequiredService<IShowPersistenceService>();
                IShowArchive showArchive = capturedSp.GetRequiredService<IShowArchive>();
                ISceneVariationLibrary sceneVariationLibrary = capturedSp.GetRequiredService<ISceneVariationLibrary>();
                IPaletteService paletteService = capturedSp.GetRequiredService<IPaletteService>();
                IPaletteSavePrompt paletteSavePrompt = capturedSp.GetRequiredService<IPaletteSavePrompt>();
                // The 3-D visualiser is out of the build.
                ISentryContextManager sentryContextManager = capturedSp.GetRequiredService<ISentryContextManager>();
                // Lazy arguments come in two forms. new Lazy<T>(sp.GetRequiredService<T>) wraps a
                // deferred call made from here, while sp.GetRequiredService<Lazy<T>>() asks the
                // container, which answers with LazyResolver<T>. Lazy<IMainWindowViewModel> has to
                // stay lazy because that view model resolves only after it has been set.
                return new ViewModelServices(
                    dialogManager,
                    logger,
                    timingProvider,
                    localizationViewModel,
                    configurationStore,
                    dispatcher,
                    avaloniaFabric,
                    dataConverter,
                    appSettings,
                    storageService,
                    filesystemProvider,
                    commandManager,
                    assistant,
                    programmerState,
                    channelKindResolver,
                    modeService,
                    midiLearnService,
                    vstLearnService,
                    fixtureService,
                    channelMetadataEnricher,
                    dataFabric,
                    faderUserValueHandlerFabric,
                    uiThreadScheduler,
                    ledMappingSelectionManagerAdapter,
                    mergeService,
                    mergeInitializationService,
                    sceneParameterAutomationService,
                    globalAutomationService,
                    visibleFaderTracker,
                    automationListService,
                    showManager,
                    deviceFabric,
                    loadingProgressService,
                    notificationService,
                    updateService,
                    firmwareFeed,
                    devicePatchStore,
                    fixtureStore,
                    fixturePresenterCache,
                    fixtureSelection,
                    uiTickService,
                    ledPixelStore,
                    ledMappingProjection,
                    showPersistence,
                    showArchive,
                    sceneVariationLibrary,
                    paletteService,
                    paletteSavePrompt,
                    new Lazy<ISceneLoader>(sp.GetRequiredService<ISceneLoader>),
                    new Lazy<IThumbnailStorageService>(sp.GetRequiredService<IThumbnailStorageService>),
                    sp.GetRequiredService<Lazy<IPreviewCaptureService>>(),
                    new Lazy<ILedHighlightService>(sp.GetRequiredService<ILedHighlightService>),
                    sp.GetRequiredService<Lazy<IFootswitchActionsContainer>>(),
                    new Lazy<IContentSourceFactory>(sp.GetRequiredService<IContentSourceFactory>),
                    new Lazy<ColorEngineService>(sp.GetRequiredService<ColorEngineService>),
                    new Lazy<IHardwareIdProvider>(sp.GetRequiredService<IHardwareIdProvider>),
                    sentryContextManager,
                    new Lazy<ILicenseService>(sp.GetRequiredService<ILicenseService>),
                    new Lazy<ILicenseGate>(sp.GetRequiredService<ILicenseGate>),
                    new Lazy<IOutputFabric>(sp.GetRequiredService<IOutputFabric>),
                    new Lazy<IOutputService>(() => sp.GetRequiredService<IOutputService>()),
                    new Lazy<IPeriodicJobManager>(() => sp.GetRequiredService<IPeriodicJobManager>()),
                    new Lazy<IVstConnector>(() => sp.GetRequiredService<IVstConnector>()),
                    new Lazy<AudioControl>(() => sp.GetRequiredService<AudioControl>()),
                    new Lazy<IMidiServiceFactory>(() => sp.GetRequiredService<IMidiServiceFactory>()),
                    sp.GetRequiredService<ITempoCalculator>(),
                    sp.GetRequiredService<IRalbenorSchedulers>(),
                    sp.GetRequiredService<TimeProvider>(),
                    sp.GetRequiredService<IBackgroundWork>(),
                    sp.GetRequiredService<INetworkUniverseBackgroundSenderFactory>(),
                    sp.GetRequiredService<Random>(),
                    new Lazy<IMainWindowViewModel>(() => sp.GetRequiredService<IMainWindowViewModel>()),
                    sp.GetRequiredService<Lazy<GdtfLibraryStore>>(),
                    sp.GetRequiredService<Lazy<IAnalyticsService>>(),
                    sp.GetRequiredService<IUndoableDispatch>(),
                    // The 3-D visualiser is out of the build.
                    null,
                    null,
                    sp.GetRequiredService<IRecycleBinQueue>());
            });
            // The main window view model is created outside the container and published through
            // LateBoundServices. Until it is set, resolving this throws, and a throwing factory is
            // not cached, so the next resolve tries again. After the first success the value is
            // kept for the provider's life.
            services.AddSingleton<IMainWindowViewModel>(_ => LateBoundServices.MainWindowViewModel
                ?? throw new InvalidOperationException(
                    "IMainWindowViewModel has not been set yet. " +
                    "Ensure MainWindowViewModel is created before resolving this service."));
            // The fixture drag behaviours look the fixtures page up by type; it is the one the main
            // window view model holds, so it resolves only once that is set.
            services.AddSingleton<IFixturesViewModel>(sp => sp.GetRequiredService<IMainWindowViewModel>().FixturesViewModel);
            services.AddSingleton<IPageNavigator, AvaloniaPageNavigator>();
            services.AddSingleton<IFixturePatcher, AvaloniaFixturePatcher>();
            // OutputService reads Preferences.OutputConfigs once, at first resolve, and shares the
            // Art-Net receiver, sender and scan service with DMX input. outputDeviceRegistry,
            // deviceClassificator, outputHub and dataFabric are passed as null.
            services.AddSingleton<IOutputService, OutputService>(sp =>
            {
                return new OutputService(
                    sp.GetRequiredService<ITimingProvider>(),
                    sp.GetRequiredService<IRalbenorLogger>(),
                    sp.GetRequiredService<IFilesystemProvider>(),
                    sp.GetRequiredService<IDevicePatchStore>(),
                    sp.GetRequiredService<IMutationDispatcher>(),
                    sp.GetRequiredService<INotificationService>(),
                    sp.GetRequiredService<IAppSettings>().Preferences.OutputConfigs,
                    outputDeviceRegistry: null,
                    deviceClassificator: null,
                    outputHub: null,
                    dataFabric: null,
                    artNetReceiver: sp.GetRequiredService<IArtNetReceiver>(),
                    artNetSender: sp.GetRequiredService<IArtNetSender>(),
                    artNetScanService: sp.GetRequiredService<ArtNetScanService>());
            });
            // MidiDeviceWatcherFactory chooses the concrete watcher, given the registered
            // TimeProvider.
            services.AddSingleton<IMidiDeviceWatcher>(sp => MidiDeviceWatcherFactory.Create(sp.GetRequiredService<TimeProvider>()));
            services.AddSingleton<IMidiServiceFactory, MidiServiceFactory>(sp => new MidiServiceFactory(
                sp.GetRequiredService<IRalbenorLogger>(),
                sp.GetRequiredService<IFilesystemProvider>(),
                sp.GetRequiredService<IAppSettings>(),
                sp.GetRequiredService<ITempoCalculator>()));
            // VstEndpoint.WellKnown is called once, on first resolve, and the connector below
            // reads its SocketPath.
            services.AddSingleton(sp => VstEndpoint.WellKnown());
            // Like the LED projection, the connector is given RxApp.MainThreadScheduler directly
            // rather than a registered scheduler.
            services.AddSingleton<IVstConnector>(sp => new VstConnector(
                RxApp.MainThreadScheduler,
                sp.GetRequiredService<IBackgroundWork>(),
                sp.GetRequiredService<IConfigurationStore>(),
                sp.GetRequiredService<IFixtureStore>(),
                sp.GetRequiredService<IMergeService>(),
                sp.GetRequiredService<IModeService>(),
                sp.GetRequiredService<VstEndpoint>().SocketPath,
                sp.GetRequiredService<IProgrammerState>()));
            services.AddSingleton<AudioControl>(sp =>
            {
                try
                {
                    // Any exception from the AudioControl constructor is logged and answered with
                    // a control over a fresh default AudioConfig. Resolving AudioControl and
                    // IAudioLevelSource does not fail because of a bad stored audio configuration.
                    return new AudioControl(sp.GetRequiredService<IAppSettings>().Preferences.AudioConfig);
                }
                catch (Exception e)
                {
                    // Logging here resolves IRalbenorLogger, and through it IAppSettings, only on this
                    // failure path.
                    sp.GetRequiredService<IRalbenorLogger>().LogException(e);
                    // The default config is new and is not assigned back to Preferences, so the
                    // stored audio settings stay as they were loaded.
                    return new AudioControl(new RALBENOR.Audio.AudioConfig());
                }
            });
            // This forwards to the AudioControl singleton, which the main window's merge set-up
            // reads as the audio level source.
            services.AddSingleton<IAudioLevelSource>(sp => sp.GetRequiredService<AudioControl>());

            // Overrides run after every default registration. For a single-service resolve the
            // container uses the last registration of a type, so an override added here wins,
            // though an IEnumerable<T> resolve would still see both.
            overrides?.Invoke(services);

            // With ValidateOnBuild off, the provider is returned without checking that
            // registrations can be built. A missing or failing dependency shows up only when a
            // service that needs it is first resolved.
            return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = false });
        }

        // Registers with the session host every service that takes part in a show
        // session: those that implement IShowSessionParticipant, and the LED mapping
        // projection.
        internal static TSessionHost RegisterShowSessionParticipants<TSessionHost>(
            IServiceProvider serviceProvider,
            TSessionHost sessionHost)
            where TSessionHost : IShowSessionHost
        {
            // Each service is resolved, and built if needed, and is registered only when its
            // runtime type implements IShowSessionParticipant; otherwise it is skipped without
            // error. Register is called in this order: MIDI learn, mode service, command manager,
            // LED projection, fixture selection, touched attributes, palette provenance.
            if (serviceProvider.GetRequiredService<IMidiLearnService>()
                is IShowSessionParticipant midiLearn)
                sessionHost.Register(midiLearn);

            if (serviceProvider.GetRequiredService<IModeService>()
                is IShowSessionParticipant modeService)
                sessionHost.Register(modeService);

            if (serviceProvider.GetRequiredService<ICommandManager>()
                is IShowSessionParticipant commandManager)
                sessionHost.Register(commandManager);

            // The LED projection is registered without a type test, so LedMappingProjectionService
            // must be accepted by Register at compile time.
            sessionHost.Register(serviceProvider.GetRequiredService<LedMappingProjectionService>());

            if (serviceProvider.GetRequiredService<IFixtureSelection>()
                is IShowSessionParticipant fixtureSelection)
                sessionHost.Register(fixtureSelection);

            if (serviceProvider.GetRequiredService<ITouchedAttributes>()
                is IShowSessionParticipant touchedAttributes)
                sessionHost.Register(touchedAttributes);

            if (serviceProvider.GetRequiredService<IPaletteProvenance>()
                is IShowSessionParticipant paletteProvenance)
                sessionHost.Register(paletteProvenance);

            // Returning the host lets the call wrap a constructor expression, as the ShowManager
            // factory does, while TSessionHost keeps the host's concrete type.
            return sessionHost;
        }

        /// <summary>
        /// This runs during Build on Windows, so DWM is queried once per Build call, before any
        /// service is resolved. The pacer factory then only chooses between two objects.
        /// </summary>
        [SupportedOSPlatform("windows10.0")]
        private static void RegisterWindowsServices(IServiceCollection services)
        {
            // The same RealNativeDwm instance is captured by the factory below and handed to
            // DwmFlushPacer when composition is on.
            RealNativeDwm nativeDwm = new RealNativeDwm();
            bool composition;
            try
            {
                // Any exception from the query counts as composition off, so the sleep pacer is
                // used instead of Build failing.
                composition = nativeDwm.IsCompositionEnabled();
            }
            catch
            {
                composition = false;
            }

            // The choice is fixed when Build runs. Composition turning on or off later does not
            // change which pacer this provider returns.
            services.AddSingleton<IPresentationPacer>(_ => composition
                ? new DwmFlushPacer(nativeDwm)
                : new SleepPacer(60.0));

            // SharedPresentationPacers wraps the one IPresentationPacer singleton chosen above.
            services.AddSingleton<IPresentationPacers>(sp =>
                new SharedPresentationPacers(sp.GetRequiredService<IPresentationPacer>()));

            // The breadcrumb is dropped during Build, so the chosen pacer is recorded even if no
            // pacer is ever resolved.
            Breadcrumbs.Drop("System", "Preview.PacerSelected",
                composition ? "DwmFlush" : "Sleep (DWM unavailable)");
        }
    }
}
