/*
 * Describes the device configurator dialog's view model as read-only state plus reactive commands.
 * Device readings, addresses and versions are exposed as preformatted strings. Busy state is one
 * general flag plus four per-operation flags, and configuration is held as a default and a working
 * view model. Query commands produce an IRalbenorDevice that the fill and update commands take as
 * input. Dispose is declared directly on the interface rather than inherited from IDisposable.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Reactive;
using RALBENOR.Output;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Dialogs;

public interface IRalbenorDeviceConfiguratorDialogViewModel
{
    string BootId { get; }
    string BootIdVersion { get; }
    string CurrentGateway { get; }
    string CurrentIp { get; }
    ReadOnlyObservableCollection<string> RalbenorLedColourNames { get; }
    string Eth3V3ReadingMillivolts { get; }
    string FirmwareId { get; }
    IFirmwareSelectorViewModel FirmwareSelectorViewModel { get; }
    string FirmwareVersion { get; }
    bool IsBusy { get; }
    bool IsQueryConfig { get; }
    bool IsQueryHwInfo { get; }
    bool IsSettingConfig { get; }
    bool IsFactoryResetting { get; }
    string LinkSpeed { get; }
    string MacAddress { get; }
    ReadOnlyCollection<string> PortAssignmentTypes { get; }
    string VBusReadingMillivolts { get; }
    string VUsb3v3ReadingMillivolts { get; }
    string VUsbReadingMillivolts { get; }
    /// <summary>
    /// Both bounds are bytes, so any range a view builds from them lies within 0 to 255.
    /// </summary>
    byte DmxRepeatRateMin { get; }
    byte DmxRepeatRateMax { get; }

    /// <summary>
    /// Default and working configurations share one view model type, so the same bindings can serve
    /// either one.
    /// </summary>
    IRalbenorDeviceConfigurationViewModel DefaultConfig { get; }
    IRalbenorDeviceConfigurationViewModel WorkingConfig { get; }
    void Dispose();
    ReactiveCommand<Unit, Unit> FactoryResetCommand { get; }
    ReactiveCommand<IRalbenorDevice, Unit> FillConfigPropertiesFromDeviceCommand { get; }
    ReactiveCommand<IRalbenorDevice, Unit> FillInformationPropertiesFromDeviceCommand { get; }
    /// <summary>
    /// Query commands yield an IRalbenorDevice, the input type of the Fill and Update commands, so their
    /// results can be piped straight in.
    /// </summary>
    ReactiveCommand<Unit, IRalbenorDevice> GetRalbenorDeviceWithDefaultConfigCommand { get; }
    /// <summary>
    /// Unlike QueryHwInfoCommand, this query takes a device as input as well as returning one.
    /// </summary>
    ReactiveCommand<IRalbenorDevice, IRalbenorDevice> QueryConfigCommand { get; }
    ReactiveCommand<Unit, IRalbenorDevice> QueryHwInfoCommand { get; }
    ReactiveCommand<Unit, Unit> SetConfigCommand { get; }
    ReactiveCommand<IRalbenorDevice, Unit> UpdateArtNetDeviceCommand { get; }
}
