/*
 * Declares a single factory surface for the application's services, view models, background jobs,
 * licensing, LED mapping helpers and fader tools, plus helpers for running commands and
 * subscribing to observables. Products connect through their types: GetNetworkUniverseSender and
 * GetDmxFrameProvider give the two inputs of GetSendOutputPeriodicJob, whose ISendOutputJob goes
 * into GetNetworkUniverseBackgroundSender. GetTimingProvider and GetRalbenorLogger supply the
 * ITimingProvider and IRalbenorLogger that the controller, job-manager and fading getters take.
 * Many getters come in overloads, with a parameterless form beside forms that take dependencies
 * explicitly. The interface says nothing on ownership or lifetime, so whether a getter returns a
 * new or a shared object depends on the implementation.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DORMEREL.Devices.Data.Rdm;
using RALBENOR.Audio;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Avalonia.Utils.Fading;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.DmxValueCalculator;
using RALBENOR.Data.FaderClassificators;
using RALBENOR.Data.Faders;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.Data.Footswitch;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Dialogs;
using RALBENOR.Enums;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.Midi;
using RALBENOR.Models;
using RALBENOR.Models.Devices;
using RALBENOR.Models.Enums;
using RALBENOR.Models.LedMapping;
using RALBENOR.Models.StandaloneShow;
using RALBENOR.Models.Universe;
using RALBENOR.Output;
using RALBENOR.Output.DeviceProviders;
using RALBENOR.Output.Footswitch;
using RALBENOR.Output.Network;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.ProManaged;
using RALBENOR.Output.ProManaged.DinPixie;
using RALBENOR.Output.ProManaged.StandaloneShow;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Automation;
using RALBENOR.Utils.Converters;
using RALBENOR.Utils.Devices.Firmwares;
using RALBENOR.Utils.DmxPatternsGenerator;
using RALBENOR.Utils.Faders;
using RALBENOR.Utils.Faders.MoveFaders;
using RALBENOR.Utils.Fading;
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.LedMapping.Arrange;
using RALBENOR.Utils.Licensing;
using RALBENOR.Utils.Patch;
using RALBENOR.Utils.Selection;
using RALBENOR.Utils.Selectors;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Controls.FaderAttributes;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Models;
using RALBENOR.ViewModels.Show;
using RALBENOR.VstPlugin;
using ReactiveUI;

namespace RALBENOR;

public interface IFabric
{
    /// <summary>
    /// This and UserInteractionThrottle are get-only TimeSpans, so callers can read them through
    /// this interface but cannot change them.
    /// </summary>
    TimeSpan UiDelayForProcessingAfterAllEventsFinish { get; }

    TimeSpan UserInteractionThrottle { get; }

    IDataFabric GetDataFabric();

    IAddIsfSceneAssistant GetAddIsfSceneAssistant(ILedMappingPageViewModel ledMappingPageViewModel, IsfSceneDescription isfSceneDescription);

    IAutomationFabric GetAutomationFabric();

    IRalbenorAssistant GetAssistant();

    ILedMappingAssistant GetLedMappingAssistant();

    ILedMappingAssistant GetLedMappingAssistant(ILedMappingPageViewModel ledMappingPageViewModel);

    IRalbenorAvaloniaFabric GetRalbenorAvaloniaFabric();

    IRalbenorDataConverter GetRalbenorDataConverter();

    IAppSettings GetAppSettings();

    ICustomFixtureProvider GetCustomFixtureProvider();

    IFaderViewModel GetFaderViewModel();

    IDeviceListItemViewModel GetDeviceListItemViewModel(OutputConfig outputConfig);

    IDeviceUniverseBindingItemViewModel GetDeviceUniverseBindingItemViewModel(IDeviceListItemViewModel device, UniverseBindingDescription binding, IDevicesPageViewModel parentViewModel);

    IDevicesDatabaseProvider GetDevicesDatabaseProvider();

    IDevicesDatabaseUpdater GetDevicesDatabaseUpdater();

    IDialogManager GetDialogManager();

    IDmxFrameProvider GetDmxFrameProvider(IFixturesViewModel fixturesViewModel);

    IRalbenorLogger GetRalbenorLogger();

    /// <summary>
    /// Overload taking an IUserMessageViewModel beside the parameterless one; the IRalbenorLogger
    /// arguments of many getters below can come from either form.
    /// </summary>
    IRalbenorLogger GetRalbenorLogger(IUserMessageViewModel messageViewModel);

    IRalbenorVersionsDeserializer GetRalbenorVersionsDeserializer();

    /// <summary>
    /// The caller supplies both the file format version and the standalone show file extension, so
    /// these values come from the call site rather than from the fabric.
    /// </summary>
    IEshowSerializer GetEshowSerializer(string fileFormatVersion, string standaloneShowFileExtension);

    IFaderAttributeViewModel GetFaderAttributeViewModel();

    /// <summary>
    /// Returns a read-only dictionary keyed by one classificator and mapping it to another.
    /// </summary>
    IReadOnlyDictionary<IFaderClassificator, IFaderClassificator> Get16BitFaderClassificators();

    IFaderMover GetFixtureLinearFaderMover(IEnumerable<IFixtureGroupViewModel> fixtures, IFaderSelector faderSelector);

    IFaderMover GetHistoricalSpreadBetweenFaders(IEnumerable<IFixtureGroupViewModel> fixtures, IFaderSelector faderSelector);

    /// <summary>
    /// Takes the same fixtures and fader selector as the linear and historical-spread mover getters
    /// above, plus a FaderMoveMode naming the kind of move.
    /// </summary>
    IFaderMover CreateFaderMover(IEnumerable<IFixtureGroupViewModel> fixtures, IFaderSelector faderSelector, FaderMoveMode moveMode);

    IFaderValueConverter GetFaderValueConverter();

    IFaderDmxValueCalculatorAssigner GetFaderDmxValueCalculatorAssigner();

    IFaderClassificatorFabric GetFaderClassificatorFabric();

    IFaderSelectorFabric GetFaderSelectorFabric();

    /// <summary>
    /// The three overloads take a fader type string, a fader selector, or a selector together with
    /// resourceNameForName.
    /// </summary>
    IFaderRangeAttributeViewModel GetFaderRangeAttributeViewModel(string faderType);

    IFaderRangeAttributeViewModel GetFaderRangeAttributeViewModel(IFaderSelector faderSelector);

    IFaderRangeAttributeViewModel GetFaderRangeAttributeViewModel(IFaderSelector faderSelector, string resourceNameForName);

    IFaderPanTiltAttributeViewModel GetFaderPanTiltManager();

    IFaderColorAttributeViewModel GetRgbManager();

    IFaderUserValueHandlerFabric GetFaderUserValueHandlerFabric();

    IFaderUserValueHandlerFabric GetRgbFaderUserValueHandlerFabric();

    IFaderUserValueHandlerFabric GetCmyFaderUserValueHandlerFabric();

    IFaderUserValueHandlerFabric GetCompositeColorHandlerFabric();

    IFilesystemProvider GetFilesystemProvider();

    IFirmwareDownloader GetFirmwareDownloader(IFirmwareDescription firmwareDescription);

    /// <summary>
    /// A footswitch action wraps either an async delegate that receives a CancellationToken or, in
    /// the next overload, a ReactiveCommand&lt;Unit, Unit&gt;.
    /// </summary>
    IFootswitchAction GetFootswitchAction(Func<CancellationToken, Task> action);

    IFootswitchAction GetFootswitchAction(ReactiveCommand<Unit, Unit> command);

    IFootswitchActionsContainer GetFootswitchActionsContainer();

    /// <summary>
    /// universeId is a ushort (0 to 65535) and the copy count a byte (0 to 255); maxFrames is a
    /// plain int, so the signature itself does not rule out zero or negative values.
    /// </summary>
    IFrameRecorder GetFrameRecorder(int maxFrames, ushort universeId, byte countOfUniverseCopiesInTheFrame);

    /// <summary>
    /// Takes the same arguments as GetFrameRecorder plus a trigger given by a ushort channelOffset
    /// and a byte channelLowValue (0 to 255).
    /// </summary>
    IFrameRecorder GetFrameRecorderWithTrigger(int maxFrames, ushort channelOffset, byte channelLowValue, ushort universeId, byte countOfUniverseCopiesInTheFrame);

    IInternetProvider GetInternetProvider();

    ILicenseDecryptor GetLicenseDecryptor();

    ILicenseManager GetLicenseManager();

    /// <summary>
    /// The license manager, license policy fabric and limits checker getters each have forms that
    /// take a LicensePolicyType explicitly; the parameterless forms take no policy argument.
    /// </summary>
    ILicenseManager GetLicenseManager(LicensePolicyType policy, IHardwareIdProvider hardwareIdProvider);

    ILicenseSerializer GetLicenseSerializer();

    IRdmDeviceDescription GetRdmDeviceDescription(UniqueBranchDescription branchDescription);

    IMidiService GetMidiService(MidiConfig config, IRalbenorLogger logger, MidiProviderType midiProvider, IAppSettings appSettings);

    /// <summary>
    /// The sender returned here is one of the two inputs GetSendOutputPeriodicJob requires.
    /// </summary>
    INetworkUniverseSender GetNetworkUniverseSender(IOutputService outputService, IRalbenorLogger logger);

    INodeBrowserProvider GetNodeBrowserProvider(IFixturesViewModel fixturesViewModel);

    /// <summary>
    /// INodesLoaderFabric.GetNodesLoader takes an INodeBrowserProvider, while this overload takes
    /// an INodesLoaderFabric, so the two types refer to each other.
    /// </summary>
    INodeBrowserProvider GetNodeBrowserProvider(INodesLoaderFabric nodesLoaderFabric);

    IPixieDriverAssistant GetPixieDriverAssistant();

    IPixieDriverParametersViewModel GetPixieDriverParametersViewModel();

    IDinPixie2ParametersViewModel GetDinPixie2ParametersViewModel();

    IRotationViewModel GetRotationViewModel();

    /// <summary>
    /// The oscillation, performance and fader UI controller getters all take an ITimingProvider and
    /// a logger; the latter two also take the show manager, and the fader UI controller an interval
    /// in milliseconds as an int.
    /// </summary>
    IOscillationController GetOscillationController(ITimingProvider timingProvider, IRalbenorLogger logger);

    IBackgroundWorker GetPerformanceController(ITimingProvider timingProvider, IRalbenorLogger logger, IShowManager showManager);

    IFaderUiController GetFaderUiController(ITimingProvider timingProvider, IRalbenorLogger logger, IShowManager showManager, int intervalMilliseconds);

    IOpenGlSceneParameterViewModel GetOpenGlSceneParameter(OpenGlSceneDescription sceneDescription, string name, LedMappingSceneParameterState parameterState, ILocalizationViewModel localization);

    ISceneParametersFadingAssistant GetSceneParametersFadingAssistant(IEnumerable<IOpenGlSceneParameterViewModel> oldParameters, IEnumerable<IOpenGlSceneParameterViewModel> newParameters, TimeSpan duration);

    IOutputDeviceChecker GetOutputDeviceChecker();

    ILedMappingSceneParameterSelector GetLedMappingSceneParameterSelector();

    ILedMappingSceneStateConverter GetLedMappingSceneStateConverter();

    ILedMappingLicenseDialogActions GetLedMappingLicenseDialogActions(ILedMappingPageViewModel ledMappingPageViewModel);

    ILicensePolicyFabric GetLicensePolicyFabric();

    ILicensePolicyFabric GetLicensePolicyFabric(LicensePolicyType licenseType);

    ILicensePolicyFabric GetLicensePolicyFabric(IAppSettings appSettings, ILicenseManager licenseManager);

    ILicenseLimitsChecker GetLicenseLimitsChecker();

    ILicenseLimitsChecker GetLicenseLimitsChecker(LicensePolicyType licensePolicy);

    IOfflineLicenseProvider GetOfflineLicenseProvider();

    IOutputService GetOutputService(IRalbenorLogger logger, IEnumerable<OutputConfig> previousConfigs);

    IOutputService GetOutputService();

    IOutputConfigsValidator GetArtNetConfigsValidator();

    IOutputDeviceClassificator GetOutputDeviceClassificator();

    IOutputDeviceLogger GetOutputDeviceLogger(string logFolder);

    IPatternGenerator GetPatternGenerator(int dmxSize, int pixelSize, PatternGeneratorPatterns pattern);

    ITranslator GetTranslator();

    /// <summary>
    /// Returns the same ILedMappingSceneStateConverter type as GetLedMappingSceneStateConverter.
    /// </summary>
    ILedMappingSceneStateConverter GetMappingSceneStateConverter();

    IUniverseListener GetUniverseListener(IPixieDriverSendControlViewModel sendViewModel);

    /// <summary>
    /// The global:: prefix is required because inside namespace RALBENOR the name Avalonia would
    /// bind to RALBENOR.Avalonia instead of the Avalonia library.
    /// </summary>
    global::Avalonia.Media.Color GetRandomColor();

    /// <summary>
    /// Takes and returns a name-to-control dictionary of the same read-only type.
    /// </summary>
    IReadOnlyDictionary<string, IMidiControl> GetSelectedControls(IReadOnlyDictionary<string, IMidiControl> midiControls);

    IPlatformInteropProvider GetPlatformInteropProvider();

    IReleaseNotesConverter GetReleaseNotesConverter();

    ISceneLoader GetSceneLoader();

    IShowManager GetShowManager();

    IShowStateSanitizer GetShowStateSanitizer();

    /// <summary>
    /// Takes another IShowStateSanitizer as selfAssistant, so one sanitizer can be built around an
    /// existing one.
    /// </summary>
    IShowStateSanitizer GetShowStateSanitizer(IShowStateSanitizer selfAssistant);

    IStandaloneShowCustomization GetDmxUsbProMk2StandaloneShowLocalizations(RalbenorBaseViewModel baseViewModel);

    IStandaloneShowCustomization GetPixieDriverStandaloneShowLocalizations(RalbenorBaseViewModel baseViewModel);

    ITempoCalculator GetTempoCalculator();

    ITimingProvider GetTimingProvider();

    IUniverseSelector GetUniverseSelector(IArtNetDmxReceivePageViewModel artNetDmxReceivePageViewModel);

    IHardwareIdProvider GetHardwareIdProvider();

    IHardwareIdProvider GetHardwareIdProvider(IRalbenorLogger logger, IAppSettings appSettings);

    /// <summary>
    /// The third overload takes an existing IHardwareIdProvider as its first argument, alongside
    /// the logger and settings.
    /// </summary>
    IHardwareIdProvider GetHardwareIdProvider(IHardwareIdProvider gitHubHardwareIdProvider, IRalbenorLogger logger, IAppSettings appSettings);

    /// <summary>
    /// Takes the ISendOutputJob produced by GetSendOutputPeriodicJob, a timing provider, a logger
    /// and a sending interval in milliseconds as an int.
    /// </summary>
    INetworkUniverseBackgroundSender GetNetworkUniverseBackgroundSender(ITimingProvider timingProvider, IRalbenorLogger logger, int sendingIntervalMilliseconds, ISendOutputJob job);

    IPeriodicJobManager GetPeriodicJobManager(ITimingProvider timingProvider, IRalbenorLogger logger);

    /// <summary>
    /// Combines the outputs of GetNetworkUniverseSender and GetDmxFrameProvider into one
    /// ISendOutputJob.
    /// </summary>
    ISendOutputJob GetSendOutputPeriodicJob(INetworkUniverseSender networkUniverseSender, IDmxFrameProvider dmxFrameProvider);

    IPeriodicJob GetFaderUpdateUiPropertiesJob(IShowManager showManager, IMainWindowViewModel mainWindowViewModel);

    IPeriodicJob GetCheckConnectedDevicesJob(IOutputService outputService);

    IPeriodicJob GetOscillationPeriodicJob();

    IFadingController GetFadingController();

    IEnumerable<IFadingHandler> GetFadingHandlers(IEnumerable<IFaderViewModel> faders, TimeSpan duration);

    IShowChangeViewModel GetShowChangeViewModel(IShowManager showManager);

    /// <summary>
    /// Returns the same IFadingController type as GetFadingController, but takes a timing provider,
    /// a logger and a working interval in milliseconds.
    /// </summary>
    IFadingController InitializeFadingController(ITimingProvider timingProvider, IRalbenorLogger logger, int workingIntervalMilliseconds);

    /// <summary>
    /// Defaults: vstIp is the IPv4 loopback address and both ports are 0, so a call passing only a
    /// logger uses exactly those values.
    /// </summary>
    IVstConnector GetVstConnector(IRalbenorLogger logger, string vstIp = "127.0.0.1", int appToVstPort = 0, int vstToAppPort = 0);

    IPointArrangerControlViewModel GetPixelArranger(ArrangeAsOptions arrangeAs);

    ILineArranger GetPixelLineArranger();

    IMoveArranger GetPixelMoveArranger();

    ICircleArranger GetPixelCircleArranger();

    IGridArranger GetPixelGridArranger();

    ILedPointsStateContainer GetLedPointsStateContainer(IEnumerable<ILedPoint> points);

    ISceneDescription GetSceneWithFragmentShaderDescription(OpenGlScenesEnum sceneType, string name, string fragmentShader);

    /// <summary>
    /// Three async overloads: a plain ICommand, a ReactiveCommand&lt;Unit, Unit&gt;, and a generic
    /// ReactiveCommand whose result is returned; if param is omitted, default(TParam) is passed,
    /// for example null for a reference type or 0 for int.
    /// </summary>
    Task ExecuteCommandAsync(ICommand command);

    Task ExecuteCommandAsync(ReactiveCommand<Unit, Unit> command);

    Task<TResult> ExecuteCommandAsync<TParam, TResult>(ReactiveCommand<TParam, TResult> command, TParam param = default);

    /// <summary>
    /// Synchronous forms: without a parameter, with an object parameter, or
    /// ExecuteReactiveCommandWithDefaultUnit for a command given as a plain ICommand.
    /// </summary>
    void ExecuteCommand(ICommand command);

    void ExecuteCommand(ICommand command, object parameter);

    void ExecuteReactiveCommandWithDefaultUnit(ICommand command);

    /// <summary>
    /// Both subscribe methods return the IDisposable that, under the IObservable contract, is the
    /// handle the caller keeps and disposes to end the subscription.
    /// </summary>
    IDisposable Subscribe<T>(IObservable<T> source, Action<T> onNext);

    IDisposable SubscribeWithDistinctUntilChanged<T>(IObservable<T> source, Action<T> onNext);

    IAboutControlViewModel GetAboutControlViewModel(IReadOnlyDictionary<string, string> localizationStrings, IAppSettings appSettings);

    IRalbenorDeviceConfigurationViewModel GetRalbenorDeviceConfigurationViewModel();

    /// <summary>
    /// The only async getter here; it takes a node browser provider together with a
    /// CancellationToken.
    /// </summary>
    Task<IFixtureBrowserViewModel> GetFixtureBrowserViewModelAsync(INodeBrowserProvider nodeBrowserProvider, CancellationToken cancellationToken);

    IFixtureEditorViewModel GetFixtureEditorViewModel(IFixturesViewModel fixturesViewModel);

    /// <summary>
    /// Takes the concrete MainWindowViewModel, while the LED mapping and devices page getters take
    /// IMainWindowViewModel, so it cannot be called with any other IMainWindowViewModel
    /// implementation.
    /// </summary>
    IFixturesViewModel GetFixturesViewModel(MainWindowViewModel mainWindowViewModel);

    ILedMappingPageViewModel GetLedMappingPageViewModel(IMainWindowViewModel mainWindowViewModel);

    IDevicesPageViewModel GetDevicesPageViewModel(IMainWindowViewModel mainWindowViewModel);

    /// <summary>
    /// The callback receives a string and a CancellationToken and returns Task&lt;bool&gt;; the
    /// file selector overload adds a preload selector flag, a default option name, a file extension
    /// and a save-dialog flag.
    /// </summary>
    IFirmwareSelectorViewModel GetFirmwareSelectorViewModel(Func<string, CancellationToken, Task<bool>> updateFirmwareFunction);

    IFirmwareSelectorViewModel GetFileSelectorViewModel(Func<string, CancellationToken, Task<bool>> updateFirmwareFunction, bool showPreloadOptionsSelector, string defaultOptionName, string selectFileExtension, bool useSaveFileDialog);

    IFootswitchConfigViewModel GetFootswitchConfigViewModel(int channelIndex, IDictionary<string, FootswitchType> selectTypeLocalized, IDictionary<string, ActionType> actionTypesLocalized);

    /// <summary>
    /// This and GetProgramViewModel take an IFabric argument, so the caller chooses which fabric
    /// the view model receives, and it need not be this instance.
    /// </summary>
    IUpdatesViewModel GetUpdatesViewModel(IFabric fabric);

    IIpv4AddressControlViewModel GetIpv4AddressControlViewModel();

    IBanksProgramsViewModel GetProgramViewModel(IMainWindowViewModel mainWindowViewModel, IFabric fabric);

    IPreferencesModelView GetPreferencesModelView(string title, string outputMessage, AudioControl audioControl, ILicenseManager licenseManager);

    /// <summary>
    /// dmxChannelsMin and dmxChannelsMax are ushort, so each lies between 0 and 65535; the
    /// signature does not require min to be at most max.
    /// </summary>
    IStandaloneShowControlViewModel GetStandaloneShowControlViewModel(IStandaloneShowDevice standaloneShowDevice, IProManagerDialogViewModel proManagerViewModel, IEnumerable<LocalizedValue<byte>> showOutputPortValues, ushort dmxChannelsMin, ushort dmxChannelsMax, IStandaloneShowCustomization deviceDependentLocalizations);

    IPixieDriverSendControlViewModel GetPixieDriverSendControlViewModel(IPixieDriverDialogViewModel pixieDriverViewModel, IOutputService outputService, OutputConfig outputConfig);

    ILocalizationViewModel GetLocalizationViewModel();

    IAppSettingsViewModel GetAppSettingsViewModel();

    IOscillationLibraryViewModel GetOscillatorLibraryViewModel();

    IDbPathSettings GetDbPathSettings();

    IOutputDeviceProvider GetOutputDeviceProvider();

    INodesLoader GetManufacturesLoader(IFixturesViewModel fixturesViewModel);

    INodesLoader GetFixturesLoader(IFixturesViewModel fixturesViewModel);

    INodesLoader GetFixtureModesLoader(IFixturesViewModel fixturesViewModel);

    LedMappingSelectionManagerAdapter GetLedMappingSelectionManager();

    IThumbnailStorageService GetThumbnailStorageService();
}
