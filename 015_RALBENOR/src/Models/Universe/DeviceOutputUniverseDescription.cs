/*
 * Builds the label and delete command for one device-to-universe output binding on the devices
 * page. The label is fixed when the object is built: a method abbreviation, the device address and
 * the universe number. Deleting passes the device and universe number back to the page view model,
 * which owns the bindings.
 */
using System.Windows.Input;
using RALBENOR.DependencyInjection;
using RALBENOR.Models.Devices;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Models.Universe;

public sealed class DeviceOutputUniverseDescription : RalbenorBaseViewModel
{
    private readonly ushort _universeNumber;
    private readonly IDeviceListItemViewModel _device;
    private readonly IDevicesPageViewModel _devicesPageViewModel;
    private readonly string _shortName;
    private readonly ICommand _deleteCommand;
    private readonly bool _selected;

    public ushort UniverseNumber => _universeNumber;
    public IDeviceListItemViewModel Device => _device;

    public DeviceOutputUniverseDescription(ViewModelServices services, ushort universeNumber, IDeviceListItemViewModel device, IDevicesPageViewModel devicesPageViewModel)
        : base(services)
    {
        _universeNumber = universeNumber;
        _device = device;
        _devicesPageViewModel = devicesPageViewModel;

        // Computed once in the constructor, so later config changes do not update the label.
        _shortName = GetShortName();
        _deleteCommand = BuildReactiveCommand(DeleteCommandExecute);
    }

    private string GetShortName()
    {
        // Extract method from the device config
        string methodAbbreviation;
        var config = Device.Config;

        // Art-Net unicast and broadcast get fixed abbreviations, and other methods use the
        // config's display name.
        switch (config.Method)
        {
            case RALBENOR.Data.OutputMethod.ArtNet:
                methodAbbreviation = "ANU";
                break;
            case RALBENOR.Data.OutputMethod.Broadcast:
                methodAbbreviation = "ANB";
                break;
            default:
                methodAbbreviation = config.DisplayName;
                break;
        }

        // Show as "method.address: universeNumber"
        string prefix = $"{methodAbbreviation}.{config.Address}";
        if (prefix.Length > 10)
        {
            prefix = prefix.Substring(0, 10) + "...";
        }

        return $"{prefix}: {UniverseNumber}";
    }

    public string ShortName => _shortName;
    public ICommand DeleteCommand => _deleteCommand;
    public bool Selected => _selected;

    /// <summary>
    /// The page view model matches the binding by device and universe number.
    /// </summary>
    private void DeleteCommandExecute() => _devicesPageViewModel.RemoveBinding(Device, UniverseNumber);
}
