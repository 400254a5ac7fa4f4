/*
 * Backs a settings dialog for a DMX USB Pro style output device: it reads the port 1 timing
 * parameters from the device, shows them in user units, and writes them back when they differ.
 * Break and mark-after-break values are turned into user units by multiplying by
 * DmxMultiplicationCoefficient, and turned back with a rounded division. Reactive subscriptions
 * set in the constructor keep CanSetParameters, IsWorkingWithDevice and the RDM firmware target
 * list current. RDM discovery and RDM firmware sending each switch the device's enabled flag off
 * through the dispatcher first, and set it back in a finally block.
 */
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.ViewModels;
using RALBENOR.DependencyInjection;
using RALBENOR.Models;
using RALBENOR.Mutations.DevicePatch;
using RALBENOR.Output;
using RALBENOR.Output.ProManaged;
using RALBENOR.Utils;
using RALBENOR.Utils.Devices.Firmwares;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Firmware;
using DORMEREL.Devices.Data;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RALBENOR.Dialogs;

public partial class DmxUsbProDialogViewModel : ProManagerDialogViewModel<IDmxUsbDevice>, IDisposable
{
    /// <summary>
    /// Holds every RDM device description whose PropertyChanged event currently has
    /// OnRdmDevicePropertyChanged attached, so the next list change or Dispose can detach each
    /// handler exactly once.
    /// </summary>
    private readonly List<INotifyPropertyChanged> _rdmDeviceNotifiersSeenForPropertyChanges = [];
    private readonly DmxUsbProParameters _port1Parameters = new();
    private readonly ReadOnlyObservableCollection<int> _breakTimeValues;
    private readonly ReadOnlyObservableCollection<int> _markAfterBreakValues;
    private readonly int _breakTimeDefault;
    private readonly int _markAfterBreakDefault;
    private readonly int _packetRefreshRateMin;
    private readonly int _packetRefreshRateMax;
    private readonly int _packetRefreshRateFastest;
    private readonly int _packetRefreshRateDefault;
    private readonly double _dmxMultiplicationCoefficient;

    /// <summary>
    /// Last parameter set read from the device. CreatePortParamsChangedObservable compares it with
    /// Port1Parameters to decide whether there is anything to write.
    /// </summary>
    [Reactive] private DmxUsbProParamsType _dmxUsbProParamsOnDevicePort1;
    [Reactive] private bool _hasRdmSupport;
    [Reactive] private string _rdmStatus;
    [Reactive] private IEnumerable<IRdmDeviceDescription> _rdmDevices = Enumerable.Empty<IRdmDeviceDescription>();
    [Reactive] private IEnumerable<IRdmDeviceDescription> _rdmDevicesForFirmwareUpdate = Enumerable.Empty<IRdmDeviceDescription>();
    [Reactive] private bool _hasRdmDevicesForFirmwareUpdate;

    private readonly IFirmwareSelectorViewModel _rdmCvc4FirmwareSelectorViewModel;

    private readonly ProFirmwareViewModel? _proFirmware;
    [Reactive] private bool _fullDiscoverRdmDevicesCommandExecuting;
    private ICommand _setBreakTimeDefaultForPort1Command;
    private ICommand _setMarkAfterBreakDefaultForPort1Command;
    private ICommand _setPacketRefreshRateDefaultForPort1Command;
    private ICommand _setPacketRefreshRateFastestForPort1Command;
    private readonly ICommand _setHasRdmSupportCommand;
    private readonly ICommand _fullDiscoverRdmDevicesCommand;

    public DmxUsbProDialogViewModel(
        ViewModelServices services,
        IOutputService outputService,
        DeviceConfigState config,
        DeviceRuntimeState runtimeState) : base(services, outputService, config, runtimeState)
    {
        _dmxMultiplicationCoefficient = 10.67;
        // Break time choices are device values 9 through 127 (119 entries) shown in user units,
        // for example 9 becomes 96 because 9 × 10.67 = 96.03 and the result is truncated.
        var bbtValues = new ObservableCollection<int>();

        for (int bbt = 9; bbt <= 127; bbt++)
        {
            var userValue = ConvertToUserValue(bbt);
            bbtValues.Add(userValue);
        }

        _breakTimeValues = new ReadOnlyObservableCollection<int>(bbtValues);
        // Device value 17 gives a default of 181 (17 × 10.67 = 181.39, truncated).
        _breakTimeDefault = ConvertToUserValue(17);
        var mabtValues = new ObservableCollection<int>();

        // Mark-after-break choices start at device value 1, so this list has 127 entries, from 10
        // up to 1355.
        for (int mabt = 1; mabt <= 127; mabt++)
        {
            var userValue = ConvertToUserValue(mabt);
            mabtValues.Add(userValue);
        }

        _markAfterBreakValues = new ReadOnlyObservableCollection<int>(mabtValues);
        // Device value 10 gives a default of 106 (10 × 10.67 = 106.7, truncated).
        _markAfterBreakDefault = ConvertToUserValue(10);
        _packetRefreshRateMin = 1;
        _packetRefreshRateMax = 40;
        _packetRefreshRateFastest = 0;
        // Reads through the PacketRefreshRateMax property, so it has to come after
        // _packetRefreshRateMax is set; the default ends up as 40.
        _packetRefreshRateDefault = PacketRefreshRateMax;
        // The selector uses SetRdmFirmwareUpdateProgressAsync as the action that sends a chosen
        // firmware file to the selected RDM devices.
        _rdmCvc4FirmwareSelectorViewModel = new FirmwareSelectorViewModel(services, SetRdmFirmwareUpdateProgressAsync, true, "SelectFirmwareFile", "", false);

        // initialize firmwares for selection
        AddRdmFirmwaresForSelection();

        RdmDevices = [];

        // Sets HasRdmSupport from the current FirmwareDevice. SubscribeRdmEnabled turns a change
        // to true into a discovery run.
        _setHasRdmSupportCommand = BuildReactiveCommand(() =>
        {
            HasRdmSupport = Device.HasRdmSupport(FirmwareDevice);
        });

        var fullDiscoverRdmDevicesCommand = BuildReactiveCommand(FullDiscoverRdmDevicesAsync);
        // Copies the command's running state into a bindable property; the subscription is
        // disposed together with the view model.
        fullDiscoverRdmDevicesCommand.IsExecuting.Subscribe(x => FullDiscoverRdmDevicesCommandExecuting = x).AddToCompositeDisposable(Disposables);
        _fullDiscoverRdmDevicesCommand = fullDiscoverRdmDevicesCommand;

        // The Pro firmware panel exists only for configurations that pass this check; otherwise
        // _proFirmware stays null and HasFirmwarePanel is false.
        if (OutputDeviceClassificator.IsDmxUsbPro(Config))
        {
            _proFirmware = new ProFirmwareViewModel(
                services,
                ProFirmwareLine.DmxUsbPro,
                Config.DeviceId,
                FlashFirmwareAsync,
                ct => CommandExecutor.ExecuteCommandAsync(GetParametersFromDeviceCommand));
            // Passes the current LocalizationStrings to the panel and keeps passing each later
            // change.
            this.WhenAnyValue(x => x.LocalizationStrings)
                .Subscribe(v => _proFirmware.LocalizationStrings = v)
                .AddToCompositeDisposable(Disposables);
        }

        CreateCommands();
        SubscribeToPortParamsChanges();
        // SubscribeRdmEnabled comes after the startup commands. WhenAnyValue emits the current
        // value when subscribed, so discovery starts at once if HasRdmSupport is already true by
        // then.
        InvokeStartupCommands();
        SubscribeRdmEnabled();
        UpdateFirmwareSelectorViewModel();
    }

    private void UpdateFirmwareSelectorViewModel()
    {
        // Fires whenever the discovered device list or the selected firmware changes, and rebuilds
        // the list of firmware targets from the latest pair.
        this.WhenAnyValue(
                o => o.RdmDevices,
                o => o.RdmCvc4FirmwareSelectorViewModel.SelectedFirmware)
            .Subscribe(value => UpdateRdmDevicesForFirmwareUpdate(value.Item1, value.Item2))
            .DisposeWith(Disposables);
    }

    private void AddRdmFirmwaresForSelection()
    {
        // Two built-in firmware images. Their display names contain "CVC4" or "CCC4", which
        // UpdateRdmDevicesForFirmwareUpdate uses to pick matching devices.
        List<IFirmwareDescription> firmwareList =
        [
            new ResourceFirmwareDescription(
                "CVC4-20230608.2",
                "RALBENOR.Assets.Firmwares.cvc4.cvc4_firmware_20230608.2.bin"),
            new ResourceFirmwareDescription(
                "CCC4-20240118.1 1",
                "RALBENOR.Assets.Firmwares.ccc4.ccc4_firmware_20240118.1_1.bin")
        ];
        _rdmCvc4FirmwareSelectorViewModel.AddFirmwaresForSelection(firmwareList.ToArray());
    }

    /// <summary>
    /// Runs for each selected target in turn: reset with false, send the file, then either reset
    /// with true or wait Cvc4ResetDelay on failure. It finishes with a full rediscovery. The result
    /// is true when the loop and rediscovery finish, even if a send reported failure, and false
    /// when an exception was caught.
    /// </summary>
    public async Task<bool> SetRdmFirmwareUpdateProgressAsync(string firmwareFilePath, CancellationToken cancellationToken)
    {
        try
        {
            RdmStatus = string.Empty;
            Services.Dispatcher.Dispatch(
                new SetDeviceEnabled(Config.DeviceId, false));
            // Takes a snapshot of the selection first, so ticking or unticking devices during the
            // update does not change which devices are processed.
            var rdmDevicesForFirmwareUpdate = RdmDevicesForFirmwareUpdate.Where(x => x.IsSelected).ToArray();
            LogRdmDevices("SelectedRdmDevices", rdmDevicesForFirmwareUpdate);

            foreach (var rdmDeviceDescription in rdmDevicesForFirmwareUpdate)
            {
                var branchDescription = rdmDeviceDescription.BranchDescription;
                var message = string.Format(Localization.FindLocalizedStringOrReturnTheKey("RebootingToInteractiveModeFormat"), rdmDeviceDescription.Uid);

                _rdmCvc4FirmwareSelectorViewModel.Message = message;
                RdmStatus = message;
                await Device.Rdm.SendResetDeviceAsync(branchDescription, false, cancellationToken).ConfigureAwait(false);

                // Resets the progress display to 0 before each device's transfer starts.
                ReportRdmFirmwareUpdatingProgress(0);

                message = string.Format(Localization.FindLocalizedStringOrReturnTheKey("SendingFirmwareToTheDeviceFormat"), rdmDeviceDescription.Uid);
                _rdmCvc4FirmwareSelectorViewModel.Message = message;
                RdmStatus = message;
                // The file is read again for every device in the loop.
                var firmware = await FilesystemProvider.ReadAllBytesAsync(firmwareFilePath, cancellationToken).ConfigureAwait(false);
                // Progress callbacks from the transfer go to ReportRdmFirmwareUpdatingProgress,
                // which moves them onto the UI thread.
                var isSent = await Device.Rdm.SendFirmwareAsync(branchDescription, firmware, ReportRdmFirmwareUpdatingProgress, cancellationToken).ConfigureAwait(false);
                if (isSent)
                {
                    ReportFirmwareUpdatingProgress(100);
                    message = string.Format(Localization.FindLocalizedStringOrReturnTheKey("HardResetDeviceFormat"), rdmDeviceDescription.Uid);
                    _rdmCvc4FirmwareSelectorViewModel.Message = message;
                    RdmStatus = message;
                    await Device.Rdm.SendResetDeviceAsync(branchDescription, true, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    message = string.Format(Localization.FindLocalizedStringOrReturnTheKey("FirmwareUpdateFailedFormat"), rdmDeviceDescription.Uid);
                    _rdmCvc4FirmwareSelectorViewModel.Message = message;
                    RdmStatus = message;
                    // After a failed send, waits before moving on to the next device.
                    await TimingProvider.DelayAsync(RdmConstants.Cvc4ResetDelay, cancellationToken).ConfigureAwait(false);
                }
            }

            // Rediscovery refreshes RdmDevices with the software versions the devices now report,
            // which also rebuilds the target list through the subscription in
            // UpdateFirmwareSelectorViewModel.
            await CommandExecutor.ExecuteCommandAsync(FullDiscoverRdmDevicesCommand).ConfigureAwait(false);
            return true;
        }
        catch (Exception e)
        {
            UiLogger.LogException(e);

            var message = string.Format(Localization.FindLocalizedStringOrReturnTheKey("ErrorFormat"), e.Message);
            _rdmCvc4FirmwareSelectorViewModel.Message = message;
            // The error text stays in the selector's Message, but RdmStatus is cleared again by
            // the finally block below.
            RdmStatus = message;
        }
        finally
        {
            // enabling device
            Services.Dispatcher.Dispatch(
                new SetDeviceEnabled(Config.DeviceId, IsConfigEnabled));
            RdmStatus = string.Empty;
        }

        return false;
    }

    public void ReportRdmFirmwareUpdatingProgress(int progress)
    {
        // The UI-thread call is not awaited, so the transfer goes on without waiting for the
        // progress display to update.
        TimingProvider.ExecuteInUIThreadAsync(() => { _rdmCvc4FirmwareSelectorViewModel.UpdatingFirmwareProgress = progress; }, CancellationToken.None);
    }

    private void SubscribeRdmEnabled()
    {
        this.WhenAnyValue(o => o.HasRdmSupport)
            .Subscribe(hasRdm =>
            {
                // Only a change to true starts discovery; going back to false leaves the current
                // device list as it is.
                if (hasRdm)
                    CommandExecutor.ExecuteCommand(FullDiscoverRdmDevicesCommand);
            })
            .AddToCompositeDisposable(Disposables);
    }

    private void SubscribeToPortParamsChanges()
    {
        var portParamsChanged = CreatePortParamsChangedObservable();
        // CanSetParameters is true only when no device operation is running and the edited values
        // differ from the device's. CombineLatest emits once both sources have produced a value,
        // and WhenAnyValue produces one on subscription.
        var combinedCanSetParams = Observable.CombineLatest(
            this.WhenAnyValue(o => o.IsWorkingWithDevice),
            portParamsChanged,
            (isWorkingWithDevice, paramsChanged) => !isWorkingWithDevice && paramsChanged);

        combinedCanSetParams
            .Subscribe(b => CanSetParameters = b)
            .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Derived dialogs can override this to watch other properties or ports.
    /// </summary>
    protected virtual IObservable<bool> CreatePortParamsChangedObservable()
    {
        return
            this.WhenAnyValue(o => o.Port1Parameters.BreakTime,
                o => o.Port1Parameters.MarkAfterBreak,
                o => o.Port1Parameters.PacketRefreshRate,
                o => o.DmxUsbProParamsOnDevicePort1)
            .Select(_ => CalculateCanSetParameters(DmxUsbProParamsOnDevicePort1, Port1Parameters));
    }

    /// <summary>
    /// Returns true when any field differs. Example: device BreakTime 17 against user 181 gives 181
    /// / 10.67 = 16.96, rounded to 17, so no change; a user value of 192 gives 17.99, rounded to
    /// 18, so there is a change.
    /// </summary>
    protected static bool CalculateCanSetParameters(DmxUsbProParamsType dmxParams, DmxUsbProParameters portUserParams)
    {
        bool bbtNotChanged = dmxParams.BreakTime == (int)Math.Round(portUserParams.BreakTime / 10.67);
        bool mabtNotChanged = dmxParams.MaBTime == (int)Math.Round(portUserParams.MarkAfterBreak / 10.67);
        bool rrNotChanged = dmxParams.RefreshRate == portUserParams.PacketRefreshRate;
        bool noChanges = bbtNotChanged && mabtNotChanged && rrNotChanged;
        return !noChanges;
    }

    protected virtual void CreateCommands()
    {
        // True while reading parameters, writing parameters or updating firmware through the base
        // selector is in progress.
        var combinedCanGetParams = Observable.CombineLatest(
            this.WhenAnyValue(o => o.GetParametersFromDeviceCommandExecuting),
            this.WhenAnyValue(o => o.SetParametersToDeviceCommandExecuting),
            this.WhenAnyValue(o => o.FirmwareSelectorViewModel.IsUpdatingFirmware),
            (getParamsExec, setParamsExec, resetExec) =>
                getParamsExec || setParamsExec || resetExec);

        // Without a Pro firmware panel this is a constant false, so the combination below depends
        // only on the other three flags.
        var proFirmwareUpdatingObservable = _proFirmware?.WhenAnyValue(o => o.IsUpdating) ?? Observable.Return(false);

        // IsWorkingWithDevice feeds into SubscribeToPortParamsChanges, so writing is blocked while
        // any of these operations runs.
        combinedCanGetParams.CombineLatest(proFirmwareUpdatingObservable, (c, f) => c || f)
            .Subscribe(b => IsWorkingWithDevice = b)
            .AddToCompositeDisposable(Disposables);

        CreateBreakTimeCommands();
        CreateMarkAfterBreakCommands();
        CreatePacketRefreshRateCommands();
        CreatePacketRefreshRateFastestCommands();
    }

    private void CreateBreakTimeCommands()
    {
        SetBreakTimeDefaultForPort1Command = ReactiveCommand.Create(SetBreakTimeDefaultForPort1);
    }

    private void CreateMarkAfterBreakCommands()
    {
        SetMarkAfterBreakDefaultForPort1Command = ReactiveCommand.Create(SetMarkAfterBreakDefaultForPort1);
    }

    private void CreatePacketRefreshRateCommands()
    {
        SetPacketRefreshRateDefaultForPort1Command = ReactiveCommand.Create(SetPacketRefreshRateDefaultForPort1);
    }

    private void CreatePacketRefreshRateFastestCommands()
    {
        SetPacketRefreshRateFastestForPort1Command = ReactiveCommand.Create(SetPacketRefreshRateFastestForPort1);
    }

    /// <summary>
    /// Truncates toward zero, for example 17 becomes 181.
    /// </summary>
    public int ConvertToUserValue(int deviceValue)
    {
        return (int)(deviceValue * DmxMultiplicationCoefficient);
    }

    public int ConvertFromUserValue(double userValue)
    {
        // Rounds, so every value in the two lists maps back to its device value: 181 becomes 17,
        // 1355 (1355 / 10.67 = 126.99) becomes 127, and 10 becomes 1.
        return (int)Math.Round(userValue / DmxMultiplicationCoefficient);
    }

    /// <summary>
    /// A null device list counts as empty. A firmware name containing "CVC4" or "CCC4"
    /// (case-sensitive) keeps only devices whose upper-cased software version contains the same
    /// text. Any other name, or no firmware selected, keeps every device.
    /// </summary>
    public void UpdateRdmDevicesForFirmwareUpdate(IEnumerable<IRdmDeviceDescription> rdmDevices, IFirmwareDescription firmware)
    {
        var rdmDevicesForFirmwareUpdate = rdmDevices ?? [];
        UiLogger.LogInfo(
            nameof(UpdateRdmDevicesForFirmwareUpdate),
            new Dictionary<string, string>
            {
                { nameof(rdmDevicesForFirmwareUpdate), rdmDevicesForFirmwareUpdate.Count().ToString() },
                { nameof(firmware), firmware?.Name }
            });

        LogRdmDevices(nameof(RdmDevices),  rdmDevicesForFirmwareUpdate);

        if (!string.IsNullOrEmpty(firmware?.Name))
        {
            if (firmware.Name.Contains("CVC4"))
                rdmDevicesForFirmwareUpdate = rdmDevicesForFirmwareUpdate.Where(x => x.SoftwareVersion?.ToUpper().Contains("CVC4") == true);
            else if (firmware.Name.Contains("CCC4"))
                rdmDevicesForFirmwareUpdate = rdmDevicesForFirmwareUpdate.Where(x => x.SoftwareVersion?.ToUpper().Contains("CCC4") == true);
        }

        LogRdmDevices(nameof(RdmDevicesForFirmwareUpdate), rdmDevicesForFirmwareUpdate);
        // Turns the deferred Where filter into an array once, so the filter does not run again for
        // the property, the count and the subscriptions.
        var deviceDescriptions = rdmDevicesForFirmwareUpdate.ToArray();
        RdmDevicesForFirmwareUpdate = deviceDescriptions;
        HasRdmDevicesForFirmwareUpdate = deviceDescriptions.Length != 0;
        SubscribeRdmDevicesForFirmwareUpdate(deviceDescriptions);
    }

    private void SubscribeRdmDevicesForFirmwareUpdate(IReadOnlyList<IRdmDeviceDescription> deviceDescriptions)
    {
        // Detaches the handlers from the previous list first, so a device in both lists does not
        // get the handler twice.
        UnsubscribeRdmDevicesForFirmwareUpdate();

        foreach (var deviceDescription in deviceDescriptions)
        {
            if (deviceDescription is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged += OnRdmDevicePropertyChanged;
                _rdmDeviceNotifiersSeenForPropertyChanges.Add(notifier);
            }
        }

        // Recalculates right away, because devices in the new list may already be selected.
        UpdateCanSendFirmwareFromSelection();
    }

    private void UnsubscribeRdmDevicesForFirmwareUpdate()
    {
        foreach (var notifier in _rdmDeviceNotifiersSeenForPropertyChanges)
        {
            notifier.PropertyChanged -= OnRdmDevicePropertyChanged;
        }

        _rdmDeviceNotifiersSeenForPropertyChanges.Clear();
    }

    private void OnRdmDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes matter here; other property changes on a device are ignored.
        if (e.PropertyName == nameof(IRdmDeviceDescription.IsSelected))
        {
            UpdateCanSendFirmwareFromSelection();
        }
    }

    private void UpdateCanSendFirmwareFromSelection()
    {
        // Reads the RdmDevicesForFirmwareUpdate property, which is assigned before the
        // subscriptions are made, so it matches the devices being watched.
        _rdmCvc4FirmwareSelectorViewModel.CanSendFirmware = RdmDevicesForFirmwareUpdate.Any(x => x.IsSelected);
    }

    private void LogRdmDevices(string tag, IEnumerable<IRdmDeviceDescription> rdmDevices)
    {
        foreach (var device in rdmDevices)
        {
            UiLogger.LogDeviceInterop($"{tag}. UID: {device.Uid}, Description: {device.Description}, {device.BranchDescription}, Software: {device.SoftwareVersion}");
        }
    }

    /// <summary>
    /// Saves IsConfigEnabled before disabling the device, so the finally block restores the
    /// configured state rather than false. RdmDevices is cleared first, then set to the raw
    /// discovery result, then set to only the devices that reported a software version.
    /// </summary>
    private async Task FullDiscoverRdmDevicesAsync(CancellationToken cancellationToken)
    {
        var isConfigEnabled = IsConfigEnabled;
        try
        {
            // disabling device
            Services.Dispatcher.Dispatch(
                new SetDeviceEnabled(Config.DeviceId, false));

            UiLogger.LogDeviceInterop($"{nameof(FullDiscoverRdmDevicesAsync)} start");

            RdmDevices = [];
            var uniqueBranchDescriptions = await Device.Rdm.DiscoverDevicesAsync(cancellationToken);
            var rdmDevices = uniqueBranchDescriptions.Select(ubd => (IRdmDeviceDescription)new RdmDeviceDescription(ubd)).ToArray();

            UiLogger.LogDeviceInterop($"{nameof(FullDiscoverRdmDevicesAsync)} rdmDevices");
            LogRdmDevices(nameof(FullDiscoverRdmDevicesAsync), rdmDevices);
            RdmDevices = rdmDevices;

            // Queries each device one after another. Errors are logged and the loop moves on, so
            // one device that fails to answer does not stop the others.
            foreach (var x in rdmDevices)
            {
                try
                {
                    await SetRdmDeviceDescriptionAsync(x, cancellationToken).ConfigureAwait(false);
                    await SetRdmSoftwareVersionLabelAsync(x, cancellationToken).ConfigureAwait(false);
                    await SetRdmBootSoftwareVersionLabelAsync(x, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    UiLogger.LogException(e);
                }
            }

            // Drops devices whose software version query failed or returned an empty label; only
            // the remaining devices become firmware update candidates.
            rdmDevices = rdmDevices.Where(x => !string.IsNullOrEmpty(x.SoftwareVersion)).ToArray();
            RdmDevices = rdmDevices;

            UiLogger.LogDeviceInterop($"{nameof(FullDiscoverRdmDevicesAsync)} finish");
            LogRdmDevices(nameof(FullDiscoverRdmDevicesAsync), rdmDevices);
        }
        finally
        {
            // enabling device
            Services.Dispatcher.Dispatch(
                new SetDeviceEnabled(Config.DeviceId, isConfigEnabled));
        }
    }

    /// <summary>
    /// Catches and logs its own errors, so a failed query leaves SoftwareVersion unset and the boot
    /// version query still runs.
    /// </summary>
    private async Task SetRdmSoftwareVersionLabelAsync(IRdmDeviceDescription rdmDeviceDescription, CancellationToken cancellationToken)
    {
        try
        {
            var label = await Device.Rdm.GetSoftwareVersionLabelAsync(rdmDeviceDescription.BranchDescription, cancellationToken);
            rdmDeviceDescription.SoftwareVersion = label;
        }
        catch (Exception e)
        {
            UiLogger.LogException(e);
        }
    }

    /// <summary>
    /// Same pattern as the software version query; when it fails, Description keeps its earlier
    /// value.
    /// </summary>
    private async Task SetRdmDeviceDescriptionAsync(IRdmDeviceDescription rdmDeviceDescription, CancellationToken cancellationToken)
    {
        try
        {
            var label = await Device.Rdm.GetDeviceDescriptionAsync(rdmDeviceDescription.BranchDescription, cancellationToken);
            rdmDeviceDescription.Description = label;
        }
        catch (Exception e)
        {
            UiLogger.LogException(e);
        }
    }

    /// <summary>
    /// BootSoftwareVersion is stored but not used for filtering in this class.
    /// </summary>
    private async Task SetRdmBootSoftwareVersionLabelAsync(IRdmDeviceDescription rdmDeviceDescription, CancellationToken cancellationToken)
    {
        try
        {
            var label = await Device.Rdm.GetBootSoftwareVersionLabelAsync(rdmDeviceDescription.BranchDescription, cancellationToken);
            rdmDeviceDescription.BootSoftwareVersion = label;
        }
        catch (Exception e)
        {
            UiLogger.LogException(e);
        }
    }

    public RALBENOR.Models.DmxUsbProParameters Port1Parameters => _port1Parameters;

    public ReadOnlyObservableCollection<int> BreakTimeValues => _breakTimeValues;

    public ReadOnlyObservableCollection<int> MarkAfterBreakValues => _markAfterBreakValues;

    public int BreakTimeDefault => _breakTimeDefault;

    public int MarkAfterBreakDefault => _markAfterBreakDefault;

    public int PacketRefreshRateMin => _packetRefreshRateMin;

    public int PacketRefreshRateMax => _packetRefreshRateMax;

    public int PacketRefreshRateFastest => _packetRefreshRateFastest;

    public int PacketRefreshRateDefault => _packetRefreshRateDefault;

    public double DmxMultiplicationCoefficient => _dmxMultiplicationCoefficient;

    public IFirmwareSelectorViewModel RdmCvc4FirmwareSelectorViewModel => _rdmCvc4FirmwareSelectorViewModel;
    public ProFirmwareViewModel? ProFirmware => _proFirmware;
    /// <summary>
    /// The view can use this flag to show the Pro firmware panel only when the constructor created
    /// it.
    /// </summary>
    public bool HasFirmwarePanel => _proFirmware is not null;

    /// <summary>
    /// The setters are private and are called only by the Create*Commands methods.
    /// </summary>
    public ICommand SetBreakTimeDefaultForPort1Command
    {
        get => _setBreakTimeDefaultForPort1Command;
        private set => _setBreakTimeDefaultForPort1Command = value;
    }

    public ICommand SetMarkAfterBreakDefaultForPort1Command
    {
        get => _setMarkAfterBreakDefaultForPort1Command;
        private set => _setMarkAfterBreakDefaultForPort1Command = value;
    }

    public ICommand SetPacketRefreshRateDefaultForPort1Command
    {
        get => _setPacketRefreshRateDefaultForPort1Command;
        private set => _setPacketRefreshRateDefaultForPort1Command = value;
    }

    public ICommand SetPacketRefreshRateFastestForPort1Command
    {
        get => _setPacketRefreshRateFastestForPort1Command;
        private set => _setPacketRefreshRateFastestForPort1Command = value;
    }

    public ICommand SetHasRdmSupportCommand => _setHasRdmSupportCommand;

    public ICommand FullDiscoverRdmDevicesCommand => _fullDiscoverRdmDevicesCommand;

    /// <summary>
    /// Sets break time, mark-after-break and refresh rate to their defaults. The "fastest" refresh
    /// rate setting is not part of this reset.
    /// </summary>
    protected override void SetAllParametersToDefaultCommandImplementation()
    {
        base.SetAllParametersToDefaultCommandImplementation();
        CommandExecutor.ExecuteCommand(SetBreakTimeDefaultForPort1Command);
        CommandExecutor.ExecuteCommand(SetMarkAfterBreakDefaultForPort1Command);
        CommandExecutor.ExecuteCommand(SetPacketRefreshRateDefaultForPort1Command);
    }

    private void SetBreakTimeDefaultForPort1() => Port1Parameters.BreakTime = BreakTimeDefault;

    private void SetMarkAfterBreakDefaultForPort1() => Port1Parameters.MarkAfterBreak = MarkAfterBreakDefault;

    private void SetPacketRefreshRateDefaultForPort1() => Port1Parameters.PacketRefreshRate = PacketRefreshRateDefault;

    private void SetPacketRefreshRateFastestForPort1() => Port1Parameters.PacketRefreshRate = PacketRefreshRateFastest;

    /// <summary>
    /// Sends the edited values, converted back to device units, to port 1.
    /// </summary>
    protected override async Task<Unit> SetParametersToDeviceAsync(CancellationToken cancellationToken)
    {
        var parameters = CreateDmxUsbProParametersFromProperties(Port1Parameters);
        await Device.SetParametersForPort1Async(parameters, cancellationToken).ConfigureAwait(false);
        return Unit.Default;
    }

    public override async Task GetAndFillParametersAsync(CancellationToken cancellationToken)
    {
        // The configured enabled state is saved before the device is disabled for the read, so the
        // finally block can restore it.
        var isConfigEnabled = IsConfigEnabled;
        try
        {
            // disabling device to ensure safety while reading parameters
            Services.Dispatcher.Dispatch(
                new SetDeviceEnabled(Config.DeviceId, false));

            var parameters = await Device.GetParametersForPort1Async(cancellationToken).ConfigureAwait(false);
            // Storing the device snapshot first means CalculateCanSetParameters compares against
            // fresh values once the view is filled.
            DmxUsbProParamsOnDevicePort1 = parameters;
            await FillParametersToViewAsync(parameters, Port1Parameters, cancellationToken).ConfigureAwait(false);
            var firmwareDescription = Device.GetFirmwareDescription(parameters);
            FirmwareDevice = firmwareDescription;
            // Runs after FirmwareDevice is set, because the RDM support check reads it; a change
            // to true then starts RDM discovery.
            await CommandExecutor.ExecuteCommandAsync(SetHasRdmSupportCommand).ConfigureAwait(false);
        }
        finally
        {
            // enabling device
            Services.Dispatcher.Dispatch(
                new SetDeviceEnabled(Config.DeviceId, isConfigEnabled));
        }
    }

    /// <summary>
    /// Assigns on the UI thread because the view binds to these properties. The refresh rate is
    /// copied as is, with no unit conversion.
    /// </summary>
    protected Task FillParametersToViewAsync(DmxUsbProParamsType deviceParams, DmxUsbProParameters viewParams, CancellationToken cancellationToken)
    {
        return TimingProvider.ExecuteInUIThreadAsync(() =>
            {
                viewParams.BreakTime = ConvertToUserValue(deviceParams.BreakTime);
                viewParams.MarkAfterBreak = ConvertToUserValue(deviceParams.MaBTime);
                viewParams.PacketRefreshRate = deviceParams.RefreshRate;
            },
            cancellationToken);
    }

    /// <summary>
    /// The user size bytes are always zero. Break and mark-after-break are rounded back to device
    /// units, for example 181 becomes 17, and the refresh rate goes through unchanged.
    /// </summary>
    protected DmxUsbProSetParamsType CreateDmxUsbProParametersFromProperties(DmxUsbProParameters portParameters)
    {
        return new DmxUsbProSetParamsType
        {
            UserSizeLSB = 0x00,
            UserSizeMSB = 0x00,
            BreakTime = (byte)ConvertFromUserValue(portParameters.BreakTime),
            MaBTime = (byte)ConvertFromUserValue(portParameters.MarkAfterBreak),
            RefreshRate = (byte)portParameters.PacketRefreshRate
        };
    }

    /// <summary>
    /// Detaches the RDM device handlers, then disposes the base, cancels and disposes the running
    /// task's token source, disposes the parameters, restores the device's configured enabled
    /// state, and finally disposes the firmware selector and the Pro panel.
    /// </summary>
    public override void Dispose()
    {
        GC.SuppressFinalize(this);
        UnsubscribeRdmDevicesForFirmwareUpdate();
        base.Dispose();
        CurrentTaskCancellationTokenSource.Cancel();
        CurrentTaskCancellationTokenSource.Dispose();
        Port1Parameters.Dispose();
        Services.Dispatcher.Dispatch(
            new SetDeviceEnabled(Config.DeviceId, IsConfigEnabled));
        FirmwareSelectorViewModel.Dispose();
        _proFirmware?.Dispose();
    }
}
