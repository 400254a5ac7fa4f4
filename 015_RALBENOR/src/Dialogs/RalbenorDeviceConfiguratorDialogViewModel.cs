/*
 * Manages a dialog for one RALBENOR output device: it reads the device's hardware information and
 * configuration, lets the user edit a working copy of that configuration next to a default copy,
 * writes it back, runs a factory reset and uploads firmware. The constructor checks the output
 * config, creates the device object and then wires reactive commands into a chain. A hardware
 * query feeds a configuration query, and both results are copied into properties on the UI thread,
 * while config results also refresh matching Art-Net configs. Writing the config and factory reset
 * both start the hardware query again afterwards. Flags from the query, write, reset and firmware
 * operations combine into IsBusy, which also decides whether the config can be written. The
 * firmware selector calls UpdateFirmwareAsync, and device events push progress back into that
 * selector.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Output;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels;
using ReactiveUI;
using RALBENOR.Utils.Devices.Firmwares;

namespace RALBENOR.Dialogs;

/// <summary>
/// ViewModel of the configurator dialog that can be used to modify the parameters of an RALBENOR device.
/// </summary>
public sealed class RalbenorDeviceConfiguratorDialogViewModel : RalbenorBaseViewModel, IUserMessageViewModel,
                                                           IRalbenorDeviceConfiguratorDialogViewModel, IDisposable
{
    #region fields

    /// <summary>
    /// Added to the device boot-state timeout to give m_firmwareUpdateTimeout, in milliseconds.
    /// </summary>
    private const int c_timesOutputIsUsedForBootingPlusAddedDelay = 100;
    /// <summary>
    /// One upper limit shared by the DMX output break time and the DMX MAB time; InitializeLimits
    /// assigns it to both maximums.
    /// </summary>
    private const int c_dmxTimeMax                                = 1000;
    private readonly IOutputService m_outputService;
    private readonly OutputConfig m_config;
    private readonly IOutputDeviceClassificator m_outputDeviceClassificator;
    private readonly IRalbenorLogger m_logger;
    private readonly IRalbenorDevice m_ralbenorDevice;
    private readonly IRalbenorDeviceAssistant m_ralbenorDeviceAssistant;
    private readonly IOutputDeviceChecker m_outputDeviceChecker;
    /// <summary>
    /// Backing fields for the public commands. Each is assigned exactly once by the Create… or
    /// …CommandConstructor methods that CreateCommands calls from the constructor.
    /// </summary>
    private ReactiveCommand<Unit, Unit> m_setDefaultDhcpEnabledCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultDmxMabTimeCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultDmxOutputBreakTimeCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultDmxRepeatRateCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultRalbenorLedColorIndexCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultRalbenorLedFadeTypeIndexCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultFootswitchEnabledCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultFootswitchInvertedCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultLedFadeSpeedCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultStaticGatewayCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultStaticIpCommand;
    private ReactiveCommand<Unit, Unit> m_setDefaultStaticNetmaskCommand;
    private ReactiveCommand<int, bool> m_calculateLedColorVisibleCommand;
    private ReactiveCommand<Unit, Unit> m_factoryResetCommand;
    private ReactiveCommand<IRalbenorDevice, Unit> m_fillConfigPropertiesFromDeviceCommand;
    private ReactiveCommand<IRalbenorDevice, Unit> m_fillInformationPropertiesFromDeviceCommand;
    private ReactiveCommand<Unit, IRalbenorDevice> m_getRalbenorDeviceWithDefaultConfigCommand;
    private ReactiveCommand<Unit, Unit> m_setConfigCommand;
    private ReactiveCommand<Unit, IRalbenorDevice> m_queryHwInfoCommand;
    private ReactiveCommand<IRalbenorDevice, IRalbenorDevice> m_queryConfigCommand;
    private ReactiveCommand<IRalbenorDevice, Unit> m_updateArtNetDeviceCommand;
    private ReactiveCommand<Unit, Unit> m_updateDmxRepeatRateCommand;
    /// <summary>
    /// Filled from a device object that CreateDeviceWithDefaultConfig returns. The reset-to-default
    /// commands only read it, and the default LED colour and fade-type texts are derived from it.
    /// </summary>
    private readonly IRalbenorDeviceConfigurationViewModel m_defaultConfig;
    /// <summary>
    /// Holds the values the user edits. Queries write into it, SetConfigAsync copies it onto the
    /// device, and most subscriptions in SubscribeConfigChanges watch it.
    /// </summary>
    private readonly IRalbenorDeviceConfigurationViewModel m_workingConfig;
    /// <summary>
    /// Used both as the first wait and as the length of each stall check in UpdateFirmwareAsync.
    /// For example, a BootStateTimeout of 5 s gives 5000 + 100 = 5100 ms.
    /// </summary>
    private readonly int m_firmwareUpdateTimeout = (int)RalbenorDevice.BootStateTimeout.TotalMilliseconds +
                                                   c_timesOutputIsUsedForBootingPlusAddedDelay;

    /// <summary>
    /// LedFadeSpeed range offered to the view is fixed at 0 to 27; unlike the DMX limits it never
    /// changes after construction.
    /// </summary>
    private readonly byte                              m_ledFadeSpeedMax = 27;
    private          byte                              m_dmxRepeatRateMin;
    private          ReadOnlyCollection<string>        m_portAssignmentTypes;
    private          ReadOnlyObservableCollection<string>     m_ralbenorLedFadeTypes;
    private readonly byte                              m_ledFadeSpeedMin = 0;
    private          ushort                            m_dmxOutputBreakTimeMin;
    private          ushort                            m_dmxOutputBreakTimeMax;
    private          ushort                            m_dmxMabTimeMin;
    private          ushort                            m_dmxMabTimeMax;
    private          ReadOnlyObservableCollection<string>     m_ralbenorLedColourNames;
    private readonly IFirmwareSelectorViewModel        m_firmwareSelectorViewModel;
    private          bool                              m_isLedColorSelectorVisible;
    private          byte                              m_dmxRepeatRateMax;
    private          string                            m_firmwareId;
    private          string                            m_firmwareVersion;
    private          string                            m_bootId;
    private          string                            m_bootIdVersion;
    private          string                            m_currentIp;
    private          string                            m_currentGateway;
    private          string                            m_macAddress;
    private          string                            m_linkSpeed;
    private          string                            m_eth3V3ReadingMillivolts;
    private          string                            m_vBusReadingMillivolts;
    private          string                            m_vUsbReadingMillivolts;
    private          string                            m_vUsb3v3ReadingMillivolts;
    private          ushort                            m_rxMsgFramingErrors;
    private          bool                              m_isQueryHwInfo;
    private          bool                              m_isQueryConfig;
    private          bool                              m_isSettingConfig;
    private          bool                              m_isFactoryResetting;
    private          bool                              m_isBusy;
    private          string                            m_ralbenorLedFadeTypeDefault;
    private          string                            m_ralbenorLedColorDefault;
    /// <summary>
    /// Written by the failure handler on the UI thread and read by UpdateFirmwareAsync, whose code
    /// after an await can continue on a pool thread because of ConfigureAwait(false). The volatile
    /// keyword keeps that read from using a stale value.
    /// </summary>
    private volatile bool                              m_firmwareUpdateFailed;
    /// <summary>
    /// Private read-only accessors for the injected and created collaborators; the rest of the
    /// class goes through these rather than the fields.
    /// </summary>
    private IOutputService OutputService
    {
        get { return m_outputService; }
    }

    private OutputConfig Config
    {
        get { return m_config; }
    }

    private IOutputDeviceClassificator OutputDeviceClassificator
    {
        get { return m_outputDeviceClassificator; }
    }

    private IRalbenorLogger Logger
    {
        get { return m_logger; }
    }

    private IRalbenorDevice Device
    {
        get { return m_ralbenorDevice; }
    }

    private IRalbenorDeviceAssistant RalbenorDeviceAssistant
    {
        get { return m_ralbenorDeviceAssistant; }
    }

    private IOutputDeviceChecker OutputDeviceChecker
    {
        get { return m_outputDeviceChecker; }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// Constructor of the <see cref="RalbenorDeviceConfiguratorDialogViewModel"/>.
    /// </summary>
    /// <param name="fabric">
    /// Fabric to get needed services from.
    /// </param>
    /// <param name="outputService">
    /// OutputService this ViewModel will use.
    /// </param>
    /// <param name="config">
    /// Configuration of device to use.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// argument is null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Device is not RALBENOR device.
    /// </exception>
    public RalbenorDeviceConfiguratorDialogViewModel(IFabric fabric, IOutputService outputService, OutputConfig config)
        : base(fabric)
    {
        // Both arguments are checked here because the classification a few lines below reads
        // config and the device is built from outputService.
        m_outputService = outputService ?? throw new ArgumentNullException(nameof(outputService));
        m_config        = config ?? throw new ArgumentNullException(nameof(config));
        // The checker and the classificator are fetched before the RALBENOR check because the
        // check needs the classificator.
        m_outputDeviceChecker       = Fabric.GetOutputDeviceChecker();
        m_outputDeviceClassificator = Fabric.GetOutputDeviceClassificator();
        // Only RALBENOR devices are accepted; the check uses the config before any device object is
        // created from it.
        if (!OutputDeviceClassificator.IsRalbenorDevice(Config))
        {
            throw new ArgumentException("Device " + config.DeviceName + " is not an RALBENOR device.",
                nameof(config));
        }

        // The remaining services and the device object are only created once the classification
        // has passed, so a rejected config creates no device.
        m_logger                    = Fabric.GetRalbenorLogger(this);
        m_ralbenorDevice                 = OutputDeviceClassificator.CreateRalbenorDevice(OutputService, Config);
        m_ralbenorDeviceAssistant        = Fabric.GetRalbenorDeviceAssistant();
        // UpdateFirmwareAsync is handed to the selector as its callback; the selector decides when
        // an upload runs, and this class only performs it.
        m_firmwareSelectorViewModel = Fabric.GetFirmwareSelectorViewModel(UpdateFirmwareAsync);
        // Must follow the selector's creation, because it adds the firmware entries to that
        // selector.
        InitializeFirmwares();
        // Two separate instances: one holds defaults and one holds the user's edits, so editing
        // never changes the default values shown next to the inputs.
        m_defaultConfig             = Fabric.GetRalbenorDeviceConfigurationViewModel();
        m_workingConfig             = Fabric.GetRalbenorDeviceConfigurationViewModel();
        // Must run before the subscriptions, because SubscribeConfigChanges indexes
        // RalbenorLedColourNames and RalbenorLedFadeTypes and WhenAnyValue delivers the current
        // values as soon as it subscribes.
        InitializeLimits();
        // Commands must exist before the Subscribe… methods run. Those subscriptions execute
        // UpdateDmxRepeatRateCommand and CalculateLedColorVisibleCommand at once with the current
        // values, and SubscribeFirmwareEvents refers to QueryHwInfoCommand.
        CreateCommands();
        SubscribeFirmwareEvents();
        SubscribeBusyState();
        SubscribeConfigChanges();
        // Started without awaiting, so the constructor returns before the device answers. The
        // hardware query then leads to the config query, the information and config fills, and the
        // Art-Net update.
        Fabric.ExecuteCommandAsync(QueryHwInfoCommand, Unit.Default);
        // Fills DefaultConfig from a default-config device object through the subscription in
        // CreateGetRalbenorDeviceWithDefaultConfigCommand.
        Fabric.ExecuteCommandAsync(GetRalbenorDeviceWithDefaultConfigCommand, Unit.Default);
    }

    private void InitializeFirmwares()
    {
        // Only one firmware is offered for selection, taken from the resources together with its
        // version text.
        var firmwareDescriptions = new List<IFirmwareDescription>
        {
            new ResourceFirmwareDescription(Res.CurrentRalbenorVersionFirmware, Res.CurrentRalbenorVersion),
        };

        FirmwareSelectorViewModel.AddFirmwaresForSelection(firmwareDescriptions);
    }

    /// <summary>
    /// Builds the localized lists first, then the numeric limits; the lists are needed by the index
    /// lookups in SubscribeConfigChanges.
    /// </summary>
    private void InitializeLimits()
    {
        InitializeRalbenorLedColourNames();
        InitializeRalbenorLedFadeTypes();
        InitializePortAssignmentTypes();

        // DmxRepeatRateMax starts at 255 but is replaced by UpdateDmxRepeatRate as soon as the MAB
        // or break time subscription fires, which happens right when that subscription is made.
        DmxRepeatRateMin        = 0;
        // Fixed lower bounds for the break time and MAB time inputs; the upper bounds both come
        // from c_dmxTimeMax.
        DmxOutputBreakTimeMin   = 87;
        DmxMabTimeMin           = 65;
        DmxRepeatRateMax        = 255;
        DmxOutputBreakTimeMax   = c_dmxTimeMax;
        DmxMabTimeMax           = c_dmxTimeMax;
    }


    /// <summary>
    /// Turns the device's three firmware events into updates of the selector's progress and of the
    /// dialog message. It also makes each completed selector update start a fresh hardware query.
    /// </summary>
    private void SubscribeFirmwareEvents()
    {
        // Like the progress and success handlers below, this handler runs on the UI thread.
        Observable.FromEventPattern<EventHandler<Exception>, Exception>(
                       handler => Device.FirmwareUpdateFailed += handler,
                       handler => Device.FirmwareUpdateFailed -= handler)
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .Subscribe(
                       a =>
                       {
                           var exception = a.EventArgs;
                           Logger.LogException(exception);

                           // A boot timeout logs an extra localized info line on top of the
                           // exception already logged above.
                           if (exception is Output.Exceptions.BootTimeoutException)
                           {
                               var errorMessage =  LocalizationStrings[RalbenorDeviceConfiguratorDialogViewModelStringIds
                                                                        .FirmwareUpdateFailedControlToRalbenorLaunched];
                               Logger.LogInfo(errorMessage);
                           }

                           // Read by UpdateFirmwareAsync at its end, so any failure event during
                           // an upload makes that method return false.
                           m_firmwareUpdateFailed = true;
                           // Sets the same progress value that the success handler uses, so the
                           // wait loop in UpdateFirmwareAsync ends on failure too.
                           // m_firmwareUpdateFailed is what tells the two outcomes apart.
                           FirmwareSelectorViewModel.UpdatingFirmwareProgress = 58;
                       }
                   )
                  .AddToCompositeDisposable(Disposables);

        Observable.FromEventPattern<EventHandler<FirmwareCompletion>, FirmwareCompletion>(
                       handler => Device.FirmwareUpdateInProgress += handler,
                       handler => Device.FirmwareUpdateInProgress -= handler)
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .Subscribe(
                       a =>
                       {
                           // Forwards each progress report from the device. UpdateFirmwareAsync
                           // compares these values between its wait steps to detect a stall.
                           FirmwareSelectorViewModel.UpdatingFirmwareProgress =
                               a.EventArgs.Percentage;
                       }
                   )
                  .AddToCompositeDisposable(Disposables);

        Observable.FromEventPattern(
                       handler => Device.FirmwareUpdateSucceeded += handler,
                       handler => Device.FirmwareUpdateSucceeded -= handler)
                  .ObserveOn(RxApp.MainThreadScheduler)
                  .Subscribe(
                       _ =>
                       {
                           // Reaching this value ends the wait loop in UpdateFirmwareAsync.
                           // Because the failure flag stays false, that method then returns true.
                           FirmwareSelectorViewModel.UpdatingFirmwareProgress = 58;
                           Message                                            = LocalizationStrings[
                               RalbenorDeviceConfiguratorDialogViewModelStringIds.FirmwareUpdateSucceeded];
                       }
                   )
                  .AddToCompositeDisposable(Disposables);

        // Every result of the selector's update command starts a new hardware query, so firmware
        // ID and version on screen are read again after an upload.
        FirmwareSelectorViewModel.UpdateFirmwareCommand
                                 .Subscribe(_ =>
                                  {
                                      Fabric.ExecuteCommandAsync(QueryHwInfoCommand, Unit.Default);
                                  })
                                 .AddToCompositeDisposable(Disposables);
    }


    private void InitializeRalbenorLedColourNames()
    {
        // takeLastCount 0 keeps every name of the colour enum; list positions are the indexes
        // stored in RalbenorLedColourIndex.
        RalbenorLedColourNames = CreateLocalizedEnumNames<RalbenorLedColourListOrder>(Res.Color, 0);
    }

    private void InitializeRalbenorLedFadeTypes()
    {
        // All fade-type names are kept; positions in this list are the values of
        // RalbenorLedFadeTypeIndex.
        RalbenorLedFadeTypes = CreateLocalizedEnumNames<DeviceApi.LED_FADE_TYPE>(Res.Transition, 0);
    }

    private void InitializePortAssignmentTypes()
    {
        // Passing 1 drops the last enum name, so the port mode list offers one entry fewer than
        // the enum has.
        PortAssignmentTypes = CreateLocalizedEnumNames<DeviceApi.PORT_ASSIGNMENT>(Res.Port_mode, 1);
    }

    /// <summary>
    /// Builds a read-only list of display texts, one per enum name in the order Enum.GetNames
    /// returns. That order is by underlying value, so a position in the list matches an index in
    /// the config. Each name gets the prefix and is then looked up as a localization key. If no
    /// translation exists, the key itself is used.
    /// </summary>
    private ReadOnlyObservableCollection<string> CreateLocalizedEnumNames<TEnum>(string namePrefix, int takeLastCount = 0)
        where TEnum : Enum
    {
        var enumValues = Enum.GetNames(typeof(TEnum));
        var length     = enumValues.Length;

        // Example: names A, B and C with prefix "Color" and takeLastCount 1 give the keys "ColorA"
        // and "ColorB", which are then localized. If takeLastCount is larger than the count, Take
        // gets a negative number and the list is empty.
        return new ReadOnlyObservableCollection<string>(
            new ObservableCollection<string>(
                enumValues.Take(length - takeLastCount).ToArray().Select(s => namePrefix + s).Select(
                    FindLocalizedStringOrReturnTheKey))
        );
    }


    private void SubscribeConfigChanges()
    {
        // The selector's messages are mirrored into this dialog's Message, so the view shows only
        // one message area.
        this.WhenAnyValue(v => v.FirmwareSelectorViewModel.Message)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(s => { Message = s; })
            .AddToCompositeDisposable(Disposables);

        // DhcpEnabled and DhcpServerEnabled cannot both be on: switching one on switches the other
        // off. The Where filter ignores false values, so switching one off leaves the other as it
        // is, and the resulting false on the other side does not trigger a reaction back.
        this.WhenAnyValue(v => v.WorkingConfig.DhcpEnabled)
            .Where(enabled => enabled)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(
                 enabled =>
                 {
                     WorkingConfig.DhcpServerEnabled = !enabled;
                 }
             )
            .AddToCompositeDisposable(Disposables);

        this.WhenAnyValue(v => v.WorkingConfig.DhcpServerEnabled)
            .Where(enabled => enabled)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(
                 enabled =>
                 {
                     WorkingConfig.DhcpEnabled = !enabled;
                 }
             )
            .AddToCompositeDisposable(Disposables);

        // The colour index and the colour value are kept in step in both directions through the
        // assistant's conversions, so the view can bind either one.
        this.WhenAnyValue(v => v.WorkingConfig.RalbenorLedColourIndex)
            .Select(index => RalbenorDeviceAssistant.ConvertIndexToColor((RalbenorLedColourListOrder)index))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(color => { WorkingConfig.RalbenorLedColor = color; })
            .AddToCompositeDisposable(Disposables);

        this.WhenAnyValue(v => v.WorkingConfig.RalbenorLedColor)
            .Select(color => RalbenorDeviceAssistant.ConvertColorToIndex(color))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(index => { WorkingConfig.RalbenorLedColourIndex = (int)index; })
            .AddToCompositeDisposable(Disposables);

        // The default index is used directly as a position in RalbenorLedColourNames to show the
        // default colour's name; it has to lie within that list.
        this.WhenAnyValue(v => v.DefaultConfig.RalbenorLedColourIndex)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(index => { RalbenorLedColorDefault = RalbenorLedColourNames[index]; })
            .AddToCompositeDisposable(Disposables);

        // The same lookup is done for the default fade type, using RalbenorLedFadeTypes.
        this.WhenAnyValue(v => v.DefaultConfig.RalbenorLedFadeTypeIndex)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(index => { RalbenorLedFadeTypeDefault = RalbenorLedFadeTypes[index]; })
            .AddToCompositeDisposable(Disposables);

        // A change of either the MAB time or the break time recalculates the repeat-rate maximum.
        // There is no ObserveOn here, so the command runs on whatever thread raised the change.
        this.WhenAnyValue(v => v.WorkingConfig.DmxMabTime,
                 v => v.WorkingConfig.DmxOutputBreakTime)
            .Subscribe(
                 _ =>
                 {
                     Fabric.ExecuteCommand(UpdateDmxRepeatRateCommand, Unit.Default);
                 }
             )
            .AddToCompositeDisposable(Disposables);

        // Each fade-type change decides whether the LED colour selector is shown; the result
        // arrives through the subscription in CreateCalculateLedColorVisibleCommand.
        this.WhenAnyValue(v => v.WorkingConfig.RalbenorLedFadeTypeIndex)
            .Subscribe(
                 v =>
                 {
                     Fabric.ExecuteCommand(CalculateLedColorVisibleCommand, v);
                 }
             )
            .AddToCompositeDisposable(Disposables);
    }

    private void SubscribeBusyState()
    {
        // IsBusy is true while any of the five operations runs. For example, a running config
        // query alone is enough, and it turns false only when all five flags are false again.
        this.WhenAnyValue(v => v.IsQueryHwInfo,
                 v => v.IsQueryConfig,
                 v => v.IsSettingConfig,
                 v => v.FirmwareSelectorViewModel.IsUpdatingFirmware,
                 v => v.IsFactoryResetting,
                 (isQueryHwInfo, isQueryConfig, isSettingConfig, isUpdatingFirmware, isFactoryResetting) =>
                     isQueryHwInfo || isQueryConfig || isSettingConfig || isUpdatingFirmware || isFactoryResetting)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(v => { IsBusy = v; })
            .AddToCompositeDisposable(Disposables);
    }


    /// <summary>
    /// Wraps CalculateLedColorVisible in a command so that its result reaches the view through an
    /// observable on the UI thread.
    /// </summary>
    private void CreateCalculateLedColorVisibleCommand()
    {
        CalculateLedColorVisibleCommand = ReactiveCommand.Create<int, bool>(CalculateLedColorVisible);

        CalculateLedColorVisibleCommand.ThrownExceptions
                                       .Subscribe(e => Logger.LogException(e))
                                       .AddToCompositeDisposable(Disposables);

        // Command results are moved to the UI thread before IsLedColorSelectorVisible is set,
        // because that property raises change notifications for the view.
        CalculateLedColorVisibleCommand.ObserveOn(RxApp.MainThreadScheduler)
                                       .Subscribe(v =>
                                        {
                                            IsLedColorSelectorVisible = v;
                                        })
                                       .AddToCompositeDisposable(Disposables);
    }

    private void CreateUpdateDmxRepeatRateCommand()
    {
        UpdateDmxRepeatRateCommand =
            ReactiveCommand.Create(UpdateDmxRepeatRate);
        UpdateDmxRepeatRateCommand.ThrownExceptions
                                  .Subscribe(e => Logger.LogException(e))
                                  .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// The reset runs on the device. While it runs, IsFactoryResetting keeps IsBusy on, and
    /// failures are only logged.
    /// </summary>
    private void CreateFactoryResetCommand()
    {
        FactoryResetCommand = ReactiveCommand.CreateFromTask<Unit>(FactoryResetAsync);
        FactoryResetCommand.ThrownExceptions
                           .Subscribe(e => Logger.LogException(e))
                           .AddToCompositeDisposable(Disposables);
        FactoryResetCommand.IsExecuting
                           .Subscribe(v => IsFactoryResetting = v)
                           .AddToCompositeDisposable(Disposables);
        // The command only produces a value when the reset succeeds, so the hardware is queried
        // again only after a successful reset.
        FactoryResetCommand.Subscribe(_ => Fabric.ExecuteCommandAsync(QueryHwInfoCommand, Unit.Default))
                           .AddToCompositeDisposable(Disposables);
    }

    private void CreateSetConfigCommand()
    {
        // Every property change on WorkingConfig asks the assistant whether the working values
        // differ from the device, which decides whether writing is allowed.
        var configChanged = Observable
                           .FromEventPattern<PropertyChangedEventArgs>(WorkingConfig,
                                nameof(INotifyPropertyChanged.PropertyChanged))
                           .Select(_ => RalbenorDeviceAssistant.ConfigParametersChanged(Device, WorkingConfig));

        // The IP addresses live on nested view models, so they are watched through WhenAnyValue
        // paths instead of the WorkingConfig PropertyChanged event. WhenAnyValue also produces an
        // initial value, which gives canSetConfig a first value before any edit.
        var ipAddressesChanged = this
               .WhenAnyValue(v => v.WorkingConfig.StaticIpViewModel.IpAddress,
                    v => v.WorkingConfig.StaticNetmaskViewModel.IpAddress,
                    v => v.WorkingConfig.StaticGatewayViewModel.IpAddress,
                    (_, _, _) => RalbenorDeviceAssistant.ConfigParametersChanged(Device, WorkingConfig));

        var isBusy = this
               .WhenAnyValue(v => v.IsBusy);

        // Writing is allowed only when something differs and nothing is busy. CombineLatest waits
        // for both sides to have a value. Because IsBusy includes IsSettingConfig, the command
        // disables itself while it runs.
        var canSetConfig = Observable
               .Merge(configChanged, ipAddressesChanged)
               .CombineLatest(isBusy, (changed, busy) => changed && !busy);

        // SetConfigAsync receives the cancellation token from ReactiveUI; the command's Unit input
        // is not used.
        SetConfigCommand = ReactiveCommand.CreateFromTask<Unit>(SetConfigAsync, canSetConfig);

        SetConfigCommand.ThrownExceptions
                        .Subscribe(e => Logger.LogException(e))
                        .AddToCompositeDisposable(Disposables);

        SetConfigCommand.IsExecuting
                        .Subscribe(v =>
                         {
                             IsSettingConfig = v;
                         })
                        .AddToCompositeDisposable(Disposables);

        // After a successful write the hardware and then the config are read again, so the working
        // values show what the device actually stored.
        SetConfigCommand.Subscribe(_ => Fabric.ExecuteCommandAsync(QueryHwInfoCommand, Unit.Default))
                        .AddToCompositeDisposable(Disposables);
    }

    private void CreateFillConfigPropertiesFromDeviceCommand()
    {
        FillConfigPropertiesFromDeviceCommand = ReactiveCommand.Create<IRalbenorDevice>(FillConfigPropertiesFromDevice);

        FillConfigPropertiesFromDeviceCommand.ThrownExceptions
                                             .Subscribe(exception => { Logger.LogException(exception); })
                                             .AddToCompositeDisposable(Disposables);
    }

    private void CreateFillInformationPropertiesFromDeviceCommand()
    {
        FillInformationPropertiesFromDeviceCommand =
            ReactiveCommand.Create<IRalbenorDevice>(FillInformationPropertiesFromDevice);

        FillInformationPropertiesFromDeviceCommand.ThrownExceptions
                                                  .Subscribe(e => Logger.LogException(e))
                                                  .AddToCompositeDisposable(Disposables);
    }

    private void CreateQueryHwInfoCommand()
    {
        // Produces the dialog's own device object once its hardware information has been read.
        QueryHwInfoCommand = ReactiveCommand.CreateFromTask<IRalbenorDevice>(QueryHwInfoAsync);
        QueryHwInfoCommand.ThrownExceptions
                          .Subscribe(e => Logger.LogException(e))
                          .AddToCompositeDisposable(Disposables);

        // The queried device goes straight into the config query. This subscription has no
        // ObserveOn because the config query is asynchronous.
        QueryHwInfoCommand
               .Subscribe(e => Fabric.ExecuteCommand(QueryConfigCommand, e))
               .AddToCompositeDisposable(Disposables);

        // Copies the information fields on the UI thread, since those properties raise change
        // notifications.
        QueryHwInfoCommand.ObserveOn(RxApp.MainThreadScheduler)
                          .Subscribe(e => Fabric.ExecuteCommand(FillInformationPropertiesFromDeviceCommand, e))
                          .AddToCompositeDisposable(Disposables);

        QueryHwInfoCommand.IsExecuting
                          .Subscribe(v => IsQueryHwInfo = v)
                          .AddToCompositeDisposable(Disposables);
    }

    private void CreateQueryConfigCommand()
    {
        // Passes the device through, so the fill and Art-Net subscribers both get the instance
        // whose config was just read.
        QueryConfigCommand = ReactiveCommand.CreateFromTask<IRalbenorDevice, IRalbenorDevice>(QueryConfigAsync);
        QueryConfigCommand.ThrownExceptions
                          .Subscribe(e => Logger.LogException(e))
                          .AddToCompositeDisposable(Disposables);

        // The working config is filled on the UI thread from the freshly read device.
        QueryConfigCommand
               .ObserveOn(RxApp.MainThreadScheduler)
               .Subscribe(e => Fabric.ExecuteCommand(FillConfigPropertiesFromDeviceCommand, e))
               .AddToCompositeDisposable(Disposables);

        QueryConfigCommand.IsExecuting
                          .Subscribe(v => IsQueryConfig = v)
                          .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Builds a separate device object with default values and copies its configuration into
    /// DefaultConfig on the UI thread.
    /// </summary>
    private void CreateGetRalbenorDeviceWithDefaultConfigCommand()
    {
        GetRalbenorDeviceWithDefaultConfigCommand =
            ReactiveCommand.Create<Unit, IRalbenorDevice>(GetRalbenorDeviceWithDefaultConfig);
        GetRalbenorDeviceWithDefaultConfigCommand
               .ObserveOn(RxApp.MainThreadScheduler)
               .Subscribe(e => RalbenorDeviceAssistant.SetConfigParametersToViewModel(e, DefaultConfig))
               .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Every config query result also refreshes the Art-Net configs that use the device, alongside
    /// the fill of the working config.
    /// </summary>
    private void CreateUpdateArtNetDeviceCommand()
    {
        UpdateArtNetDeviceCommand = ReactiveCommand.Create<IRalbenorDevice>(UpdateArtNetDevice);
        UpdateArtNetDeviceCommand.ThrownExceptions.Subscribe(e => Logger.LogException(e));

        // Subscribes to QueryConfigCommand, so that command has to be created first;
        // CreateCommands calls CreateQueryConfigCommand before this method.
        QueryConfigCommand
               .Subscribe(e => Fabric.ExecuteCommand(UpdateArtNetDeviceCommand, e))
               .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Order matters where one command's setup subscribes to another: CreateQueryConfigCommand
    /// comes before CreateUpdateArtNetDeviceCommand, which subscribes to it.
    /// CreateQueryHwInfoCommand refers to other commands only inside lambdas, which run later.
    /// </summary>
    private void CreateCommands()
    {
        CreateCalculateLedColorVisibleCommand();
        CreateFactoryResetCommand();
        CreateFillConfigPropertiesFromDeviceCommand();
        CreateFillInformationPropertiesFromDeviceCommand();
        CreateGetRalbenorDeviceWithDefaultConfigCommand();
        CreateSetConfigCommand();
        CreateQueryConfigCommand();
        CreateQueryHwInfoCommand();
        CreateUpdateArtNetDeviceCommand();
        CreateUpdateDmxRepeatRateCommand();
        SetDefaultDhcpEnabledCommandConstructor();
        SetDefaultDmxMabTimeCommandConstructor();
        SetDefaultDmxOutputBreakTimeCommandConstructor();
        SetDefaultDmxRepeatRateCommandConstructor();
        SetDefaultRalbenorLedColorIndexCommandConstructor();
        SetDefaultRalbenorLedFadeTypeIndexCommandConstructor();
        SetDefaultFootswitchEnabledCommandConstructor();
        SetDefaultFootswitchInvertedCommandConstructor();
        SetDefaultLedFadeSpeedCommandConstructor();
        SetDefaultStaticGatewayCommandConstructor();
        SetDefaultStaticIpCommandConstructor();
        SetDefaultStaticNetmaskCommandConstructor();
    }

    #endregion

    #region Properties

    /// <summary>
    /// ReadOnly configuration of the RalbenorDevice.
    /// </summary>
    public IRalbenorDeviceConfigurationViewModel DefaultConfig
    {
        get { return m_defaultConfig; }
    }

    /// <summary>
    /// Working configuration of the RalbenorDevice.
    /// </summary>
    public IRalbenorDeviceConfigurationViewModel WorkingConfig
    {
        get { return m_workingConfig; }
    }

    /// <summary>
    /// Should the led color selector be visible.
    /// </summary>
    public bool IsLedColorSelectorVisible
    {
        get { return m_isLedColorSelectorVisible; }

        // Raises change notifications because this value changes at runtime as the fade type
        // changes.
        private set { this.RaiseAndSetIfChanged(ref m_isLedColorSelectorVisible, value); }
    }

    /// <summary>
    /// DmxRepeatRate minimum value.
    /// </summary>
    public byte DmxRepeatRateMin
    {
        get { return m_dmxRepeatRateMin; }
        // Plain setter without notification: the DMX limits other than the repeat-rate maximum,
        // and the lists, are set only during construction.
        private set { m_dmxRepeatRateMin = value; }
    }

    /// <summary>
    /// DmxRepeatRate maximum value.
    /// </summary>
    public byte DmxRepeatRateMax
    {
        get { return m_dmxRepeatRateMax; }

        // Unlike the other limits this one notifies the view, because UpdateDmxRepeatRate changes
        // it whenever the MAB or break time changes.
        private set { this.RaiseAndSetIfChanged(ref m_dmxRepeatRateMax, value); }
    }

    /// <summary>
    /// List of possible PortAssignmentTypes.
    /// </summary>
    public ReadOnlyCollection<string> PortAssignmentTypes
    {
        get { return m_portAssignmentTypes; }
        private set { m_portAssignmentTypes = value; }
    }

    /// <summary>
    /// List of possible RalbenorLedFadeTypes.
    /// </summary>
    public ReadOnlyObservableCollection<string> RalbenorLedFadeTypes
    {
        get { return m_ralbenorLedFadeTypes; }
        private set { m_ralbenorLedFadeTypes = value; }
    }

    /// <summary>
    /// LedFadeSpeed minimum value.
    /// </summary>
    public byte LedFadeSpeedMin
    {
        get { return m_ledFadeSpeedMin; }
    }

    /// <summary>
    /// LedFadeSpeed maximum value.
    /// </summary>
    public byte LedFadeSpeedMax
    {
        get { return m_ledFadeSpeedMax; }
    }

    /// <summary>
    /// DmxOutputBreakTime minimum value.
    /// </summary>
    public ushort DmxOutputBreakTimeMin
    {
        get { return m_dmxOutputBreakTimeMin; }
        private set { m_dmxOutputBreakTimeMin = value; }
    }

    /// <summary>
    /// DmxOutputBreakTime maximum value.
    /// </summary>
    public ushort DmxOutputBreakTimeMax
    {
        get { return m_dmxOutputBreakTimeMax; }
        private set { m_dmxOutputBreakTimeMax = value; }
    }

    /// <summary>
    /// DmxMabTime minimum value.
    /// </summary>
    public ushort DmxMabTimeMin
    {
        get { return m_dmxMabTimeMin; }
        private set { m_dmxMabTimeMin = value; }
    }

    /// <summary>
    /// DmxMabTime maximum value.
    /// </summary>
    public ushort DmxMabTimeMax
    {
        get { return m_dmxMabTimeMax; }
        private set { m_dmxMabTimeMax = value; }
    }

    /// <summary>
    /// FirmwareId of selected device.
    /// </summary>
    public string FirmwareId
    {
        get { return m_firmwareId; }

        private set { this.RaiseAndSetIfChanged(ref m_firmwareId, value); }
    }

    /// <summary>
    /// FirmwareVersion of selected device.
    /// </summary>
    public string FirmwareVersion
    {
        get { return m_firmwareVersion; }

        private set { this.RaiseAndSetIfChanged(ref m_firmwareVersion, value); }
    }

    /// <summary>
    /// BootId of selected device.
    /// </summary>
    public string BootId
    {
        get { return m_bootId; }

        set { this.RaiseAndSetIfChanged(ref m_bootId, value); }
    }

    /// <summary>
    /// BootIdVersion of selected device.
    /// </summary>
    public string BootIdVersion
    {
        get { return m_bootIdVersion; }

        private set { this.RaiseAndSetIfChanged(ref m_bootIdVersion, value); }
    }

    /// <summary>
    /// CurrentIp of selected device.
    /// </summary>
    public string CurrentIp
    {
        get { return m_currentIp; }

        private set { this.RaiseAndSetIfChanged(ref m_currentIp, value); }
    }

    /// <summary>
    /// CurrentGateway of selected device.
    /// </summary>
    public string CurrentGateway
    {
        get { return m_currentGateway; }

        private set { this.RaiseAndSetIfChanged(ref m_currentGateway, value); }
    }

    /// <summary>
    /// MacAddress of selected device.
    /// </summary>
    public string MacAddress
    {
        get { return m_macAddress; }

        private set { this.RaiseAndSetIfChanged(ref m_macAddress, value); }
    }

    /// <summary>
    /// LinkSpeed of selected device.
    /// </summary>
    public string LinkSpeed
    {
        get { return m_linkSpeed; }

        private set { this.RaiseAndSetIfChanged(ref m_linkSpeed, value); }
    }

    /// <summary>
    /// Eth3V3ReadingMillivolts of selected device.
    /// </summary>
    public string Eth3V3ReadingMillivolts
    {
        get { return m_eth3V3ReadingMillivolts; }

        private set { this.RaiseAndSetIfChanged(ref m_eth3V3ReadingMillivolts, value); }
    }

    /// <summary>
    /// VBusReadingMillivolts of selected device.
    /// </summary>
    public string VBusReadingMillivolts
    {
        get { return m_vBusReadingMillivolts; }

        private set { this.RaiseAndSetIfChanged(ref m_vBusReadingMillivolts, value); }
    }

    /// <summary>
    /// VUsbReadingMillivolts of selected device.
    /// </summary>
    public string VUsbReadingMillivolts
    {
        get { return m_vUsbReadingMillivolts; }

        private set { this.RaiseAndSetIfChanged(ref m_vUsbReadingMillivolts, value); }
    }

    /// <summary>
    /// VUsb3v3ReadingMillivolts of selected device.
    /// </summary>
    public string VUsb3v3ReadingMillivolts
    {
        get { return m_vUsb3v3ReadingMillivolts; }

        private set { this.RaiseAndSetIfChanged(ref m_vUsb3v3ReadingMillivolts, value); }
    }

    /// <summary>
    /// RxMsgFramingErrors of selected device.
    /// </summary>
    public ushort RxMsgFramingErrors
    {
        get { return m_rxMsgFramingErrors; }

        private set { this.RaiseAndSetIfChanged(ref m_rxMsgFramingErrors, value); }
    }

    /// <summary>
    /// List of possible RalbenorLedColourListOrders.
    /// </summary>
    public ReadOnlyObservableCollection<string> RalbenorLedColourNames
    {
        get { return m_ralbenorLedColourNames; }
        private set { m_ralbenorLedColourNames = value; }
    }

    /// <summary>
    /// Is QueryHwInfo currently in progress.
    /// </summary>
    public bool IsQueryHwInfo
    {
        get { return m_isQueryHwInfo; }

        private set { this.RaiseAndSetIfChanged(ref m_isQueryHwInfo, value); }
    }

    /// <summary>
    /// Is QueryConfig currently in progress.
    /// </summary>
    public bool IsQueryConfig
    {
        get { return m_isQueryConfig; }

        private set { this.RaiseAndSetIfChanged(ref m_isQueryConfig, value); }
    }

    /// <summary>
    /// Is SetConfig currently in progress.
    /// </summary>
    public bool IsSettingConfig
    {
        get { return m_isSettingConfig; }

        private set { this.RaiseAndSetIfChanged(ref m_isSettingConfig, value); }
    }

    /// <summary>
    /// Is FactoryReset currently in progress.
    /// </summary>
    public bool IsFactoryResetting
    {
        get { return m_isFactoryResetting; }

        private set { this.RaiseAndSetIfChanged(ref m_isFactoryResetting, value); }
    }

    /// <summary>
    /// Is any operation in progress.
    /// </summary>
    public bool IsBusy
    {
        get { return m_isBusy; }

        // Set only by the combined subscription in SubscribeBusyState; CreateSetConfigCommand
        // reads it to allow or block writing.
        private set { this.RaiseAndSetIfChanged(ref m_isBusy, value); }
    }

    /// <summary>
    /// ViewModel for firmware selection.
    /// </summary>
    public IFirmwareSelectorViewModel FirmwareSelectorViewModel
    {
        get { return m_firmwareSelectorViewModel; }
    }

    /// <summary>
    /// RalbenorLedFadeType default value.
    /// </summary>
    public string RalbenorLedFadeTypeDefault
    {
        get { return m_ralbenorLedFadeTypeDefault; }

        private set { this.RaiseAndSetIfChanged(ref m_ralbenorLedFadeTypeDefault, value); }
    }

    /// <summary>
    /// RalbenorLedColour default value.
    /// </summary>
    public string RalbenorLedColorDefault
    {
        get { return m_ralbenorLedColorDefault; }

        private set { this.RaiseAndSetIfChanged(ref m_ralbenorLedColorDefault, value); }
    }

    /// <summary>
    /// Command to reset DhcpEnabled to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultDhcpEnabledCommand
    {
        get { return m_setDefaultDhcpEnabledCommand; }
        private set { m_setDefaultDhcpEnabledCommand = value; }
    }

    /// <summary>
    /// Command to reset DmxMabTime to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultDmxMabTimeCommand
    {
        get { return m_setDefaultDmxMabTimeCommand; }
        private set { m_setDefaultDmxMabTimeCommand = value; }
    }

    /// <summary>
    /// Command to reset DmxOutputBreakTime to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultDmxOutputBreakTimeCommand
    {
        get { return m_setDefaultDmxOutputBreakTimeCommand; }
        private set { m_setDefaultDmxOutputBreakTimeCommand = value; }
    }

    /// <summary>
    /// Command to reset DmxRepeatRate to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultDmxRepeatRateCommand
    {
        get { return m_setDefaultDmxRepeatRateCommand; }
        private set { m_setDefaultDmxRepeatRateCommand = value; }
    }

    /// <summary>
    /// Command to reset RalbenorLedColorIndex to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultRalbenorLedColorIndexCommand
    {
        get { return m_setDefaultRalbenorLedColorIndexCommand; }
        private set { m_setDefaultRalbenorLedColorIndexCommand = value; }
    }

    /// <summary>
    /// Command to reset RalbenorLedFadeTypeIndex to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultRalbenorLedFadeTypeIndexCommand
    {
        get { return m_setDefaultRalbenorLedFadeTypeIndexCommand; }
        private set { m_setDefaultRalbenorLedFadeTypeIndexCommand = value; }
    }

    /// <summary>
    /// Command to reset FootswitchEnabled to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultFootswitchEnabledCommand
    {
        get { return m_setDefaultFootswitchEnabledCommand; }
        private set { m_setDefaultFootswitchEnabledCommand = value; }
    }

    /// <summary>
    /// Command to reset FootswitchInverted to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultFootswitchInvertedCommand
    {
        get { return m_setDefaultFootswitchInvertedCommand; }
        private set { m_setDefaultFootswitchInvertedCommand = value; }
    }

    /// <summary>
    /// Command to reset LedFadeSpeed to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultLedFadeSpeedCommand
    {
        get { return m_setDefaultLedFadeSpeedCommand; }
        private set { m_setDefaultLedFadeSpeedCommand = value; }
    }

    /// <summary>
    /// Command to reset StaticGateway to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultStaticGatewayCommand
    {
        get { return m_setDefaultStaticGatewayCommand; }
        private set { m_setDefaultStaticGatewayCommand = value; }
    }

    /// <summary>
    /// Command to reset StaticIp to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultStaticIpCommand
    {
        get { return m_setDefaultStaticIpCommand; }
        private set { m_setDefaultStaticIpCommand = value; }
    }

    /// <summary>
    /// Command to reset StaticNetmask to default.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetDefaultStaticNetmaskCommand
    {
        get { return m_setDefaultStaticNetmaskCommand; }
        private set { m_setDefaultStaticNetmaskCommand = value; }
    }


    /// <summary>
    /// Command to recalculate LedColorVisible.
    /// </summary>
    public ReactiveCommand<int, bool> CalculateLedColorVisibleCommand
    {
        get { return m_calculateLedColorVisibleCommand; }
        private set { m_calculateLedColorVisibleCommand = value; }
    }

    /// <summary>
    /// Command to factory reset the device.
    /// </summary>
    public ReactiveCommand<Unit, Unit> FactoryResetCommand
    {
        get { return m_factoryResetCommand; }
        private set { m_factoryResetCommand = value; }
    }


    /// <summary>
    /// Command to fill the configuration properties from device information.
    /// </summary>
    public ReactiveCommand<IRalbenorDevice, Unit> FillConfigPropertiesFromDeviceCommand
    {
        get { return m_fillConfigPropertiesFromDeviceCommand; }
        private set { m_fillConfigPropertiesFromDeviceCommand = value; }
    }

    /// <summary>
    /// Command to fill the information properties from device information.
    /// </summary>
    public ReactiveCommand<IRalbenorDevice, Unit> FillInformationPropertiesFromDeviceCommand
    {
        get { return m_fillInformationPropertiesFromDeviceCommand; }
        private set { m_fillInformationPropertiesFromDeviceCommand = value; }
    }


    /// <summary>
    /// Command to get te default configuration from an RALBENOR device.
    /// </summary>
    public ReactiveCommand<Unit, IRalbenorDevice> GetRalbenorDeviceWithDefaultConfigCommand
    {
        get { return m_getRalbenorDeviceWithDefaultConfigCommand; }
        private set { m_getRalbenorDeviceWithDefaultConfigCommand = value; }
    }


    /// <summary>
    /// Command to set device configuration.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetConfigCommand
    {
        get { return m_setConfigCommand; }
        private set { m_setConfigCommand = value; }
    }

    /// <summary>
    /// Command to get devices Hardware information.
    /// </summary>
    public ReactiveCommand<Unit, IRalbenorDevice> QueryHwInfoCommand
    {
        get { return m_queryHwInfoCommand; }
        private set { m_queryHwInfoCommand = value; }
    }

    /// <summary>
    /// Command to get device configuration.
    /// </summary>
    public ReactiveCommand<IRalbenorDevice, IRalbenorDevice> QueryConfigCommand
    {
        get { return m_queryConfigCommand; }
        private set { m_queryConfigCommand = value; }
    }

    /// <summary>
    /// Command to update an ArtNetDevice with changed IP from device.
    /// </summary>
    public ReactiveCommand<IRalbenorDevice, Unit> UpdateArtNetDeviceCommand
    {
        get { return m_updateArtNetDeviceCommand; }
        private set { m_updateArtNetDeviceCommand = value; }
    }

    /// <summary>
    /// Command to update DMX Repeat rate limit when the DMX Break/MAB times change.
    /// </summary>
    public ReactiveCommand<Unit, Unit> UpdateDmxRepeatRateCommand
    {
        get { return m_updateDmxRepeatRateCommand; }
        private set { m_updateDmxRepeatRateCommand = value; }
    }

    #endregion

    #region SetDefaultCommands

    /// <summary>
    /// Reset DhcpEnabled to default.
    /// </summary>
    public void SetDefaultDhcpEnabledCommandImplementation()
    {
        // Each of the following reset methods copies one value from DefaultConfig into
        // WorkingConfig. The subscriptions on WorkingConfig then react as they would to a user
        // edit, including the DHCP exclusion.
        WorkingConfig.DhcpEnabled = DefaultConfig.DhcpEnabled;
    }

    /// <summary>
    /// Reset DmxMabTime to default.
    /// </summary>
    public void SetDefaultDmxMabTimeCommandImplementation()
    {
        // Changing the MAB time also starts the repeat-rate recalculation, which can lower
        // DmxRepeatRate.
        WorkingConfig.DmxMabTime = DefaultConfig.DmxMabTime;
    }

    /// <summary>
    /// Reset DmxOutputBreakTime to default.
    /// </summary>
    public void SetDefaultDmxOutputBreakTimeCommandImplementation()
    {
        // As with the MAB time, this can lower DmxRepeatRate through UpdateDmxRepeatRate.
        WorkingConfig.DmxOutputBreakTime = DefaultConfig.DmxOutputBreakTime;
    }

    /// <summary>
    /// Reset DmxRepeatRat to default.
    /// </summary>
    public void SetDefaultDmxRepeatRateCommandImplementation()
    {
        WorkingConfig.DmxRepeatRate = DefaultConfig.DmxRepeatRate;
    }


    /// <summary>
    /// Reset RalbenorLedColorIndex to default.
    /// </summary>
    public void SetDefaultRalbenorLedColorIndexCommandImplementation()
    {
        // Triggers the index-to-colour sync, so RalbenorLedColor follows the default index.
        WorkingConfig.RalbenorLedColourIndex = DefaultConfig.RalbenorLedColourIndex;
    }

    /// <summary>
    /// Reset RalbenorLedFadeTypeIndex to default.
    /// </summary>
    public void SetDefaultRalbenorLedFadeTypeIndexCommandImplementation()
    {
        // Triggers the colour selector visibility check for the default fade type.
        WorkingConfig.RalbenorLedFadeTypeIndex = DefaultConfig.RalbenorLedFadeTypeIndex;
    }

    /// <summary>
    /// Reset FootswitchEnabled to default.
    /// </summary>
    public void SetDefaultFootswitchEnabledCommandImplementation()
    {
        WorkingConfig.FootswitchEnabled = DefaultConfig.FootswitchEnabled;
    }

    /// <summary>
    /// Reset FootswitchInverted to default.
    /// </summary>
    public void SetDefaultFootswitchInvertedCommandImplementation()
    {
        WorkingConfig.FootswitchInverted = DefaultConfig.FootswitchInverted;
    }

    /// <summary>
    /// Reset LedFadeSpeed to default.
    /// </summary>
    public void SetDefaultLedFadeSpeedCommandImplementation()
    {
        WorkingConfig.LedFadeSpeed = DefaultConfig.LedFadeSpeed;
    }

    /// <summary>
    /// Reset StaticGateway to default.
    /// </summary>
    public void SetDefaultStaticGatewayCommandImplementation()
    {
        // The default address is passed to ParseIpAddress on the working view model instead of
        // replacing the view model, so the nested instance watched by CreateSetConfigCommand stays
        // the same.
        var ip = DefaultConfig.StaticGatewayViewModel.IpAddress;
        WorkingConfig.StaticGatewayViewModel.ParseIpAddress(ip);
    }

    /// <summary>
    /// Reset StaticIp to default.
    /// </summary>
    public void SetDefaultStaticIpCommandImplementation()
    {
        var ip = DefaultConfig.StaticIpViewModel.IpAddress;
        WorkingConfig.StaticIpViewModel.ParseIpAddress(ip);
    }

    /// <summary>
    /// Reset StaticNetmask to default.
    /// </summary>
    public void SetDefaultStaticNetmaskCommandImplementation()
    {
        var ip = DefaultConfig.StaticNetmaskViewModel.IpAddress;
        WorkingConfig.StaticNetmaskViewModel.ParseIpAddress(ip);
    }

    /// <summary>
    /// Creates the command to reset DhcpEnabled to default.
    /// </summary>
    public void SetDefaultDhcpEnabledCommandConstructor()
    {
        // Each …CommandConstructor wraps its implementation in a synchronous command with no
        // execute condition; all are called from CreateCommands.
        SetDefaultDhcpEnabledCommand = ReactiveCommand.Create(SetDefaultDhcpEnabledCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset DmxMabTime to default.
    /// </summary>
    public void SetDefaultDmxMabTimeCommandConstructor()
    {
        SetDefaultDmxMabTimeCommand = ReactiveCommand.Create(SetDefaultDmxMabTimeCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset DmxOutputBreakTime to default.
    /// </summary>
    public void SetDefaultDmxOutputBreakTimeCommandConstructor()
    {
        SetDefaultDmxOutputBreakTimeCommand = ReactiveCommand.Create(SetDefaultDmxOutputBreakTimeCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset DmxRepeatRate to default.
    /// </summary>
    public void SetDefaultDmxRepeatRateCommandConstructor()
    {
        SetDefaultDmxRepeatRateCommand = ReactiveCommand.Create(SetDefaultDmxRepeatRateCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset RalbenorLedColorIndex to default.
    /// </summary>
    public void SetDefaultRalbenorLedColorIndexCommandConstructor()
    {
        SetDefaultRalbenorLedColorIndexCommand = ReactiveCommand.Create(SetDefaultRalbenorLedColorIndexCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset RalbenorLedFadeTypeIndex to default.
    /// </summary>
    public void SetDefaultRalbenorLedFadeTypeIndexCommandConstructor()
    {
        SetDefaultRalbenorLedFadeTypeIndexCommand =
            ReactiveCommand.Create(SetDefaultRalbenorLedFadeTypeIndexCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset FootswitchEnabled to default.
    /// </summary>
    public void SetDefaultFootswitchEnabledCommandConstructor()
    {
        SetDefaultFootswitchEnabledCommand = ReactiveCommand.Create(SetDefaultFootswitchEnabledCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset FootswitchInverted to default.
    /// </summary>
    public void SetDefaultFootswitchInvertedCommandConstructor()
    {
        SetDefaultFootswitchInvertedCommand = ReactiveCommand.Create(SetDefaultFootswitchInvertedCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset LedFadeSpeed to default.
    /// </summary>
    public void SetDefaultLedFadeSpeedCommandConstructor()
    {
        SetDefaultLedFadeSpeedCommand = ReactiveCommand.Create(SetDefaultLedFadeSpeedCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset StaticGateway to default.
    /// </summary>
    public void SetDefaultStaticGatewayCommandConstructor()
    {
        SetDefaultStaticGatewayCommand = ReactiveCommand.Create(SetDefaultStaticGatewayCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset StaticIp to default.
    /// </summary>
    public void SetDefaultStaticIpCommandConstructor()
    {
        SetDefaultStaticIpCommand = ReactiveCommand.Create(SetDefaultStaticIpCommandImplementation);
    }

    /// <summary>
    /// Creates the command to reset StaticNetmask to default.
    /// </summary>
    public void SetDefaultStaticNetmaskCommandConstructor()
    {
        SetDefaultStaticNetmaskCommand = ReactiveCommand.Create(SetDefaultStaticNetmaskCommandImplementation);
    }

    #endregion

    #region Commands

    /// <summary>
    /// Asks the assistant for the highest repeat rate the current MAB and break times allow, lowers
    /// the working rate to it when needed, and then publishes the new maximum. Example: a
    /// calculated maximum of 40 with a rate of 44 sets the rate to 40 and DmxRepeatRateMax to 40; a
    /// rate of 30 stays 30.
    /// </summary>
    private void UpdateDmxRepeatRate()
    {
        var calculatedMax = RalbenorDeviceAssistant.CalculateDmxRepeatRateMax(WorkingConfig.DmxMabTime,
            WorkingConfig.DmxOutputBreakTime);
        WorkingConfig.DmxRepeatRate =
            Math.Min(calculatedMax, WorkingConfig.DmxRepeatRate);
        DmxRepeatRateMax = calculatedMax;
    }

    /// <summary>
    /// The cast keeps only the low byte, so 8, 264 and -248 all give 8. Every fade-type index
    /// except those values makes the colour selector visible.
    /// </summary>
    private bool CalculateLedColorVisible(int index)
    {
        var byteColourIndex = (byte)index;
        return byteColourIndex != 8 ? true : false;
    }


    /// <summary>
    /// Returns Unit so the method fits the Unit-result command; the reset is performed by the
    /// device.
    /// </summary>
    private async Task<Unit> FactoryResetAsync(
        CancellationToken cancellationToken)
    {
        await Device.FactoryResetAsync(cancellationToken).ConfigureAwait(false);

        return default;
    }

    /// <summary>
    /// Reads the configuration into the given device object and returns that same object, which the
    /// fill and Art-Net subscribers then read.
    /// </summary>
    private async Task<IRalbenorDevice> QueryConfigAsync(IRalbenorDevice device, CancellationToken cancellationToken)
    {
        Guard.IsNotNull(device, nameof(device));

        await device.QueryConfigAsync(cancellationToken).ConfigureAwait(false);

        return device;
    }


    /// <summary>
    /// The working values are copied onto the device object first, because SetUserConfigAsync sends
    /// what that object holds; swapping the two steps would send the old values.
    /// </summary>
    private async Task<Unit> SetConfigAsync(CancellationToken cancellationToken)
    {
        RalbenorDeviceAssistant.SetConfigParametersToDevice(Device, WorkingConfig);

        await Device.SetUserConfigAsync(cancellationToken).ConfigureAwait(false);

        return default;
    }


    /// <summary>
    /// Gives a separate device object whose configuration holds the defaults; the dialog's own
    /// device is not changed.
    /// </summary>
    private IRalbenorDevice GetRalbenorDeviceWithDefaultConfig(Unit _)
    {
        return Device.CreateDeviceWithDefaultConfig();
    }

    /// <summary>
    /// Every active output config that OutputService finds for the device is updated by the checker
    /// from the device's current data, such as a changed IP.
    /// </summary>
    private void UpdateArtNetDevice(IRalbenorDevice device)
    {
        Guard.IsNotNull(device, nameof(device));

        var configs = OutputService.FindActiveConfigs(device);

        foreach (var config in configs)
        {
            OutputDeviceChecker.UpdateArtNetConfig(config, device);
        }
    }

    private void FillConfigPropertiesFromDevice(IRalbenorDevice device)
    {
        Guard.IsNotNull(device, nameof(device));

        RalbenorDeviceAssistant.SetConfigParametersToViewModel(device, WorkingConfig);

        // Clears the dialog message after each successful config fill, including any message set
        // earlier in the same refresh.
        Message = string.Empty;
    }

    private void FillInformationPropertiesFromDevice(IRalbenorDevice device)
    {
        Guard.IsNotNull(device, nameof(device));

        // Copies the values read by QueryHwInfoAsync into the notifying properties shown in the
        // information section.
        BootId = device.BootId;
        BootIdVersion   = device.BootIdVersion;
        CurrentIp       = device.CurrentIp;
        FirmwareVersion = device.FirmwareVersion;
        FirmwareId      = device.FirmwareId;
        CurrentGateway  = device.CurrentGateway;

        // Reading MacAddress can throw. The error is caught here so the remaining fields are still
        // filled, and a fixed text plus a localized message are shown instead.
        try
        {
            MacAddress = device.MacAddress;
        }
        catch
        {
            MacAddress = "Error getting MAC";
            Message    = LocalizationStrings[RalbenorDeviceConfiguratorDialogViewModelStringIds.ErrorGettingMac];
        }

        // Numeric readings are turned into strings with ToString, which uses the current culture's
        // number format.
        byte linkSpeed = device.LinkSpeed;
        LinkSpeed        = linkSpeed.ToString();
        Eth3V3ReadingMillivolts   = device.Eth3V3ReadingMillivolts.ToString();
        VBusReadingMillivolts     = device.VBusReadingMillivolts.ToString();
        VUsbReadingMillivolts     = device.VUsbReadingMillivolts.ToString();
        VUsb3v3ReadingMillivolts  = device.VUsb3v3ReadingMillivolts.ToString();
        RxMsgFramingErrors        = device.RxMsgFramingErrors;
    }

    /// <summary>
    /// Returns the dialog's own device, so the rest of the chain always works on the same instance
    /// the constructor created.
    /// </summary>
    private async Task<IRalbenorDevice> QueryHwInfoAsync(
        CancellationToken cancellationToken)
    {
        await Device.QueryHwInfoAsync(cancellationToken).ConfigureAwait(false);

        return Device;
    }

    #endregion

    #region Firmware

    /// <summary>
    /// Updates the selected firmware of the device.
    /// Waits until the update is finished or timeout occurs and returns if the update was successful or not. 
    /// </summary>
    /// <param name="firmwareFilePath">
    /// Path of the selected firmware file.
    /// </param>
    /// <param name="cancellationToken">
    /// <see cref="CancellationToken"/> for cancellation.  
    /// </param>
    /// <returns>
    /// <see cref="Task"/> that updates the firmware and returns "true" if successful and "false" if not.
    /// </returns>
    /// <exception cref="TimeoutException">
    /// Timeout for waiting of firmware update completion occurred.
    /// </exception>
    public async Task<bool> UpdateFirmwareAsync(string firmwareFilePath, CancellationToken cancellationToken)
    {
        // Null-forgiving placeholder; it is assigned before any use below.
        Task updateTask = null!;
        int lastPercentage;

        // The flag and the progress are reset before starting, so a leftover terminal value from
        // an earlier upload cannot end the wait loop at once.
        m_firmwareUpdateFailed = false;
        FirmwareSelectorViewModel.UpdatingFirmwareProgress = 0;

        updateTask = Device.UpdateFirmwareAsync(firmwareFilePath, cancellationToken);
        // Waits for the upload or for one timeout period, whichever comes first. Task.WhenAny does
        // not throw, even if the delay is cancelled.
        await Task.WhenAny(updateTask, Task.Delay(m_firmwareUpdateTimeout, cancellationToken))
                  .ConfigureAwait(false);

        // If the upload has not completed successfully by now (still running, faulted or
        // cancelled), it is awaited: a fault or a cancellation is rethrown here, and a running
        // upload is waited for without a further limit.
        if (updateTask.Status != TaskStatus.RanToCompletion)
        {
            await updateTask.ConfigureAwait(false);
        }

        // After the upload task ends, the device events still move the progress to the terminal
        // value. The loop waits in steps of one timeout and throws if the progress did not move
        // during a step. Example: 30 then 45 continues, and 45 then 45 throws.
        lastPercentage = FirmwareSelectorViewModel.UpdatingFirmwareProgress;

        while (FirmwareSelectorViewModel.UpdatingFirmwareProgress < 58)
        {
            // Cancelling the token makes this delay throw, which ends the wait with a cancellation
            // instead of a timeout.
            await Task.Delay(m_firmwareUpdateTimeout, cancellationToken).ConfigureAwait(false);
            if (lastPercentage == FirmwareSelectorViewModel.UpdatingFirmwareProgress)
            {
                // Building the exception also raises the device's failure event, so subscribers
                // see the timeout as a failed update before it is thrown.
                throw CreateFirmwareUploadTimeoutException();
            }

            lastPercentage = FirmwareSelectorViewModel.UpdatingFirmwareProgress;
        }

        // True unless a failure event ran after the flag was reset at the start of this call.
        return !m_firmwareUpdateFailed;
    }

    /// <summary>
    /// Builds a TimeoutException whose message is the localized text, then "Time: ", then the
    /// timeout in milliseconds. It also reports the exception through the device's failure event.
    /// </summary>
    private TimeoutException CreateFirmwareUploadTimeoutException()
    {
        var timeoutException = new TimeoutException(
            LocalizationStrings[RalbenorDeviceConfiguratorDialogViewModelStringIds.FirmwareUploadTimeout] + "Time: " +
            m_firmwareUpdateTimeout);

        Device.InvokeFirmwareUpdateFailed(timeoutException);

        return timeoutException;
    }

    #endregion

    #region Dispose

    /// <inheritdoc />
    public override void Dispose()
    {
        // The base class is disposed first, then the selector.
        base.Dispose();

        FirmwareSelectorViewModel.Dispose();

        // An upload that is still running is reported as failed with an OperationCanceledException
        // before the device is disposed, so failure subscribers still get a live device.
        if (FirmwareSelectorViewModel.IsUpdatingFirmware)
        {
            Device.InvokeFirmwareUpdateFailed(new OperationCanceledException());
        }

        Device.Dispose();
        // Disposing the collected subscriptions detaches every event bridge and command reaction
        // registered with AddToCompositeDisposable.
        Disposables.Dispose();
    }

    #endregion
}
