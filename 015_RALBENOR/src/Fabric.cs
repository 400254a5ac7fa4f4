/*
 * Builds most of the application's services, view models, helpers and jobs, and is the one place
 * that decides which of them are shared and which are created fresh. Most methods return a new
 * object on every call, often passing this factory in so that object can build its own helpers.
 * Some objects are kept for the whole process instead: static Lazy fields, static nullable fields
 * that are filled on first use, and existing singletons such as DataFabric.Instance. Order matters
 * in two places. GetOutputService() and GetFadingController() only work after
 * GetOutputService(logger, previousConfigs) and InitializeFadingController have run. The license
 * methods turn a stored voucher into a policy type, then into a policy factory, then into a limits
 * checker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RALBENOR.Data;
using RALBENOR.Data.FaderClassificators;

namespace RALBENOR;

/// <summary>
/// Implements IFabric with no instance state except two fixed TimeSpans, so any number of Fabric
/// instances share the same static caches and singletons declared below.
/// </summary>
public sealed class Fabric : IFabric
{
    #region Static Fields

    /// <summary>
    /// Created on first access and then shared by every caller for the rest of the process;
    /// GetAssistant also pulls it in as a constructor argument.
    /// </summary>
    private static readonly Lazy<RALBENOR.Avalonia.IRalbenorAvaloniaFabric> _ralbenorAvaloniaFabric = new(() => new RALBENOR.Avalonia.RalbenorAvaloniaFabric());
    /// <summary>
    /// Lazy&lt;T&gt; with no factory builds the instance through its parameterless constructor on
    /// first Value access, and the default Lazy mode ensures only one instance is ever published
    /// even under concurrent first access.
    /// </summary>
    private static readonly Lazy<RALBENOR.Dialogs.DialogManager> _dialogManager = new();
    /// <summary>
    /// Shared selection state; it is also the single object wrapped by the LED-mapping adapter
    /// below, so both expose the same selections.
    /// </summary>
    private static readonly Lazy<RALBENOR.Data.Models.Selection.SelectionManager> _selectionManager = new();
    private static readonly Lazy<RALBENOR.Services.ThumbnailStorageService> _thumbnailStorageService = new();
    /// <summary>
    /// Reading Value on this adapter forces _selectionManager to be created first, because the
    /// factory passes _selectionManager.Value into the adapter's constructor.
    /// </summary>
    private static readonly Lazy<RALBENOR.Utils.Selection.LedMappingSelectionManagerAdapter> _ledMappingSelectionManagerAdapter = new(
        () => new RALBENOR.Utils.Selection.LedMappingSelectionManagerAdapter(
            _selectionManager.Value));

    /// <summary>
    /// Maps each coarse fader classificator to its matching fine one; the table is built once by
    /// GetFaderClassificators and returned as the same read-only dictionary to every caller.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<RALBENOR.Data.FaderClassificators.IFaderClassificator, RALBENOR.Data.FaderClassificators.IFaderClassificator>> _16BitFaderClassificators =
        new(GetFaderClassificators);

    /// <summary>
    /// Контейнер для вызова функций, назначенных какой-либо кнопке устройства.
    /// </summary>
    private static readonly Lazy<RALBENOR.Output.Footswitch.FootswitchActionsContainer> _footswitchActionContainer = new();
    /// <summary>
    /// Each of the three policy factories is created once and reused;
    /// GetLicensePolicyFabric(LicensePolicyType) chooses among them.
    /// </summary>
    private static readonly Lazy<ILicensePolicyFabric> _licensePolicyGapFabric = new(() => new GapLicensePolicyFabric());
    private static readonly Lazy<ILicensePolicyFabric> _licensePolicyProFabric = new(() => new ProLicensePolicyFabric());
    private static readonly Lazy<ILicensePolicyFabric> _licensePolicyIntroFabric = new(() => new IntroLicensePolicyFabric());

    /// <summary>
    /// Caches one limits checker per policy type; GetLicenseLimitsChecker(LicensePolicyType) fills
    /// it on first request for a policy and then always returns the stored entry.
    /// </summary>
    private static readonly ConcurrentDictionary<RALBENOR.Data.LicensePolicyType, ILicenseLimitsChecker>
        _licenseLimitsCheckerDictionary = new();

    #endregion Static Fields

    #region Fields

    /// <summary>
    /// Static, so it is shared by all Fabric instances; set by each call to
    /// GetOutputService(logger, previousConfigs), and the parameterless GetOutputService throws
    /// while it is still null.
    /// </summary>
    private static RALBENOR.Output.IOutputService? _outputService;

    /// <summary>
    /// Set exactly once by InitializeFadingController; GetFadingController throws until then, and a
    /// second initialization throws instead of replacing it.
    /// </summary>
    private static RALBENOR.Avalonia.Utils.Fading.IFadingController? _fadingController;

    /// <summary>
    /// Filled by the first GetLedMappingPageViewModel call; the main window view model passed on
    /// later calls is ignored.
    /// </summary>
    private static RALBENOR.ViewModels.ILedMappingPageViewModel? _ledMappingPageViewModel;

    /// <summary>
    /// Filled by the first GetPreferencesModelView call, so later title, message, audio control and
    /// license manager arguments have no effect.
    /// </summary>
    private static RALBENOR.Dialogs.PreferencesModelView? _preferencesModelView;

    /// <summary>
    /// Created on first use by GetLocalizationViewModel, which this factory also calls internally
    /// for fader and file selector view models.
    /// </summary>
    private static RALBENOR.ViewModels.ILocalizationViewModel? _localizationViewModel;

    /// <summary>
    /// Время обработки всех пакетов при событии FadingCompleted.
    /// </summary>
    private readonly TimeSpan _uiDelayForProcessingAfterAllEventsFinish = TimeSpan.FromMilliseconds(16);

    /// <summary>
    /// Троттлинг и таймаут для кнопок пользователя чтобы отбрасывать быстрые и лишние пакеты.
    /// </summary>
    private readonly TimeSpan _userInteractionThrottle = TimeSpan.FromMilliseconds(250);

    #endregion Fields

    #region Public Properties

    /// <summary>
    /// Exposes the 16 ms value above for callers; the factory itself does not read it.
    /// </summary>
    public TimeSpan UiDelayForProcessingAfterAllEventsFinish => _uiDelayForProcessingAfterAllEventsFinish;

    /// <summary>
    /// Exposes the 250 ms throttle; the factory itself does not use it.
    /// </summary>
    public TimeSpan UserInteractionThrottle => _userInteractionThrottle;

    #endregion Public Properties

    #region Public Methods

    /// <summary>
    /// Always hands back the process-wide DataFabric singleton rather than a new data factory.
    /// </summary>
    public RALBENOR.Data.IDataFabric GetDataFabric()
    {
        return DataFabric.Instance;
    }

    /// <summary>
    /// Returns a new assistant each call, bound to the given page view model and scene description.
    /// </summary>
    public RALBENOR.Utils.LedMapping.IAddIsfSceneAssistant GetAddIsfSceneAssistant(
        RALBENOR.ViewModels.ILedMappingPageViewModel ledMappingPageViewModel,
        RALBENOR.Avalonia.Models.LedMapping.IsfSceneDescription isfSceneDescription)
    {
        return new RALBENOR.Utils.LedMapping.AddIsfSceneAssistant(
            ledMappingPageViewModel,
            isfSceneDescription);
    }

    public RALBENOR.Utils.Automation.IAutomationFabric GetAutomationFabric()
    {
        return RALBENOR.Utils.Automation.AutomationFabric.Instance;
    }

    /// <summary>
    /// A new assistant per call, but it always receives the shared Avalonia factory instance.
    /// </summary>
    public RALBENOR.Utils.IRalbenorAssistant GetAssistant()
    {
        return new RALBENOR.Utils.Assistant(
            GetRalbenorAvaloniaFabric());
    }

    /// <summary>
    /// This overload builds the assistant from the data factory alone, without a page view model;
    /// GetLedPointsStateContainer relies on it.
    /// </summary>
    public RALBENOR.Avalonia.Utils.LedMapping.ILedMappingAssistant GetLedMappingAssistant()
    {
        return new RALBENOR.Utils.LedMapping.LedMappingAssistant(DataFabric.Instance);
    }

    /// <summary>
    /// Throws through Guard before anything is built when the page view model is null.
    /// </summary>
    public RALBENOR.Avalonia.Utils.LedMapping.ILedMappingAssistant GetLedMappingAssistant(
        RALBENOR.ViewModels.ILedMappingPageViewModel ledMappingPageViewModel)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(ledMappingPageViewModel);
        var dataFabriqu = DataFabric.Instance;
        return new RALBENOR.Utils.LedMapping.LedMappingAssistant(
            ledMappingPageViewModel,
            dataFabriqu);
    }

    /// <summary>
    /// Returns the lazily created shared instance, so every caller sees the same Avalonia factory.
    /// </summary>
    public RALBENOR.Avalonia.IRalbenorAvaloniaFabric GetRalbenorAvaloniaFabric()
    {
        return _ralbenorAvaloniaFabric.Value;
    }

    public RALBENOR.Utils.IRalbenorDataConverter GetRalbenorDataConverter()
    {
        return new RALBENOR.Utils.RalbenorDataConverter();
    }

    /// <summary>
    /// Creates a new settings wrapper every call; all of them read through the same DataFabric
    /// singleton, so separate instances see the same stored data.
    /// </summary>
    public RALBENOR.Data.IAppSettings GetAppSettings()
    {
        return new RALBENOR.AppSettings(DataFabric.Instance);
    }

    /// <summary>
    /// Combines a new file system provider, the fixed preferences folder and a new data converter
    /// into the custom fixture provider.
    /// </summary>
    public RALBENOR.Utils.ICustomFixtureProvider GetCustomFixtureProvider()
    {
        var systemFilesystemProvider = new RALBENOR.Utils.FilesystemProvider();
        var preferencesFolder = RALBENOR.Data.AppConstraints.PreferencesFolder;
        var ralbenorDataConverter = GetRalbenorDataConverter();
        return new RALBENOR.Utils.CustomFixtureProvider(
            systemFilesystemProvider,
            preferencesFolder,
            ralbenorDataConverter);
    }

    /// <summary>
    /// Localization comes from the shared localization view model, while the converter and slider
    /// settings are new for every fader.
    /// </summary>
    public RALBENOR.ViewModels.Show.IFaderViewModel GetFaderViewModel()
    {
        var ralbenorDataConverter = GetRalbenorDataConverter();
        var localizationViewModel = GetLocalizationViewModel();
        // The object initializer assigns Settings only after the constructor has run, so the
        // constructor cannot see these slider settings.
        var faderViewModel = new RALBENOR.ViewModels.Show.FaderViewModel(
            ralbenorDataConverter,
            localizationViewModel)
        {
            Settings = new RALBENOR.ViewModels.Show.DmxSliderSettingsViewModel()
        };

        return faderViewModel;
    }

    /// <summary>
    /// Guard rejects a null output config before the view model is created around it and the shared
    /// data factory.
    /// </summary>
    public RALBENOR.Models.Devices.IDeviceListItemViewModel GetDeviceListItemViewModel(
        RALBENOR.Data.OutputConfig outputConfig)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(outputConfig);
        return new RALBENOR.Models.Devices.DeviceListItemViewModel(
            outputConfig,
            DataFabric.Instance);
    }

    /// <summary>
    /// Only device and binding are checked; parentViewModel is passed through as given.
    /// </summary>
    public RALBENOR.Models.Devices.IDeviceUniverseBindingItemViewModel GetDeviceUniverseBindingItemViewModel(
        RALBENOR.Models.Devices.IDeviceListItemViewModel device,
        RALBENOR.Data.UniverseBindingDescription binding,
        RALBENOR.ViewModels.IDevicesPageViewModel parentViewModel)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(device);
        CommunityToolkit.Diagnostics.Guard.IsNotNull(binding);
        // The device universe number is resolved from the device configuration for this binding,
        // while the RALBENOR universe number comes from the binding itself.
        var deviceUniverseNumber = device.ConfigWrapper.GetOutputUniverseNumber(binding);
        // The first argument is the program-side universe number taken straight from the binding,
        // the second the device-side number resolved from the device configuration.
        return new RALBENOR.Models.Devices.DeviceUniverseBindingItemViewModel(
            binding.RalbenorUniverseNumber,
            deviceUniverseNumber,
            binding,
            parentViewModel);
    }

    /// <summary>
    /// The fixtures database folder is read from a fresh settings object, so a changed folder
    /// setting is picked up on the next call.
    /// </summary>
    public RALBENOR.Fixtures.DBNew.IDbPathSettings GetDbPathSettings()
    {
        var appSettings = GetAppSettings();
        var getRalbenorLogger = GetRalbenorLogger();
        return new RALBENOR.Fixtures.DBNew.DbPathSettings(appSettings.FixturesDatabaseFolder, getRalbenorLogger);
    }

    /// <summary>
    /// Each dependency (internet, file system, settings) is a new instance created just for this
    /// provider.
    /// </summary>
    public RALBENOR.Utils.Interfaces.IDevicesDatabaseProvider GetDevicesDatabaseProvider()
    {
        return new RALBENOR.Utils.DevicesDatabaseProvider(
            new RALBENOR.Utils.InternetProvider(),
            GetFilesystemProvider(),
            GetAppSettings());
    }

    public RALBENOR.Utils.Interfaces.IDevicesDatabaseUpdater GetDevicesDatabaseUpdater()
    {
        return new RALBENOR.Utils.DevicesDatabaseUpdater();
    }

    /// <summary>
    /// Every caller receives the same dialog manager instance.
    /// </summary>
    public RALBENOR.Dialogs.IDialogManager GetDialogManager()
    {
        return _dialogManager.Value;
    }

    public RALBENOR.Utils.Selection.LedMappingSelectionManagerAdapter GetLedMappingSelectionManager()
    {
        return _ledMappingSelectionManagerAdapter.Value;
    }

    public RALBENOR.Services.IThumbnailStorageService GetThumbnailStorageService()
    {
        return _thumbnailStorageService.Value;
    }

    /// <summary>
    /// The frame provider reads from whichever fixtures view model it is given; nothing is cached
    /// here.
    /// </summary>
    public RALBENOR.Data.IDmxFrameProvider GetDmxFrameProvider(
        RALBENOR.ViewModels.IFixturesViewModel fixturesViewModel)
    {
        return new RALBENOR.Data.DmxFrameProvider(fixturesViewModel);
    }

    /// <summary>
    /// This overload sends log output to a user message view model as well, unlike the
    /// parameterless one below.
    /// </summary>
    public RALBENOR.Data.Logger.IRalbenorLogger GetRalbenorLogger(
        RALBENOR.ViewModels.IUserMessageViewModel messageViewModel)
    {
        var appSettings = GetAppSettings();
        var provider = GetTimingProvider();
        var logger = new RALBENOR.Utils.RalbenorLogger(messageViewModel, provider, appSettings);
        return logger;
    }

    /// <summary>
    /// Builds a logger with no message view model; most other factory methods that need a logger
    /// create one through this overload.
    /// </summary>
    public RALBENOR.Data.Logger.IRalbenorLogger GetRalbenorLogger()
    {
        var appSettings = GetAppSettings();
        var logger = new RALBENOR.Utils.RalbenorLogger(GetTimingProvider(), appSettings);
        return logger;
    }

    public RALBENOR.Utils.IRalbenorVersionsDeserializer GetRalbenorVersionsDeserializer()
    {
        return new RALBENOR.Utils.RalbenorVersionsDeserializer();
    }

    /// <summary>
    /// The frame serializer handed to the show serializer is always the DmxUsbProMk2 one, whatever
    /// version and extension are passed.
    /// </summary>
    public RALBENOR.Output.ProManaged.StandaloneShow.IEshowSerializer GetEshowSerializer(
        string fileFormatVersion,
        string standaloneShowFileExtension)
    {
        return new RALBENOR.Output.ProManaged.StandaloneShow.EshowSerializer(
            fileFormatVersion,
            standaloneShowFileExtension,
            new RALBENOR.Output.ProManaged.StandaloneShow.DmxUsbProMk2FrameSerializer());
    }

    /// <summary>
    /// Passes this factory in so the attribute view model can create its own helpers through it.
    /// </summary>
    public RALBENOR.ViewModels.Controls.FaderAttributes.IFaderAttributeViewModel GetFaderAttributeViewModel()
    {
        return new RALBENOR.ViewModels.Controls.FaderAttributes.FaderAttributeViewModel(this);
    }

    /// <summary>
    /// Returns the cached coarse-to-fine table built on first access by GetFaderClassificators.
    /// </summary>
    public IReadOnlyDictionary<IFaderClassificator, IFaderClassificator> Get16BitFaderClassificators()
    {
        return _16BitFaderClassificators.Value;
    }

    /// <summary>
    /// Uses a new value converter for every mover; the fixtures enumerable is handed over as given.
    /// </summary>
    public RALBENOR.Utils.Faders.MoveFaders.IFaderMover GetFixtureLinearFaderMover(
        IEnumerable<RALBENOR.ViewModels.Show.IFixtureGroupViewModel> fixtures,
        RALBENOR.Data.FaderSelectors.IFaderSelector faderSelector)
    {
        return new RALBENOR.Utils.Faders.MoveFaders.SpreadBetweenFixturesLinear(
            fixtures,
            new RALBENOR.Utils.Faders.FaderValueConverter(),
            faderSelector,
            this);
    }

    /// <summary>
    /// The proportional spread mover takes the selector before the converter, unlike the linear
    /// mover above.
    /// </summary>
    public RALBENOR.Utils.Faders.MoveFaders.IFaderMover GetHistoricalSpreadBetweenFaders(
        IEnumerable<RALBENOR.ViewModels.Show.IFixtureGroupViewModel> fixtures,
        RALBENOR.Data.FaderSelectors.IFaderSelector faderSelector)
    {
        return new RALBENOR.Utils.Faders.MoveFaders.ProportionalSpreadBetweenFaders(
            fixtures,
            faderSelector,
            new RALBENOR.Utils.Faders.FaderValueConverter(),
            this);
    }

    /// <summary>
    /// Picks a mover implementation from moveMode; only FixtureLinear and HistoricalSpread are
    /// supported.
    /// </summary>
    public RALBENOR.Utils.Faders.MoveFaders.IFaderMover CreateFaderMover(
        IEnumerable<RALBENOR.ViewModels.Show.IFixtureGroupViewModel> fixtures,
        RALBENOR.Data.FaderSelectors.IFaderSelector faderSelector,
        RALBENOR.Data.Faders.FaderMoveMode moveMode)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(faderSelector);
        // Equals is used for the comparison, which gives the same result as == for enum values.
        if (moveMode.Equals(RALBENOR.Data.Faders.FaderMoveMode.FixtureLinear))
        {
            return GetFixtureLinearFaderMover(fixtures, faderSelector);
        }

        if (moveMode.Equals(RALBENOR.Data.Faders.FaderMoveMode.HistoricalSpread))
        {
            return GetHistoricalSpreadBetweenFaders(fixtures, faderSelector);
        }

        // Any other mode fails with NotSupportedException whose message is the mode's name.
        throw new NotSupportedException(moveMode.ToString());
    }

    public RALBENOR.Utils.Faders.IFaderValueConverter GetFaderValueConverter()
    {
        return new RALBENOR.Utils.Faders.FaderValueConverter();
    }

    /// <summary>
    /// The assigner gets a selector factory built from a new classificator factory, so no state is
    /// shared with other assigners.
    /// </summary>
    public RALBENOR.Data.DmxValueCalculator.IFaderDmxValueCalculatorAssigner GetFaderDmxValueCalculatorAssigner()
    {
        return new RALBENOR.Data.DmxValueCalculator.FaderDmxValueCalculatorAssigner(this.GetFaderSelectorFabric());
    }

    public RALBENOR.Data.FaderClassificators.IFaderClassificatorFabric GetFaderClassificatorFabric()
    {
        return new RALBENOR.Data.FaderClassificators.FaderClassificatorFabric();
    }

    /// <summary>
    /// Each selector factory owns its own classificator factory.
    /// </summary>
    public RALBENOR.Data.FaderSelectors.IFaderSelectorFabric GetFaderSelectorFabric()
    {
        return new RALBENOR.Data.FaderSelectors.FaderSelectorFabric(GetFaderClassificatorFabric());
    }

    public RALBENOR.ViewModels.Controls.FaderAttributes.IFaderRangeAttributeViewModel GetFaderRangeAttributeViewModel(
        string faderType)
    {
        return new RALBENOR.ViewModels.Controls.FaderAttributes.FaderRangeAttributeViewModel(this, faderType);
    }

    /// <summary>
    /// Delegates to the three-argument overload with an empty resource name.
    /// </summary>
    public RALBENOR.ViewModels.Controls.FaderAttributes.IFaderRangeAttributeViewModel GetFaderRangeAttributeViewModel(
        RALBENOR.Data.FaderSelectors.IFaderSelector faderSelector)
    {
        return GetFaderRangeAttributeViewModel(
            faderSelector,
            string.Empty);
    }

    public RALBENOR.ViewModels.Controls.FaderAttributes.IFaderRangeAttributeViewModel GetFaderRangeAttributeViewModel(
        RALBENOR.Data.FaderSelectors.IFaderSelector faderSelector,
        string resourceNameForName)
    {
        return new RALBENOR.ViewModels.Controls.FaderAttributes.FaderRangeAttributeViewModel(this, faderSelector, resourceNameForName);
    }

    /// <summary>
    /// Despite the method name, this returns the pan/tilt attribute view model, which receives this
    /// factory.
    /// </summary>
    public RALBENOR.ViewModels.Controls.FaderAttributes.IFaderPanTiltAttributeViewModel GetFaderPanTiltManager()
    {
        return new RALBENOR.ViewModels.Controls.FaderAttributes.FaderPanTiltAttributeViewModel(this);
    }

    public RALBENOR.ViewModels.Controls.FaderAttributes.IFaderColorAttributeViewModel GetRgbManager()
    {
        return new RALBENOR.ViewModels.Controls.FaderAttributes.FaderColorAttributeViewModel(this);
    }

    /// <summary>
    /// The four handler factories below differ only in the concrete type created; each receives
    /// this factory to create further objects.
    /// </summary>
    public RALBENOR.Avalonia.Utils.Faders.IFaderUserValueHandlerFabric GetFaderUserValueHandlerFabric()
    {
        return new RALBENOR.Utils.Faders.FaderUserValueHandlerFabric(this);
    }

    public RALBENOR.Avalonia.Utils.Faders.IFaderUserValueHandlerFabric GetRgbFaderUserValueHandlerFabric()
    {
        return new RALBENOR.Utils.Faders.RgbFaderUserValueHandlerFabric(this);
    }

    public RALBENOR.Avalonia.Utils.Faders.IFaderUserValueHandlerFabric GetCmyFaderUserValueHandlerFabric()
    {
        return new RALBENOR.Utils.Faders.CmyFaderUserValueHandlerFabric(this);
    }

    public RALBENOR.Avalonia.Utils.Faders.IFaderUserValueHandlerFabric GetCompositeColorHandlerFabric()
    {
        return new RALBENOR.Utils.Faders.CompositeColorHandlerFabric(this);
    }

    public RALBENOR.Utils.IFilesystemProvider GetFilesystemProvider()
    {
        return new RALBENOR.Utils.FilesystemProvider();
    }

    /// <summary>
    /// Chooses the downloader from the runtime type of the description, not from any property on
    /// it.
    /// </summary>
    public RALBENOR.Utils.Devices.Firmwares.IFirmwareDownloader GetFirmwareDownloader(
        RALBENOR.Utils.Devices.Firmwares.IFirmwareDescription firmwareDescription)
    {
        // Type patterns never match null, so a null description falls to the default branch and
        // throws ArgumentOutOfRangeException, just like an unknown description type does.
        switch (firmwareDescription)
        {
            case RALBENOR.Utils.Devices.Firmwares.FileFirmwareDescription:
                return new RALBENOR.Utils.Devices.Firmwares.FirmwareDownloaderFromFilesystem(
                    GetFilesystemProvider(),
                    firmwareDescription);
            case RALBENOR.Utils.Devices.Firmwares.ResourceFirmwareDescription:
                return new RALBENOR.Utils.Devices.Firmwares.FirmwareDownloaderFromResources(
                    GetFilesystemProvider(),
                    firmwareDescription);
            default:
                throw new ArgumentOutOfRangeException(nameof(firmwareDescription));
        }
    }

    /// <summary>
    /// Wraps a plain asynchronous delegate so it can be assigned to a device button like a reactive
    /// command.
    /// </summary>
    public RALBENOR.Output.Footswitch.IFootswitchAction GetFootswitchAction(
        Func<CancellationToken, Task> action)
    {
        return new RALBENOR.Output.Footswitch.FootswitchFuncAction(action);
    }

    /// <summary>
    /// Same action interface as above, but driven by a ReactiveUI command with no input or output.
    /// </summary>
    public RALBENOR.Output.Footswitch.IFootswitchAction GetFootswitchAction(
        ReactiveUI.ReactiveCommand<Unit, Unit> command)
    {
        return new RALBENOR.Output.Footswitch.FootswitchReactiveCommandAction(command);
    }

    /// <summary>
    /// All callers share one container, so actions registered through one reference are visible
    /// through every other.
    /// </summary>
    public RALBENOR.Output.Footswitch.IFootswitchActionsContainer GetFootswitchActionsContainer()
    {
        return _footswitchActionContainer.Value;
    }

    public RALBENOR.Utils.Interfaces.IInternetProvider GetInternetProvider()
    {
        return new RALBENOR.Utils.InternetProvider();
    }

    public RALBENOR.Utils.Licensing.ILicenseDecryptor GetLicenseDecryptor()
    {
        return new RALBENOR.Utils.Licensing.OfflineLicenseDecryptor();
    }

    /// <summary>
    /// Takes the policy from the stored license parameters and builds a full hardware ID provider
    /// through GetHardwareIdProvider().
    /// </summary>
    public RALBENOR.Utils.Licensing.ILicenseManager GetLicenseManager()
    {
        var appSettings = GetAppSettings();
        return new RALBENOR.Utils.Licensing.LicenseManager(
            GetHardwareIdProvider(),
            GetRalbenorLogger(),
            appSettings.LicenseParams.Policy);
    }

    /// <summary>
    /// Lets the caller fix both the policy and the hardware ID source, for example when checking a
    /// license other than the stored one.
    /// </summary>
    public RALBENOR.Utils.Licensing.ILicenseManager GetLicenseManager(
        RALBENOR.Data.LicensePolicyType policy,
        RALBENOR.Data.IHardwareIdProvider hardwareIdProvider)
    {
        return new RALBENOR.Utils.Licensing.LicenseManager(
            hardwareIdProvider,
            GetRalbenorLogger(),
            policy);
    }

    public RALBENOR.Utils.Licensing.ILicenseSerializer GetLicenseSerializer()
    {
        return new RALBENOR.Utils.Licensing.LicenseSerializer();
    }

    public RALBENOR.Models.IRdmDeviceDescription GetRdmDeviceDescription(
        DORMEREL.Devices.Data.Rdm.UniqueBranchDescription branchDescription)
    {
        return new RALBENOR.Models.RdmDeviceDescription(branchDescription);
    }

    /// <summary>
    /// Selects the MIDI back end from midiProvider; both supported back ends receive the same
    /// config, logger, settings and a device provider built around this factory.
    /// </summary>
    public RALBENOR.Midi.IMidiService GetMidiService(
        RALBENOR.Data.MidiConfig config,
        RALBENOR.Data.Logger.IRalbenorLogger logger,
        RALBENOR.Enums.MidiProviderType midiProvider,
        RALBENOR.Data.IAppSettings appSettings)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(config);
        CommunityToolkit.Diagnostics.Guard.IsNotNull(logger);
        CommunityToolkit.Diagnostics.Guard.IsNotNull(midiProvider);

        var midiDeviceProvider = new RALBENOR.Utils.Devices.MidiDeviceProvider(this);
        // DryWetMidi skips this block and falls through to the final return; WildernessLabs is the
        // only other accepted value.
        if (midiProvider != RALBENOR.Enums.MidiProviderType.DryWetMidi)
        {
            if (midiProvider == RALBENOR.Enums.MidiProviderType.WildernessLabs)
            {
                return new RALBENOR.Midi.MidiService(
                    config,
                    logger,
                    GetFilesystemProvider(),
                    appSettings,
                    midiDeviceProvider);
            }
            else
            {
                // Produces, for an unsupported value X, the message "Can't create MIDI service for
                // midiProvider=X".
                var message = $"Can't create MIDI service for {nameof(midiProvider)}={midiProvider}";
                throw new NotSupportedException(message);
            }
        }

        return new RALBENOR.Midi.DryWetMidiService(
            config,
            logger,
            GetFilesystemProvider(),
            appSettings,
            midiDeviceProvider);
    }

    /// <summary>
    /// Resolves the policy factory from the voucher stored in app settings, using a license manager
    /// built for the stored policy.
    /// </summary>
    public ILicensePolicyFabric GetLicensePolicyFabric()
    {
        var appSettings = GetAppSettings();
        var licenseManager = GetLicenseManager();
        return GetLicensePolicyFabric(appSettings, licenseManager);
    }

    /// <summary>
    /// Maps a policy type to one of the three shared policy factories.
    /// </summary>
    public ILicensePolicyFabric GetLicensePolicyFabric(RALBENOR.Data.LicensePolicyType licenseType)
    {
        switch (licenseType)
        {
            case RALBENOR.Data.LicensePolicyType.GAP:
                return _licensePolicyGapFabric.Value;
            case RALBENOR.Data.LicensePolicyType.Intro:
                return _licensePolicyIntroFabric.Value;
            // Pro and any value other than GAP or Intro both get the Pro factory.
            default:
                return _licensePolicyProFabric.Value;
        }
    }

    /// <summary>
    /// Validates the stored voucher to find which policy is in effect, then hands that policy type
    /// to the switch above.
    /// </summary>
    public ILicensePolicyFabric GetLicensePolicyFabric(
        RALBENOR.Data.IAppSettings appSettings,
        RALBENOR.Utils.Licensing.ILicenseManager licenseManager)
    {
        var voucher = appSettings.LicenseVoucher;
        RALBENOR.Data.LicensePolicyType licenseType;
        // Creating the license provider and validating it run as one chain, so a failure at either
        // step is caught by the same handler.
        try
        {
            licenseType = licenseManager.CreateLicenseProvider(voucher)
                .ValidateLicense(appSettings)
                .Policy;
        }
        catch (Exception)
        {
            // Any exception during provider creation or validation results in the Intro policy
            // rather than propagating to the caller.
            licenseType = RALBENOR.Data.LicensePolicyType.Intro;
        }
        
        return GetLicensePolicyFabric(licenseType);
    }

    /// <summary>
    /// Not cached: every call validates the license again and builds a new checker around the
    /// resulting policy factory.
    /// </summary>
    public ILicenseLimitsChecker GetLicenseLimitsChecker()
    {
        return new LicenseLimitsChecker(GetLicensePolicyFabric());
    }

    /// <summary>
    /// Unlike the overload above, the policy is given directly and the checker is cached per
    /// policy.
    /// </summary>
    public ILicenseLimitsChecker GetLicenseLimitsChecker(
        RALBENOR.Data.LicensePolicyType licensePolicy)
    {
        // The update delegate returns the stored checker unchanged, so once a policy has an entry,
        // every later call returns that same checker and the add delegate is not used again.
        return _licenseLimitsCheckerDictionary.AddOrUpdate(licensePolicy, _ => new LicenseLimitsChecker(GetLicensePolicyFabric(licensePolicy)), (_, lp) => lp);
    }

    /// <summary>
    /// Guard rejects a null output service; the serializer is built with the given logger by the
    /// local function below.
    /// </summary>
    public RALBENOR.Output.Network.INetworkUniverseSender GetNetworkUniverseSender(
        RALBENOR.Output.IOutputService outputService,
        RALBENOR.Data.Logger.IRalbenorLogger logger)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(outputService);
        var networkUniverseSerializer = GetNetworkUniverseSerializer(logger);
        return new RALBENOR.Output.Network.NetworkUniverseSender(outputService, networkUniverseSerializer);

        // Static local function, so it cannot capture any state and only uses the logger passed
        // in.
        static RALBENOR.Output.Network.INetworkUniverseSerializer GetNetworkUniverseSerializer(RALBENOR.Data.Logger.IRalbenorLogger log)
        {
            return new RALBENOR.Output.Network.NetworkUniverseSerializer(log);
        }
    }

    public RALBENOR.Models.INodeBrowserProvider GetNodeBrowserProvider(
        RALBENOR.ViewModels.IFixturesViewModel fixturesViewModel)
    {
        return new RALBENOR.Models.FixtureBrowserProvider(fixturesViewModel);
    }

    public RALBENOR.Models.INodeBrowserProvider GetNodeBrowserProvider(
        RALBENOR.Models.INodesLoaderFabric nodesLoaderFabric)
    {
        return new RALBENOR.ViewModels.Controls.NodeBrowserViewModel(nodesLoaderFabric);
    }

    public RALBENOR.Output.ProManaged.DinPixie.IPixieDriverAssistant GetPixieDriverAssistant()
    {
        return new RALBENOR.Output.ProManaged.DinPixie.PixieDriverAssistant();
    }

    public RALBENOR.Models.IPixieDriverParametersViewModel GetPixieDriverParametersViewModel()
    {
        return new RALBENOR.Models.PixieDriverParametersViewModel();
    }

    public RALBENOR.Models.IDinPixie2ParametersViewModel GetDinPixie2ParametersViewModel()
    {
        return new RALBENOR.Models.DinPixie2ParametersViewModel();
    }

    public RALBENOR.ViewModels.Controls.LedMapping.IRotationViewModel GetRotationViewModel()
    {
        return new RALBENOR.ViewModels.Controls.LedMapping.RotationViewModel();
    }

    /// <summary>
    /// The offline provider gets its own directly created hardware ID source, while the license
    /// manager it also receives uses the provider built by GetHardwareIdProvider().
    /// </summary>
    public RALBENOR.Utils.Licensing.IOfflineLicenseProvider GetOfflineLicenseProvider()
    {
        var hardwareIdProvider = new GitHubHardwareIdProvider();
        var licenseManager = GetLicenseManager();
        return new RALBENOR.Utils.Licensing.OfflineLicenseProvider(hardwareIdProvider, licenseManager, GetRalbenorLogger());
    }

    public RALBENOR.Utils.IOscillationController GetOscillationController(
        RALBENOR.Data.ITimingProvider timingProvider,
        RALBENOR.Data.Logger.IRalbenorLogger logger)
    {
        return new RALBENOR.Utils.OscillationController(timingProvider, logger);
    }

    public RALBENOR.Data.BackgroundWorker.IBackgroundWorker GetPerformanceController(
        RALBENOR.Data.ITimingProvider timingProvider,
        RALBENOR.Data.Logger.IRalbenorLogger logger,
        RALBENOR.Models.IShowManager showManager)
    {
        return new RALBENOR.Utils.PerformanceController(timingProvider, logger, showManager);
    }

    public RALBENOR.Utils.IFaderUiController GetFaderUiController(
        RALBENOR.Data.ITimingProvider timingProvider,
        RALBENOR.Data.Logger.IRalbenorLogger logger,
        RALBENOR.Models.IShowManager showManager,
        int intervalMilliseconds)
    {
        return new RALBENOR.Utils.FaderUiController(timingProvider, logger, showManager, intervalMilliseconds);
    }

    /// <summary>
    /// Creates the output service and records it in the static field, so later parameterless
    /// GetOutputService calls return it.
    /// </summary>
    public RALBENOR.Output.IOutputService GetOutputService(
        RALBENOR.Data.Logger.IRalbenorLogger logger,
        IEnumerable<RALBENOR.Data.OutputConfig> previousConfigs)
    {
        var outputDeviceProvider = GetOutputDeviceProvider();
        var outputService = new RALBENOR.Output.OutputService(
            GetTimingProvider(),
            logger,
            GetFilesystemProvider(),
            outputDeviceProvider,
            previousConfigs);

        // Every call overwrites the stored reference, so the parameterless getter returns the
        // service created most recently.
        _outputService = outputService;
        return outputService;
    }

    /// <summary>
    /// The output hub and device factory are process-wide singletons; the logger, classificator and
    /// timing provider are new for each provider.
    /// </summary>
    public RALBENOR.Output.DeviceProviders.IOutputDeviceProvider GetOutputDeviceProvider()
    {
        var logger = GetRalbenorLogger();
        var classificator = GetOutputDeviceClassificator();
        var timingProvider = GetTimingProvider();
        // OutputFabric.Instance.OutputHub and DeviceFabric.Instance are read at each call, not
        // captured once for the factory.
        return new RALBENOR.Output.DeviceProviders.OutputDeviceProvider(
            RALBENOR.Output.OutputFabric.Instance.OutputHub,
            logger,
            classificator,
            DORMEREL.Devices.DeviceFabric.Instance,
            timingProvider);
    }

    /// <inheritdoc />
    public RALBENOR.Output.IOutputService GetOutputService()
    {
        // Throws InvalidOperationException if GetOutputService(logger, previousConfigs) has not
        // run yet.
        var result = _outputService ?? throw new InvalidOperationException($"{nameof(_outputService)} is null.");
        return result;
    }

    /// <summary>
    /// The validator and the checker it uses share one classificator instance.
    /// </summary>
    public RALBENOR.Output.OutputDevices.IOutputConfigsValidator GetArtNetConfigsValidator()
    {
        var classificator = GetOutputDeviceClassificator();
        // The checker is built around the same classificator passed to the validator, so both
        // classify devices the same way.
        var checker = new RALBENOR.Output.OutputDevices.OutputDeviceChecker(classificator);
        return new RALBENOR.Output.OutputDevices.ArtNet.ArtNetConfigsValidator(classificator, checker);
    }

    public RALBENOR.Models.LedMapping.IOpenGlSceneParameterViewModel GetOpenGlSceneParameter(
        RALBENOR.Avalonia.Views.Controls.OpenGlSceneDescription sceneDescription,
        string name,
        RALBENOR.Data.Models.State.LedMappingSceneParameterState state,
        RALBENOR.ViewModels.ILocalizationViewModel localization)
    {
        return new RALBENOR.Models.LedMapping.OpenGlSceneParameterViewModel(
            sceneDescription,
            name,
            state,
            localization);
    }

    public RALBENOR.Avalonia.Utils.Fading.ISceneParametersFadingAssistant GetSceneParametersFadingAssistant(
        IEnumerable<RALBENOR.Models.LedMapping.IOpenGlSceneParameterViewModel> oldParameters,
        IEnumerable<RALBENOR.Models.LedMapping.IOpenGlSceneParameterViewModel> newParameters,
        TimeSpan duration)
    {
        return new RALBENOR.Utils.Fading.SceneParametersFadingAssistant(
            oldParameters,
            newParameters,
            duration,
            this);
    }

    public RALBENOR.Output.OutputDevices.IOutputDeviceChecker GetOutputDeviceChecker()
    {
        return new RALBENOR.Output.OutputDevices.OutputDeviceChecker(GetOutputDeviceClassificator());
    }

    public RALBENOR.Utils.Selectors.ILedMappingSceneParameterSelector GetLedMappingSceneParameterSelector()
    {
        return new RALBENOR.Utils.Selectors.LedMappingSceneParameterSelector();
    }

    public RALBENOR.Utils.Converters.ILedMappingSceneStateConverter GetLedMappingSceneStateConverter()
    {
        return new RALBENOR.Utils.Converters.LedMappingSceneStateConverter();
    }

    public RALBENOR.Utils.LedMapping.ILedMappingLicenseDialogActions GetLedMappingLicenseDialogActions(
        RALBENOR.ViewModels.ILedMappingPageViewModel ledMappingPageViewModel)
    {
        return new RALBENOR.Utils.LedMapping.LedMappingLicenseDialogActions(this, ledMappingPageViewModel);
    }

    /// <summary>
    /// A new classificator per call; GetOutputDeviceProvider, GetArtNetConfigsValidator and
    /// GetOutputDeviceChecker each obtain their own through this method.
    /// </summary>
    public RALBENOR.Output.OutputDevices.IOutputDeviceClassificator GetOutputDeviceClassificator()
    {
        return new RALBENOR.Output.OutputDevices.OutputDeviceClassificator();
    }

    public RALBENOR.Output.OutputDevices.IOutputDeviceLogger GetOutputDeviceLogger(string logFolder)
    {
        return new RALBENOR.Output.FolderOutputDeviceLogger(
            GetTimingProvider(),
            GetFilesystemProvider(),
            logFolder);
    }

    public RALBENOR.Utils.DmxPatternsGenerator.IPatternGenerator GetPatternGenerator(
        int dmxSize,
        int pixelSize,
        RALBENOR.Utils.DmxPatternsGenerator.PatternGeneratorPatterns pattern)
    {
        return new RALBENOR.Utils.DmxPatternsGenerator.PatternGenerator(dmxSize, pixelSize, pattern);
    }

    public RALBENOR.Utils.ITranslator GetTranslator()
    {
        return new RALBENOR.Utils.Translator();
    }

    /// <summary>
    /// Returns the same converter type as GetLedMappingSceneStateConverter, as a new instance.
    /// </summary>
    public RALBENOR.Utils.Converters.ILedMappingSceneStateConverter GetMappingSceneStateConverter()
    {
        return new RALBENOR.Utils.Converters.LedMappingSceneStateConverter();
    }

    public RALBENOR.Utils.IPlatformInteropProvider GetPlatformInteropProvider()
    {
        return new RALBENOR.Utils.PlatformInteropProvider();
    }

    public RALBENOR.Output.Network.IUniverseListener GetUniverseListener(
        RALBENOR.ViewModels.Controls.IPixieDriverSendControlViewModel sendViewModel)
    {
        return new RALBENOR.Models.Universe.PixieDriverSendControlUniverseListener(sendViewModel);
    }

    public global::Avalonia.Media.Color GetRandomColor()
    {
        return ConstColors.Instance.GetRandomColor();
    }

    /// <summary>
    /// Copies only the entries whose control reports IsSelected into a new dictionary, keeping
    /// their keys; the input is not changed.
    /// </summary>
    public IReadOnlyDictionary<string, RALBENOR.Data.IMidiControl> GetSelectedControls(
        IReadOnlyDictionary<string, RALBENOR.Data.IMidiControl> midiControls)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(midiControls);
        var result = new Dictionary<string, RALBENOR.Data.IMidiControl>();
        // Deconstructs each KeyValuePair so key and control can be used directly.
        foreach (var (key, value) in midiControls)
        {
            // For input {"a": selected, "b": not selected} the result holds only "a"; an input
            // with nothing selected gives an empty dictionary.
            if (!value.IsSelected)
            {
                continue;
            }

            result.Add(key, value);
        }

        return result;
    }

    /// <summary>
    /// All recording limits are handed to the recorder unchanged; no range checks are done here.
    /// </summary>
    public RALBENOR.Models.Universe.IFrameRecorder GetFrameRecorder(
        int maxFrames,
        ushort universeId,
        byte countOfUniverseCopiesInTheFrame)
    {
        return new RALBENOR.Models.Universe.FrameRecorder(
            maxFrames,
            universeId,
            countOfUniverseCopiesInTheFrame);
    }

    /// <summary>
    /// Adds a trigger channel offset and a low value to the plain recorder's parameters; both are
    /// only forwarded.
    /// </summary>
    public RALBENOR.Models.Universe.IFrameRecorder GetFrameRecorderWithTrigger(
        int maxFrames,
        ushort channelOffset,
        byte channelLowValue,
        ushort universeId,
        byte countOfUniverseCopiesInTheFrame)
    {
        return new RALBENOR.Models.Universe.FrameRecorderWithTrigger(
            maxFrames,
            channelOffset,
            channelLowValue,
            universeId,
            countOfUniverseCopiesInTheFrame);
    }

    public RALBENOR.Utils.IReleaseNotesConverter GetReleaseNotesConverter()
    {
        return new RALBENOR.Utils.ReleaseNotesConverter();
    }

    public RALBENOR.Utils.LedMapping.ISceneLoader GetSceneLoader()
    {
        return new RALBENOR.Utils.LedMapping.SceneLoader(this);
    }

    public RALBENOR.ViewModels.IShowChangeViewModel GetShowChangeViewModel(
        RALBENOR.Models.IShowManager showManager)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(showManager);

        return new RALBENOR.ViewModels.ShowChangeViewModel(showManager);
    }

    /// <summary>
    /// A new show manager per call, given this factory for creating its collaborators.
    /// </summary>
    public RALBENOR.Models.IShowManager GetShowManager()
    {
        return new RALBENOR.Models.ShowManager(this);
    }

    public RALBENOR.Utils.IShowStateSanitizer GetShowStateSanitizer()
    {
        return new RALBENOR.Utils.ShowStateSanitizer();
    }

    /// <summary>
    /// Builds a sanitizer around another sanitizer instance that is passed in.
    /// </summary>
    public RALBENOR.Utils.IShowStateSanitizer GetShowStateSanitizer(
        RALBENOR.Utils.IShowStateSanitizer selfAssistant)
    {
        return new RALBENOR.Utils.ShowStateSanitizer(selfAssistant);
    }

    public RALBENOR.Models.StandaloneShow.IStandaloneShowCustomization GetDmxUsbProMk2StandaloneShowLocalizations(
        RALBENOR.ViewModels.RalbenorBaseViewModel baseViewModel)
    {
        return new RALBENOR.ViewModels.StandaloneShowDmxUsbProMk2Customization(baseViewModel);
    }

    public RALBENOR.Models.StandaloneShow.IStandaloneShowCustomization GetPixieDriverStandaloneShowLocalizations(
        RALBENOR.ViewModels.RalbenorBaseViewModel baseViewModel)
    {
        return new RALBENOR.ViewModels.StandaloneShowPixieDriverCustomization(baseViewModel);
    }

    public RALBENOR.Data.ITempoCalculator GetTempoCalculator()
    {
        return new RALBENOR.Data.TempoCalculator();
    }

    /// <summary>
    /// A new timing provider each call; many methods here call it separately, so their objects do
    /// not share a provider instance.
    /// </summary>
    public RALBENOR.Data.ITimingProvider GetTimingProvider()
    {
        return new RALBENOR.Avalonia.Utils.AvaloniaTimingProvider();
    }

    public RALBENOR.Utils.IUniverseSelector GetUniverseSelector(
        RALBENOR.ViewModels.IArtNetDmxReceivePageViewModel artNetDmxReceivePageViewModel)
    {
        return new RALBENOR.Utils.UniverseSelector(artNetDmxReceivePageViewModel);
    }

    public RALBENOR.Output.Network.INetworkUniverseBackgroundSender GetNetworkUniverseBackgroundSender(
        RALBENOR.Data.ITimingProvider timingProvider,
        RALBENOR.Data.Logger.IRalbenorLogger logger,
        int sendingIntervalMilliseconds,
        RALBENOR.Output.Network.ISendOutputJob job)
    {
        return new RALBENOR.Output.Network.NetworkUniverseBackgroundSender(
            timingProvider,
            logger,
            sendingIntervalMilliseconds,
            job);
    }

    public RALBENOR.Data.BackgroundWorker.IPeriodicJobManager GetPeriodicJobManager(
        RALBENOR.Data.ITimingProvider timingProvider,
        RALBENOR.Data.Logger.IRalbenorLogger logger)
    {
        return new RALBENOR.Data.BackgroundWorker.PeriodicJobManager(
            timingProvider,
            logger);
    }

    public RALBENOR.Output.Network.ISendOutputJob GetSendOutputPeriodicJob(
        RALBENOR.Output.Network.INetworkUniverseSender networkUniverseSender,
        RALBENOR.Data.IDmxFrameProvider dmxFrameProvider)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(networkUniverseSender);
        CommunityToolkit.Diagnostics.Guard.IsNotNull(dmxFrameProvider);
        return new RALBENOR.Output.Network.SendOutputJob(networkUniverseSender, dmxFrameProvider);
    }

    /// <summary>
    /// Wraps the fader UI update job in a PeriodicJob and keeps the PeriodicJob's own default
    /// interval; only showManager is checked for null.
    /// </summary>
    public RALBENOR.Data.BackgroundWorker.IPeriodicJob GetFaderUpdateUiPropertiesJob(
        RALBENOR.Models.IShowManager showManager,
        RALBENOR.ViewModels.IMainWindowViewModel mainWindowViewModel)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(showManager);
        var job = new RALBENOR.Data.BackgroundWorker.PeriodicJob(
            new RALBENOR.Data.BackgroundWorker.FaderUpdateUiPropertiesJob(showManager, mainWindowViewModel));
        return job;
    }

    /// <summary>
    /// The device-connection check runs as a periodic job every 5 seconds.
    /// </summary>
    public RALBENOR.Data.BackgroundWorker.IPeriodicJob GetCheckConnectedDevicesJob(
        RALBENOR.Output.IOutputService outputService)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(outputService);

        // Interval is set through the initializer after construction, replacing the PeriodicJob's
        // default.
        var job = new RALBENOR.Data.BackgroundWorker.PeriodicJob(
            new RALBENOR.Data.BackgroundWorker.CheckConnectedDevicesJob(outputService))
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        return job;
    }

    public RALBENOR.Data.BackgroundWorker.IPeriodicJob GetOscillationPeriodicJob()
    {
        var job = new RALBENOR.Data.BackgroundWorker.PeriodicJob(
            new RALBENOR.Data.BackgroundWorker.OscillationJob());
        return job;
    }

    /// <summary>
    /// Creates the one fading controller for the process and stores it for GetFadingController; it
    /// receives this factory for later helpers.
    /// </summary>
    public RALBENOR.Avalonia.Utils.Fading.IFadingController InitializeFadingController(
        RALBENOR.Data.ITimingProvider timingProvider,
        RALBENOR.Data.Logger.IRalbenorLogger logger,
        int workingIntervalMilliseconds)
    {
        // Guards against a second initialization, which would otherwise replace a controller other
        // code may already hold.
        if (_fadingController is not null)
        {
            throw new InvalidOperationException($"{nameof(_fadingController)} is not null already.");
        }

        _fadingController = new RALBENOR.Utils.Fading.FadingController(
            timingProvider,
            logger,
            workingIntervalMilliseconds,
            this);
        return _fadingController;
    }

    /// <summary>
    /// Default arguments are applied when callers omit them; the values are forwarded unchanged to
    /// the connector.
    /// </summary>
    public RALBENOR.VstPlugin.IVstConnector GetVstConnector(
        RALBENOR.Data.Logger.IRalbenorLogger logger,
        string vstIp = "127.0.0.1",
        int appToVstPort = 0,
        int vstToAppPort = 0)
    {
        return new RALBENOR.VstPlugin.VstConnector(
            logger,
            vstIp,
            appToVstPort,
            vstToAppPort);
    }

    /// <summary>
    /// Maps each arrangement option to its arranger view model; unknown values throw.
    /// </summary>
    public RALBENOR.ViewModels.Controls.LedMapping.IPointArrangerControlViewModel GetPixelArranger(
        RALBENOR.Models.Enums.ArrangeAsOptions arrangeAs)
    {
        // None gives the move arranger and Ellipse the circle arranger; Line and Grid map to the
        // arrangers of the same names.
        RALBENOR.ViewModels.Controls.LedMapping.IPointArrangerControlViewModel ledPointArranger = arrangeAs switch
        {
            RALBENOR.Models.Enums.ArrangeAsOptions.None => new RALBENOR.ViewModels.Controls.LedMapping.MoveArrangerControlViewModel(),
            RALBENOR.Models.Enums.ArrangeAsOptions.Line => new RALBENOR.ViewModels.Controls.LedMapping.LineArrangerControlViewModel(),
            RALBENOR.Models.Enums.ArrangeAsOptions.Ellipse => new RALBENOR.ViewModels.Controls.LedMapping.CircleArrangerControlViewModel(),
            RALBENOR.Models.Enums.ArrangeAsOptions.Grid => new RALBENOR.ViewModels.Controls.LedMapping.GridArrangerControlViewModel(),
            _ => throw new ArgumentOutOfRangeException(nameof(arrangeAs))
        };

        return ledPointArranger;
    }

    public RALBENOR.Utils.LedMapping.Arrange.ILineArranger GetPixelLineArranger()
    {
        return new RALBENOR.Utils.LedMapping.Arrange.LineArranger();
    }

    public RALBENOR.Utils.LedMapping.Arrange.IMoveArranger GetPixelMoveArranger()
    {
        return new RALBENOR.Utils.LedMapping.Arrange.MoveArranger();
    }

    public RALBENOR.Utils.LedMapping.Arrange.ICircleArranger GetPixelCircleArranger()
    {
        return new RALBENOR.Utils.LedMapping.Arrange.CircleArranger();
    }

    public RALBENOR.Utils.LedMapping.Arrange.IGridArranger GetPixelGridArranger()
    {
        return new RALBENOR.Utils.LedMapping.Arrange.GridArranger();
    }

    /// <summary>
    /// The points are combined with an LED-mapping assistant built from the data factory alone,
    /// without a page view model.
    /// </summary>
    public RALBENOR.Utils.LedMapping.ILedPointsStateContainer GetLedPointsStateContainer(
        IEnumerable<RALBENOR.Data.Models.LedMapping.ILedPoint> points)
    {
        var adapter = GetLedMappingAssistant();
        return new RALBENOR.Utils.LedMapping.LedPointsStateContainer(points, adapter);
    }

    public RALBENOR.Avalonia.Models.LedMapping.ISceneDescription GetSceneWithFragmentShaderDescription(
        RALBENOR.Avalonia.Views.Controls.OpenGlScenesEnum sceneType,
        string name,
        string fragmentShader)
    {
        return new RALBENOR.Avalonia.Models.LedMapping.SceneWithFragmentShaderDescription(
            sceneType,
            name,
            fragmentShader);

    }

    /// <summary>
    /// Throws InvalidOperationException if InitializeFadingController has not been called yet.
    /// </summary>
    public RALBENOR.Avalonia.Utils.Fading.IFadingController GetFadingController()
    {
        var result = _fadingController ?? throw new InvalidOperationException($"{nameof(_fadingController)} is null.");
        return result;
    }

    /// <summary>
    /// Builds one fading handler per fader that is currently fading; faders with IsFading false are
    /// skipped before any handler is made.
    /// </summary>
    public IEnumerable<RALBENOR.Utils.Fading.IFadingHandler> GetFadingHandlers(
        IEnumerable<RALBENOR.ViewModels.Show.IFaderViewModel> faders,
        TimeSpan duration)
    {
        var rgbHandlerFabric = GetFaderUserValueHandlerFabric();
        // The plain fader handler factory is used here, not the RGB one, and ToArray takes a
        // snapshot of which faders are fading at this moment.
        var faderHandlers = rgbHandlerFabric.Create(faders.Where(fader => fader.IsFading).ToArray());
        // Each value handler is wrapped, then paired with the same duration; ToArray makes the
        // handlers once so repeated enumeration does not create new ones.
        var fadingHandlers = faderHandlers.Select(CreateFadingWrapper)
            .Select(w => new RALBENOR.Utils.Fading.FadingHandler(w, duration))
            .ToArray();
        return fadingHandlers;
    }

    /// <summary>
    /// Chains to the three-argument overload with a new hardware ID source, a new logger and new
    /// settings.
    /// </summary>
    public RALBENOR.Data.IHardwareIdProvider GetHardwareIdProvider()
    {
        return GetHardwareIdProvider(new GitHubHardwareIdProvider(), GetRalbenorLogger(), GetAppSettings());
    }

    public RALBENOR.Data.IHardwareIdProvider GetHardwareIdProvider(
        RALBENOR.Data.Logger.IRalbenorLogger logger,
        RALBENOR.Data.IAppSettings appSettings)
    {
        return GetHardwareIdProvider(new GitHubHardwareIdProvider(), logger, appSettings);
    }

    /// <summary>
    /// All three overloads end here, so every hardware ID provider wraps an inner provider together
    /// with a logger and settings.
    /// </summary>
    public RALBENOR.Data.IHardwareIdProvider GetHardwareIdProvider(
        RALBENOR.Data.IHardwareIdProvider gitHubHardwareIdProvider,
        RALBENOR.Data.Logger.IRalbenorLogger logger,
        RALBENOR.Data.IAppSettings appSettings)
    {
        return new RALBENOR.Utils.HardwareIdProvider(gitHubHardwareIdProvider, logger, appSettings);
    }

    /// <summary>
    /// Gives one awaitable way to run any ICommand, whatever its kind.
    /// </summary>
    public Task ExecuteCommandAsync(ICommand command)
    {
        var task = Task.CompletedTask;
        // ReactiveUI commands with Unit input and output are awaited through the typed overload,
        // so the returned task ends when the command finishes.
        if (command is ReactiveUI.ReactiveCommand<Unit, Unit> reactiveCommand)
        {
            task = ExecuteCommandAsync(reactiveCommand);
        }
        else
        {
            // Any other command runs synchronously with a null parameter, and the already
            // completed task is returned.
            command.Execute(null);
        }

        return task;
    }

    /// <summary>
    /// Throws ArgumentNullException for a null command before anything runs.
    /// </summary>
    public async Task ExecuteCommandAsync(ReactiveUI.ReactiveCommand<Unit, Unit> command)
    {
        if (command is null)
        {
            throw new ArgumentNullException(nameof(command));
        }

        // Awaiting the observable returned by Execute subscribes to it, which is what makes the
        // ReactiveUI command run; the task completes with that observable.
        await command.Execute();
    }

    /// <summary>
    /// Runs a typed ReactiveUI command and returns its result; when param is omitted, the default
    /// of TParam is passed.
    /// </summary>
    public async Task<TResult> ExecuteCommandAsync<TParam, TResult>(
        ReactiveUI.ReactiveCommand<TParam, TResult> command,
        TParam param = default!)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(command);

        // The awaited observable yields the command's result value, which is returned to the
        // caller.
        var result = await command.Execute(param);
        return result;
    }

    public void ExecuteCommand(
        System.Windows.Input.ICommand command,
        object param)
    {
        command.Execute(param);
    }

    public void ExecuteCommand(System.Windows.Input.ICommand command)
    {
        command.Execute(null);
    }

    /// <summary>
    /// Passes Unit.Default rather than null, for commands that expect a Unit parameter.
    /// </summary>
    public void ExecuteReactiveCommandWithDefaultUnit(ICommand command)
    {
        command.Execute(Unit.Default);
    }

    /// <summary>
    /// Thin wrapper over System.Reactive subscription; disposing the returned handle stops delivery
    /// to onNext.
    /// </summary>
    public IDisposable Subscribe<T>(
        IObservable<T> source,
        Action<T> onNext)
    {
        return source.Subscribe(onNext);
    }

    /// <summary>
    /// Only forwards a value when it differs from the one just before it.
    /// </summary>
    public IDisposable SubscribeWithDistinctUntilChanged<T>(
        IObservable<T> source,
        Action<T> onNext)
    {
        // Equality is the default comparer for T, so the sequence 1, 1, 2, 2, 1 reaches onNext as
        // 1, 2, 1.
        return source.DistinctUntilChanged()
            .Subscribe(onNext);
    }

    public RALBENOR.ViewModels.IAboutControlViewModel GetAboutControlViewModel(
        IReadOnlyDictionary<string, string> localizationStrings,
        RALBENOR.Data.IAppSettings appSettings)
    {
        return new RALBENOR.ViewModels.AboutControlViewModel(localizationStrings, appSettings);
    }

    public RALBENOR.ViewModels.IRalbenorDeviceConfigurationViewModel GetRalbenorDeviceConfigurationViewModel()
    {
        return new RALBENOR.ViewModels.RalbenorDeviceConfigurationViewModel(this);
    }

    /// <summary>
    /// Loads the nodes asynchronously, builds the browser view model with the provider's titles and
    /// then applies the provider's name filter.
    /// </summary>
    public async Task<RALBENOR.ViewModels.Models.IFixtureBrowserViewModel> GetFixtureBrowserViewModelAsync(
        RALBENOR.Models.INodeBrowserProvider nodesBrowserProvider,
        CancellationToken cancellationToken)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(nodesBrowserProvider);
        // ConfigureAwait(false) means the code after this await may run on a thread-pool thread
        // instead of the caller's context, so the view model is built there.
        var fixtures = await nodesBrowserProvider.GetNodesLoader().GetNodesAsync(cancellationToken).ConfigureAwait(false);
        var result = new RALBENOR.ViewModels.Models.FixtureBrowserViewModel(
            nodesBrowserProvider.DisplayModeTitle,
            nodesBrowserProvider.SearchTitle,
            nodesBrowserProvider.SearchToolTip,
            fixtures);
        // The filter is applied after construction, so the returned view model already shows only
        // matching nodes.
        result.ApplyFilter(nodesBrowserProvider.NameFilter);
        return result;
    }

    public RALBENOR.Utils.Patch.INodesLoader GetManufacturesLoader(RALBENOR.ViewModels.IFixturesViewModel fixturesViewModel)
    {
        return new RALBENOR.Utils.Patch.ManufacturesLoader(fixturesViewModel);
    }

    public RALBENOR.Utils.Patch.INodesLoader GetFixturesLoader(RALBENOR.ViewModels.IFixturesViewModel fixturesViewModel)
    {
        return new RALBENOR.Utils.Patch.FixturesLoader(fixturesViewModel);
    }

    public RALBENOR.Utils.Patch.INodesLoader GetFixtureModesLoader(RALBENOR.ViewModels.IFixturesViewModel fixturesViewModel)
    {
        return new RALBENOR.Utils.Patch.FixtureModesLoader(fixturesViewModel);
    }

    public RALBENOR.ViewModels.Controls.IFixtureEditorViewModel GetFixtureEditorViewModel(
        RALBENOR.ViewModels.IFixturesViewModel fixturesViewModel)
    {
        return new RALBENOR.ViewModels.Controls.FixtureEditorViewModel(fixturesViewModel);
    }

    public RALBENOR.ViewModels.IFixturesViewModel GetFixturesViewModel(
        RALBENOR.ViewModels.MainWindowViewModel mainWindowViewModel)
    {
        return new RALBENOR.ViewModels.FixturesViewModel(mainWindowViewModel);
    }

    /// <summary>
    /// Returns the shared page view model, creating it on the first call only.
    /// </summary>
    public RALBENOR.ViewModels.ILedMappingPageViewModel GetLedMappingPageViewModel(
        RALBENOR.ViewModels.IMainWindowViewModel mainWindowViewModel)
    {
        // ??= assigns only while the field is null, so the mainWindowViewModel argument is used
        // only on the first call.
        var result = _ledMappingPageViewModel ??= new RALBENOR.ViewModels.LedMappingPageViewModel(mainWindowViewModel);
        return result;
    }

    public RALBENOR.ViewModels.IDevicesPageViewModel GetDevicesPageViewModel(RALBENOR.ViewModels.IMainWindowViewModel mainWindowViewModel)
    {
        return new RALBENOR.ViewModels.DevicesPageViewModel(mainWindowViewModel);
    }

    /// <summary>
    /// Preload options are hidden and the default option name comes from the shared localization
    /// view model, looked up through a resource key.
    /// </summary>
    public RALBENOR.ViewModels.IFirmwareSelectorViewModel GetFirmwareSelectorViewModel(
        Func<string, CancellationToken, Task<bool>> updateFirmwareFunction)
    {
        return new RALBENOR.ViewModels.FirmwareSelectorViewModel(
            this,
            updateFirmwareFunction,
            false,
            GetLocalizationViewModel().GetLocalizedString(RALBENOR.Resources.Texts.Resources.FileSelectorCommonFileName));
    }

    /// <summary>
    /// Same view model type as the firmware selector, with preload options, default name, file
    /// extension and dialog kind all chosen by the caller.
    /// </summary>
    public RALBENOR.ViewModels.IFirmwareSelectorViewModel GetFileSelectorViewModel(
        Func<string, CancellationToken, Task<bool>> updateFirmwareFunction,
        bool showPreloadOptionsSelector,
        string defaultOptionName, string selectFileExtension, bool useSaveFileDialog)
    {
        return new RALBENOR.ViewModels.FirmwareSelectorViewModel(
            this,
            updateFirmwareFunction,
            showPreloadOptionsSelector,
            defaultOptionName, selectFileExtension, useSaveFileDialog);
    }

    public RALBENOR.ViewModels.IFootswitchConfigViewModel GetFootswitchConfigViewModel(
        int channelIndex,
        IDictionary<string, RALBENOR.Data.Footswitch.FootswitchType> selectTypeLocalized,
        IDictionary<string, RALBENOR.Data.Footswitch.ActionType> actionTypesLocalized)
    {
        return new RALBENOR.ViewModels.FootswitchConfigViewModel(channelIndex, selectTypeLocalized, actionTypesLocalized);
    }

    public RALBENOR.ViewModels.Controls.IUpdatesViewModel GetUpdatesViewModel(IFabric fabric)
    {
        return new RALBENOR.ViewModels.Controls.UpdatesViewModel(fabric);
    }

    public RALBENOR.ViewModels.IIpv4AddressControlViewModel GetIpv4AddressControlViewModel()
    {
        return new RALBENOR.ViewModels.Ipv4AddressControlViewModel();
    }

    public RALBENOR.Avalonia.ViewModels.Show.IBanksProgramsViewModel GetProgramViewModel(
        RALBENOR.ViewModels.IMainWindowViewModel mainWindowViewModel,
        IFabric fabric)
    {
        return new RALBENOR.ViewModels.BanksProgramsViewModel(mainWindowViewModel, fabric);
    }

    /// <summary>
    /// Only the first call creates the dialog model; later calls return it unchanged and ignore all
    /// four arguments.
    /// </summary>
    public RALBENOR.Dialogs.IPreferencesModelView GetPreferencesModelView(
        string title,
        string outputMessage,
        RALBENOR.Audio.AudioControl audioControl,
        RALBENOR.Utils.Licensing.ILicenseManager licenseManager)
    {
        // Uses ??= on the static field, so the stored instance is shared by every Fabric instance.
        _preferencesModelView ??= new RALBENOR.Dialogs.PreferencesModelView(
            title,
            outputMessage,
            audioControl,
            licenseManager);
        return _preferencesModelView;
    }

    public RALBENOR.ViewModels.Controls.IStandaloneShowControlViewModel GetStandaloneShowControlViewModel(
        RALBENOR.Output.ProManaged.IStandaloneShowDevice standaloneShowDevice,
        RALBENOR.Dialogs.IProManagerDialogViewModel proManagerViewModel,
        IEnumerable<RALBENOR.Data.Models.LocalizedValue<byte>> showOutputPortValues,
        ushort dmxChannelsMin,
        ushort dmxChannelsMax,
        RALBENOR.Models.StandaloneShow.IStandaloneShowCustomization deviceDependentLocalizations)
    {
        return new RALBENOR.ViewModels.Controls.StandaloneShowControlViewModel(
            this,
            standaloneShowDevice,
            proManagerViewModel,
            showOutputPortValues,
            dmxChannelsMin,
            dmxChannelsMax,
            deviceDependentLocalizations);
    }

    public RALBENOR.ViewModels.Controls.IPixieDriverSendControlViewModel GetPixieDriverSendControlViewModel(
        RALBENOR.Dialogs.IPixieDriverDialogViewModel pixieDriverViewModel,
        RALBENOR.Output.IOutputService outputService,
        RALBENOR.Data.OutputConfig outputConfig)
    {
        return new RALBENOR.ViewModels.Controls.PixieDriverSendControlViewModel(
            this,
            pixieDriverViewModel,
            outputService,
            outputConfig);
    }

    /// <summary>
    /// Creates the shared localization view model lazily and passes this factory to it.
    /// </summary>
    public RALBENOR.ViewModels.ILocalizationViewModel GetLocalizationViewModel()
    {
        _localizationViewModel ??= new RALBENOR.ViewModels.LocalizationViewModel(this);
        return _localizationViewModel;
    }

    public RALBENOR.ViewModels.Controls.IAppSettingsViewModel GetAppSettingsViewModel()
    {
        return new RALBENOR.ViewModels.Controls.AppSettingsViewModel(RALBENOR.Output.OutputFabric.Instance);
    }

    public RALBENOR.ViewModels.Controls.IOscillationLibraryViewModel GetOscillatorLibraryViewModel()
    {
        return new RALBENOR.ViewModels.Controls.OscillationLibraryViewModel();
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Wraps a value handler for fading; a null handler is rejected by Guard before the wrapper is
    /// built.
    /// </summary>
    private RALBENOR.Utils.Fading.IFadingWrapper CreateFadingWrapper(RALBENOR.Avalonia.Utils.Faders.IFaderUserValueHandler handler)
    {
        CommunityToolkit.Diagnostics.Guard.IsNotNull(handler);
        return new RALBENOR.Utils.Fading.FadingWrapper(handler);
    }

    /// <summary>
    /// Builds the coarse-to-fine classificator table that Get16BitFaderClassificators caches: ten
    /// pairs, covering bank/program type, pan, tilt, red, green, blue, a cyan type-and-name pair,
    /// cyan, magenta and yellow.
    /// </summary>
    private static IReadOnlyDictionary<IFaderClassificator, IFaderClassificator> GetFaderClassificators()
    {
        var classificatorsFabric = new RALBENOR.Data.FaderClassificators.FaderClassificatorFabric();
        // Dictionary.Add throws ArgumentException if a coarse classificator equals a key already
        // added, so every coarse classificator must be distinct.
        var classifications = new Dictionary<IFaderClassificator, IFaderClassificator>();

        // nameof yields the identifiers BANKS and PROGRAM themselves as type strings, not the
        // values of those members.
        var typeCoarseClassificator = GetFaderByTypeForClassificator(nameof(RALBENOR.Data.Special.BANKS));
        var typeFineClassificator = GetFaderByTypeForClassificator(nameof(RALBENOR.Data.Special.PROGRAM));
        classifications.Add(typeCoarseClassificator, typeFineClassificator);

        // Pan and tilt pairs match on fader name, using the values of the named members.
        var nameCoarsePanClassificator = GetFaderByNameForClassificator(RALBENOR.Data.Special.PAN);
        var nameFinePanClassificator = GetFaderByNameForClassificator(RALBENOR.Data.Special.FINEPAN);
        classifications.Add(nameCoarsePanClassificator, nameFinePanClassificator);

        var nameCoarseTiltClassificator = GetFaderByNameForClassificator(RALBENOR.Data.Special.TILT);
        var nameFineTiltClassificator = GetFaderByNameForClassificator(RALBENOR.Data.Special.FINETILT);
        classifications.Add(nameCoarseTiltClassificator, nameFineTiltClassificator);

        var redCoarseClassificator = classificatorsFabric.GetCoarseRedClassificator();
        var redFineClassificator = classificatorsFabric.GetFineRedClassificator();
        classifications.Add(redCoarseClassificator, redFineClassificator);

        var greenCoarseClassificator = classificatorsFabric.GetCoarseGreenClassificator();
        var greenFineClassificator = classificatorsFabric.GetFineGreenClassificator();
        classifications.Add(greenCoarseClassificator, greenFineClassificator);

        var blueCoarseClassificator = classificatorsFabric.GetCoarseBlueClassificator();
        var blueFineClassificator = classificatorsFabric.GetFineBlueClassificator();
        classifications.Add(blueCoarseClassificator, blueFineClassificator);

        // Cyan is matched on both fader type and fader name, in addition to the classificator
        // factory's own cyan pair added below.
        var typeAndNameCoarseClassificator =
            GetFaderByTypeAndNameForClassificator(RALBENOR.Data.Special.ColorRGBCMYKUV, RALBENOR.Data.Special.CyanNameEn);
        var typeAndNameFineClassificator =
            GetFaderByTypeAndNameForClassificator(RALBENOR.Data.Special.ColorRGBCMYKUV, RALBENOR.Data.Special.CyanNameFine);
        classifications.Add(typeAndNameCoarseClassificator, typeAndNameFineClassificator);

        var cyanCoarseClassificator = classificatorsFabric.GetCoarseCyanClassificator();
        var cyanFineClassificator = classificatorsFabric.GetFineCyanClassificator();
        classifications.Add(cyanCoarseClassificator, cyanFineClassificator);

        var magentaCoarseClassificator = classificatorsFabric.GetCoarseMagentaClassificator();
        var magentaFineClassificator = classificatorsFabric.GetFineMagentaClassificator();
        classifications.Add(magentaCoarseClassificator, magentaFineClassificator);

        var yellowCoarseClassificator = classificatorsFabric.GetCoarseYellowClassificator();
        var yellowFineClassificator = classificatorsFabric.GetFineYellowClassificator();
        classifications.Add(yellowCoarseClassificator, yellowFineClassificator);

        // The finished table is returned as IReadOnlyDictionary, so callers of the cached value
        // cannot add or remove pairs through that interface.
        return classifications;

        // The three static local helpers only wrap constructors so each pair above reads as coarse
        // then fine.
        static IFaderClassificator GetFaderByTypeForClassificator(string faderType)
        {
            return new FaderByTypeClassificator(faderType);
        }

        static IFaderClassificator GetFaderByNameForClassificator(string faderName)
        {
            return new FaderByNameClassificator(faderName);
        }

        static IFaderClassificator GetFaderByTypeAndNameForClassificator(
            string faderType,
            string faderName)
        {
            return new FaderByTypeAndNameClassificator(faderType, faderName);
        }
    }

    #endregion Private Methods
}
