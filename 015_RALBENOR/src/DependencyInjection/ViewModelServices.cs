/*
 * Gathers the services handed to view models into one immutable record, so a constructor can take
 * a single bundle instead of a long parameter list. Services passed directly are ready when the
 * record is built. Those wrapped in Lazy are built only when the matching expression-bodied
 * property first reads Value, and later reads return that same instance. The trailing parameters
 * default to null so callers may omit them. Among the convenience properties, only
 * VisualiserPlacing handles an absent wrapper.
 */
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Avalonia.Utils.Threading;
using RALBENOR.Audio;
using RALBENOR.Commands.Core;
using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Dialogs;
using RALBENOR.Merge;
using RALBENOR.Midi;
using RALBENOR.Models;
using RALBENOR.Mutations;
using RALBENOR.Output;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.Network;
using RALBENOR.Rendering;
using RALBENOR.Services;
using RALBENOR.Services.LedMapping;
using RALBENOR.Utils;
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.Selection;
using RALBENOR.VstPlugin;
using RALBENOR.ViewModels;
using RALBENOR.Visualiser;
using DORMEREL.Devices;

namespace RALBENOR.DependencyInjection;

/// <summary>
/// As a positional record, each parameter becomes an init-only property and equality compares all
/// of them. Lazy, Func and Random members compare by reference, so two bundles are equal only when
/// they share the same wrapper instances, not merely equivalent services.
/// </summary>
public sealed record ViewModelServices(
    IDialogManager DialogManager,
    IRalbenorLogger UiLogger,
    ITimingProvider TimingProvider,
    ILocalizationViewModel Localization,
    IConfigurationStore ConfigurationStore,
    IMutationDispatcher Dispatcher,
    IRalbenorAvaloniaFabric RalbenorAvaloniaFabric,
    IRalbenorDataConverter RalbenorDataConverter,
    IAppSettings AppSettings,
    IStorageService StorageService,
    IFilesystemProvider FilesystemProvider,
    ICommandManager CommandManager,
    IRalbenorAssistant RalbenorAssistant,
    IProgrammerState ProgrammerState,
    IChannelKindResolver ChannelKindResolver,
    IModeService ModeService,
    IMidiLearnService MidiLearnService,
    IVstLearnService VstLearnService,
    IFixtureService FixtureService,
    IChannelMetadataEnricher ChannelMetadataEnricher,
    IDataFabric DataFabric,
    IFaderUserValueHandlerFabric FaderUserValueHandlerFabric,
    IUiThreadScheduler UiThreadScheduler,
    LedMappingSelectionManagerAdapter LedMappingSelectionAdapter,
    IMergeService MergeService,
    IMergeInitializationService MergeInitializationService,
    SceneParameterAutomationService SceneParameterAutomationService,
    IGlobalAutomationService GlobalAutomationService,
    IVisibleFaderTracker VisibleFaderTracker,
    IAutomationListService AutomationListService,
    IShowManager ShowManager,
    IDeviceFabric DeviceFabric,
    ILoadingProgressService LoadingProgressService,
    INotificationService NotificationService,
    IUpdateService UpdateService,
    IFirmwareFeed FirmwareFeed,
    IDevicePatchStore DevicePatchStore,
    IFixtureStore FixtureStore,
    IFixturePresenterCache FixturePresenterCache,
    IFixtureSelection FixtureSelection,
    IUiTickService UiTickService,
    LedPixelStore LedPixelStore,
    LedMappingProjectionService LedMappingProjection,
    IShowPersistenceService PersistenceService,
    IShowArchive ShowArchive,
    ISceneVariationLibrary SceneVariationLibrary,
    IPaletteService PaletteService,
    IPaletteSavePrompt PaletteSavePrompt,
    // The 3-D visualiser is out of the build.
    Lazy<ISceneLoader> SceneLoaderLazy,
    Lazy<IThumbnailStorageService> ThumbnailStorageServiceLazy,
    Lazy<IPreviewCaptureService> PreviewCaptureServiceLazy,
    Lazy<ILedHighlightService> LedHighlightServiceLazy,
    Lazy<IFootswitchActionsContainer> FootswitchActionsContainerLazy,
    Lazy<IContentSourceFactory> ContentSourceFactoryLazy,
    Lazy<ColorEngineService> ColorEngineServiceLazy,
    Lazy<IHardwareIdProvider> HardwareIdProviderLazy,
    ISentryContextManager SentryContextManager,
    Lazy<ILicenseService> LicenseServiceLazy,
    Lazy<ILicenseGate> LicenseGateLazy,
    // Transmit infrastructure.
    Lazy<IOutputFabric> OutputFabricLazy,
    Lazy<IOutputService> OutputServiceLazy,
    Lazy<IPeriodicJobManager> PeriodicJobManagerLazy,
    Lazy<IVstConnector> VstConnectorLazy,
    Lazy<AudioControl> AudioControlLazy,
    Lazy<IMidiServiceFactory> MidiServiceFactoryLazy,
    ITempoCalculator TempoCalculator,
    IRalbenorSchedulers Schedulers,
    TimeProvider Clock,
    IBackgroundWork BackgroundWork,
    INetworkUniverseBackgroundSenderFactory SenderFactory,
    Random OutputRandom,
    // Program-window services.
    Lazy<IMainWindowViewModel> MainWindowViewModelLazy,
    Lazy<GdtfLibraryStore> GdtfLibraryStoreLazy,
    Lazy<IAnalyticsService> AnalyticsLazy,
    // Optional services; may be null.
    IUndoableDispatch? UndoableDispatch = null,
    // Per-fixture silhouette width lookup.
    Func<RALBENOR.Data.Fixtures.FixtureRecord, float>? VisualiserWidthOf = null,
    Lazy<IVisualiserPlacing>? VisualiserPlacingLazy = null,
    RALBENOR.Utils.RecycleBin.IRecycleBinQueue? RecycleBin = null)
{
    // The ?. operator makes a bundle built without VisualiserPlacingLazy yield null here instead
    // of throwing. A supplied wrapper is still resolved on first read.
    public IVisualiserPlacing? VisualiserPlacing => VisualiserPlacingLazy?.Value;
    // Reading any of these properties forces the service to be created on first access, so the
    // creation cost, and any exception the factory raises, surfaces at that read rather than when
    // the record is built. Later reads return the cached instance.
    public ISceneLoader SceneLoader => SceneLoaderLazy.Value;
    public IThumbnailStorageService ThumbnailStorageService => ThumbnailStorageServiceLazy.Value;
    public IPreviewCaptureService PreviewCaptureService => PreviewCaptureServiceLazy.Value;
    public ILedHighlightService LedHighlightService => LedHighlightServiceLazy.Value;
    public IFootswitchActionsContainer FootswitchActionsContainer => FootswitchActionsContainerLazy.Value;
    public IContentSourceFactory ContentSourceFactory => ContentSourceFactoryLazy.Value;
    public ColorEngineService ColorEngineService => ColorEngineServiceLazy.Value;
    public IHardwareIdProvider HardwareIdProvider => HardwareIdProviderLazy.Value;
    public ILicenseService LicenseService => LicenseServiceLazy.Value;
    public ILicenseGate LicenseGate => LicenseGateLazy.Value;
    // Each output-related property resolves only its own wrapper, and the record imposes no order
    // among them. Any dependency order between the fabric, the service and the job manager must
    // come from the factories behind the Lazy instances.
    public IOutputFabric OutputFabric => OutputFabricLazy.Value;
    public IOutputService OutputService => OutputServiceLazy.Value;
    public IPeriodicJobManager PeriodicJobManager => PeriodicJobManagerLazy.Value;
    public IVstConnector VstConnector => VstConnectorLazy.Value;
    public AudioControl AudioControl => AudioControlLazy.Value;
    public IMidiServiceFactory MidiServiceFactory => MidiServiceFactoryLazy.Value;
    // Because the main window model is reached lazily, a view model created while that model is
    // still being constructed can hold this bundle without needing it to exist yet. Reading this
    // property during that construction would force the model to be created at that point.
    public IMainWindowViewModel MainWindowViewModel => MainWindowViewModelLazy.Value;
    public GdtfLibraryStore GdtfLibraryStore => GdtfLibraryStoreLazy.Value;
    // Unlike VisualiserPlacing, this property does no null check, because AnalyticsLazy is
    // declared non-nullable with no default, so callers are expected to supply a wrapper.
    public IAnalyticsService Analytics => AnalyticsLazy.Value;
}
