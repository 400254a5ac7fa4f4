using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Text.Json;
using Avalonia;
using RALBENOR.Data.Fixtures;
using RALBENOR.DependencyInjection;
using RALBENOR.Output;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Firmware;
using DORMEREL.Devices.Data;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using IO = System.IO;

namespace RALBENOR.Dialogs;

public sealed partial class RalbenorHwDeviceDialogViewModel : ProManagerDialogViewModel<IRalbenorHwDevice>, IRalbenorHwDeviceDialogViewModel
{
    private readonly ProFirmwareViewModel _proFirmware;
    private readonly ObservableCollection<ConnectedDeviceItem> _connectedDevices = [];
    private Action<Data.Models.State.DevicePatch.DeviceConfigState, Data.Models.State.DevicePatch.DeviceRuntimeState>? _navigateToSubDevice;

    /// <summary>
    /// DMX repeat rate setting.
    /// </summary>
    [Reactive] private byte _dmxRepeatRate;

    private readonly IEnumerable<Data.Models.LocalizedValue<RalbenorHwTrsMode>> _trsModes;

    /// <summary>
    /// Selected TRS mode option
    /// </summary>
    [Reactive]
    [property: MemberNotNull(nameof(_selectedTrsMode))]
    private Data.Models.LocalizedValue<RalbenorHwTrsMode> _selectedTrsMode;

    /// <summary>
    /// Enable custom LED color on power up
    /// </summary>
    [Reactive] private bool _useCustomLedColor;

    private readonly IEnumerable<Data.Models.LocalizedValue<RalbenorHwLedColor>> _ledColors;

    /// <summary>
    /// Custom LED color
    /// </summary>
    [Reactive]
    [property: MemberNotNull(nameof(_selectedLedColor))]
    private Data.Models.LocalizedValue<RalbenorHwLedColor> _selectedLedColor;

    [Reactive] private bool _isPackaging;
    [Reactive] private bool _hasPackagedShow;
    [Reactive] private double _packageProgress;
    [Reactive][property: MemberNotNull(nameof(_packageStatusMessage))] private string _packageStatusMessage = string.Empty;
    [Reactive] private bool _showPackageStatus;
    private byte[]? _packagedShowData;

    private const string RalbenorHwBinFileExtension = ".bin";

    /// <summary>
    /// Initializes a new instance of the <see cref="RalbenorHwDeviceDialogViewModel"/> class.
    /// </summary>
    /// <param name="services">The service context.</param>
    /// <param name="outputService">The output service.</param>
    /// <param name="config">The device configuration from DevicePatchService.</param>
    /// <param name="runtimeState">The device runtime state from DevicePatchService.</param>
    public RalbenorHwDeviceDialogViewModel(ViewModelServices services,
        IOutputService outputService,
        Data.Models.State.DevicePatch.DeviceConfigState config,
        Data.Models.State.DevicePatch.DeviceRuntimeState runtimeState) :
        base(services, outputService, config, runtimeState)
    {
        // Initialize TRS modes
        _trsModes = LocalizeAllValues<RalbenorHwTrsMode>();

        // Initialize LED colors
        _ledColors = LocalizeAllValues<RalbenorHwLedColor>();

        // Initialize firmware ViewModel BEFORE subscribing to LocalizationStrings
        _proFirmware = new ProFirmwareViewModel(
            services,
            ProFirmwareLine.RalbenorHardware,
            Config.DeviceId,
            FlashFirmwareAsync,
            (cancellationToken) => CommandExecutor.ExecuteCommandAsync(GetParametersFromDeviceCommand));

        // The firmware view model must exist before this subscription, since the handler writes to
        // ProFirmware; the current LocalizationStrings value is pushed at once and then on every
        // change.
        _ = this.WhenAnyValue(x => x.LocalizationStrings).Subscribe(x => ProFirmware.LocalizationStrings = x).AddToCompositeDisposable(Disposables);

        // Propagate inner device busy state so the outer View Device button disables
        _ = ProFirmware.WhenAnyValue(o => o.IsUpdating)
            .Subscribe(busy => IsWorkingWithDevice = busy).AddToCompositeDisposable(Disposables);

        // The firmware view model is disposed along with this dialog's subscriptions.
        ProFirmware.AddToCompositeDisposable(Disposables);

        // Runs the startup commands only after the firmware view model and its bindings are ready.
        InvokeStartupCommands();

        // Subscribe to device patch store state changes to update connected devices
        _ = Services.DevicePatchStore.StateChanged
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .Subscribe(RefreshConnectedDevices)
            .AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Gets the Pro firmware platform state that owns the bundled-firmware header
    /// bar and the inline Update Firmware UI.
    /// </summary>
    public ProFirmwareViewModel ProFirmware => _proFirmware;

    /// <summary>
    /// Gets the collection of connected device items for this device.
    /// </summary>
    public ObservableCollection<ConnectedDeviceItem> ConnectedDevices => _connectedDevices;

    /// <summary>
    /// Gets or sets the callback to navigate to a sub-device configuration dialog.
    /// </summary>
    public Action<Data.Models.State.DevicePatch.DeviceConfigState, Data.Models.State.DevicePatch.DeviceRuntimeState>? NavigateToSubDevice
    {
        get => _navigateToSubDevice;
        set => _navigateToSubDevice = value;
    }

    /// <summary>
    /// Refreshes the list of connected devices from the device patch store state.
    /// </summary>
    public void RefreshConnectedDevices(Data.Models.State.DevicePatch.DevicePatchState state)
    {
        // The list is rebuilt in full on every store change, so items for removed sub-devices
        // disappear and no duplicates build up.
        ConnectedDevices.Clear();

        foreach (Data.Models.State.DevicePatch.DeviceConfigState config in state.Devices)
        {
            // Only devices whose parent is this unit are shown.
            if (config.ParentDeviceId != Config.DeviceId)
            {
                continue;
            }

            // A connected device with no runtime entry still gets a fresh state keyed to its id,
            // so it is listed and can be configured.
            Data.Models.State.DevicePatch.DeviceRuntimeState runtimeState =
                state.RuntimeStates.FirstOrDefault(rs => rs.DeviceId == config.DeviceId)
                ?? new Data.Models.State.DevicePatch.DeviceRuntimeState { DeviceId = config.DeviceId };

            ConnectedDevices.Add(new ConnectedDeviceItem
            {
                DisplayName = config.DisplayName,
                Address = config.Address,
                Config = config,
                RuntimeState = runtimeState,
                ConfigureCommand = ReactiveCommand.Create(() =>
                    _navigateToSubDevice?.Invoke(config, runtimeState))
            });
        }
    }

    public byte DmxRepeatRateMin => 0;
    /// <summary>
    /// Valid range for the DMX repeat rate is 0 to 44, inclusive.
    /// </summary>
    public byte DmxRepeatRateMax => 44;

    /// <summary>
    /// Gets the TRS modes.
    /// </summary>
    public IEnumerable<Data.Models.LocalizedValue<RalbenorHwTrsMode>> TrsModes => _trsModes;

    /// <summary>
    /// Gets the LED colors.
    /// </summary>
    public IEnumerable<Data.Models.LocalizedValue<RalbenorHwLedColor>> LedColors => _ledColors;


    /// <summary>
    /// True when the active app-settings update channel is the Development channel.
    /// </summary>
    public bool IsDevChannel => Services.AppSettings.SelectedUpdateChannel == Data.RalbenorStage.development;

    protected override async Task SetParametersToDeviceAsync(CancellationToken cancellationToken)
    {
        // The base class applies its own settings first; the device then answers with the
        // parameters it actually holds, and those replace the form values so the UI shows what the
        // unit accepted.
        await base.SetParametersToDeviceAsync(cancellationToken).ConfigureAwait(true);
        RalbenorHwGetParameters result = await Device.SetParametersAsync(GetParameters(), cancellationToken).ConfigureAwait(true);
        SetParameters(result);
    }

    /// <summary>
    /// Gets the and fill parameters asynchronous.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token that can be used to cancel the work.</param>
    /// <returns>Task of updated parameters.</returns>
    public override async Task GetAndFillParametersAsync(CancellationToken cancellationToken)
    {
        await base.GetAndFillParametersAsync(cancellationToken).ConfigureAwait(true);

        var parameters = await Device.GetParametersAsync(cancellationToken);
        SetParameters(parameters);
    }


    protected override void SetAllParametersToDefaultCommandImplementation()
    {
        base.SetAllParametersToDefaultCommandImplementation();
        // Defaults come from the device object rather than from hardware, so they show in the form
        // until they are written to the unit.
        var parameters = Device.DefaultParameters;
        SetParameters(parameters);
    }

    /// <summary>
    /// Sets of all parameters.
    /// </summary>
    /// <param name="parameters">The parameters.</param>
    public void SetParameters(RalbenorHwGetParameters parameters)
    {
        FirmwareDevice = new FirmwareDescription(parameters.Firmware, parameters.BetaVersion);
        SetParameters(parameters.Parameters);
    }

    public void SetParameters(RalbenorHwSetParameters parameters)
    {
        DmxRepeatRate = parameters.DmxRepeatRate;

        // Map TRS mode enum to selected option
        var trsMode = (RalbenorHwTrsMode)parameters.TrsMode;
        // When the device reports a value with no matching enum entry, FirstOrDefault yields null;
        // GetParameters then keeps the device's own byte instead of sending a guess.
        SelectedTrsMode = TrsModes.FirstOrDefault(x => x.InitialValue == trsMode);

        // Set custom LED color settings
        UseCustomLedColor = parameters.CustomStatusLedColourEnable != 0;

        // Map LED color enum to selected option
        var ledColor = (RalbenorHwLedColor)parameters.CustomStatusLedColour;
        // Same rule as the TRS mode: an unknown colour byte leaves no selection, and the stored
        // colour is kept on the next write.
        SelectedLedColor = LedColors.FirstOrDefault(x => x.InitialValue == ledColor);
    }

    /// <summary>
    /// Gets the parameters.
    /// </summary>
    /// <returns>The device configuration values.</returns>
    public RalbenorHwSetParameters GetParameters()
    {
        // Starts from the unit's last known parameters so fields this dialog does not edit are
        // sent back unchanged; with nothing read yet, every other field falls back to zero.
        RalbenorHwSetParameters parameters = Device.CurrentParameters?.Parameters ?? default;

        parameters.DmxRepeatRate = DmxRepeatRate;

        // Set TRS mode from selected option
        if (SelectedTrsMode != null)
        {
            parameters.TrsMode = (byte)SelectedTrsMode.InitialValue;
        }

        // Set custom LED color settings
        parameters.CustomStatusLedColourEnable = (byte)(UseCustomLedColor ? 1 : 0);

        // Set LED color from selected option
        if (SelectedLedColor != null)
        {
            parameters.CustomStatusLedColour = (byte)SelectedLedColor.InitialValue;
        }

        return parameters;
    }
    [ReactiveCommand]
    private async Task PackageShowAsync()
    {
        IsPackaging = true;
        HasPackagedShow = false;
        ShowPackageStatus = true;
        PackageProgress = 0;
        PackageStatusMessage = FindLocalizedStringOrReturnTheKey(ConstStrings.SettingsPackageBuildingChannelMap);

        try
        {
            // Serialising the show can take a while, so it runs off the UI thread; the progress
            // and status properties are still set from inside this worker.
            await Task.Run(() =>
            {
                Data.Models.State.ShowState config = Services.ConfigurationStore.Current;
                IReadOnlyCollection<FixtureRecord> fixtures = Services.FixtureStore.GetAllFixtures();
                Data.Models.State.DevicePatch.DevicePatchState deviceState = Services.DevicePatchStore.Current;

                // Progress moves in fixed steps (0, 30, 90, 100) rather than measured work; they
                // mark the stage being entered.
                PackageProgress = 30;
                PackageStatusMessage = FindLocalizedStringOrReturnTheKey(ConstStrings.SettingsPackageEncodingPrograms);

                var result = Data.Services.ShowPackage.ShowPackageSerializer.Serialize(
                    config, fixtures, deviceState, null, null);

                PackageProgress = 90;
                PackageStatusMessage = FindLocalizedStringOrReturnTheKey(ConstStrings.SettingsPackageComputingChecksum);
                // The bytes are stored here and read after the await, so a failed serialise leaves
                // any earlier package in place while HasPackagedShow stays false.
                _packagedShowData = result.Data;

            });

            PackageProgress = 100;
            // Whole kilobytes, rounded down: for example 5,000 bytes gives 4.
            int totalSize = (_packagedShowData?.Length ?? 0) / 1024;
            PackageStatusMessage = string.Format(FindLocalizedStringOrReturnTheKey(ConstStrings.SettingsPackageComplete),
                (_packagedShowData?.Length ?? 0).ToString("N0"),
                totalSize);
            HasPackagedShow = true;
        }
        catch (Exception ex)
        {
            PackageStatusMessage = string.Format(FindLocalizedStringOrReturnTheKey(ConstStrings.SettingsPackageError), ex.Message);
        }
        finally
        {
            // Always cleared, so the package command becomes usable again after both success and
            // failure.
            IsPackaging = false;
        }
    }

    [ReactiveCommand]
    private async Task SaveBinAsync()
    {
        // With no packaged data yet there is nothing to write, and no dialog is opened.
        if (_packagedShowData == null)
        {
            return;
        }

        try
        {
            string showName = Services.ConfigurationStore.Current.ShowName;
            // An empty or whitespace show name falls back to the fixed name "ralbenor_show", so the
            // suggested file name is never just the extension.
            string defaultName = string.IsNullOrWhiteSpace(showName) ? "ralbenor_show" : showName;

            string? fileName = await Services.DialogManager
                .ShowSaveFileDialogAsync(
                    FindLocalizedStringOrReturnTheKey(ConstStrings.SettingsSaveShowPackageTitle),
                    expectedExtension: RalbenorHwBinFileExtension,
                    initialFilename: defaultName + RalbenorHwBinFileExtension,
                    cancellationToken: CancellationToken.None)
                .ConfigureAwait(true);

            // A cancelled save dialog returns null or empty; nothing is written and the status
            // message stays unchanged.
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }


            // Writes the most recently packaged bytes as they are, replacing any existing file at
            // that path.
            await IO.File.WriteAllBytesAsync(fileName, _packagedShowData).ConfigureAwait(true);

            PackageStatusMessage = string.Format(
                FindLocalizedStringOrReturnTheKey(ConstStrings.SettingsPackageSavedTo), IO.Path.GetFileName(fileName));
        }
        catch (Exception ex)
        {
            PackageStatusMessage = string.Format(
                FindLocalizedStringOrReturnTheKey(ConstStrings.SettingsPackageError), ex.Message);
        }
    }
}
