using System.Collections.ObjectModel;
using System.Windows.Input;
using RALBENOR.Models;
using RALBENOR.Models.Devices;
using RALBENOR.Models.Universe;

namespace RALBENOR.ViewModels;

/// <summary>
/// Handles devices and the bindings between RALBENOR universes and device output universes.
/// </summary>
public interface IDevicesPageViewModel
{
    ICommand ConfigureDeviceCommand { get; }

    ICommand AddUniverseBindingCommand { get; }

    ICommand DeleteSelectedBindingCommand { get; }

    Output.IOutputService OutputService { get; }

    IDeviceListItemViewModel SelectedDevice { get; set; }

    ReadOnlyObservableCollection<IDeviceListItemViewModel> Devices { get; }

    ReadOnlyObservableCollection<RalbenorUniverseDescription> Universes { get; }

    RalbenorUniverseDescription SelectedRalbenorUniverse { get; set; }

    /// <summary>
    /// Overloads cover binding from an RALBENOR universe to a device item or to explicit output
    /// universes.
    /// </summary>
    void BindFromUniverse(RalbenorUniverseDescription universe, IDeviceListItemViewModel deviceListItem);

    void BindFromUniverse(RalbenorUniverseDescription universe, OutputUniverseDescriptions universeDescriptions);

    /// <summary>
    /// Rebinds the RALBENOR universe to a device universe or to a selectable output universe.
    /// </summary>
    void BindToUniverse(RalbenorUniverseDescription universe, DeviceUniverseRebindDescription deviceUniverseRebindDescription);

    void BindToUniverse(RalbenorUniverseDescription universe, SelectableDeviceOutputUniverseDescription deviceOutputUniverseDescription);

    /// <summary>
    /// Returns the RALBENOR universes from startUniverse onward that could take the binding, sized by
    /// device, count or descriptions.
    /// </summary>
    RalbenorUniverseDescription[] GetBindingUniverseCandidates(RalbenorUniverseDescription startUniverse, IDeviceListItemViewModel deviceListItem);

    RalbenorUniverseDescription[] GetBindingUniverseCandidates(RalbenorUniverseDescription startUniverse, int count);

    RalbenorUniverseDescription[] GetBindingUniverseCandidates(RalbenorUniverseDescription startUniverse, OutputUniverseDescriptions universeDescriptions);

    void UpdateDeviceUniverseBindings(IDeviceListItemViewModel device);

    void UpdateUniverses(IDeviceListItemViewModel device);

    void RemoveBindingFromTheSelectedDevice(Data.UniverseBindingDescription universeBindingDescription);

    /// <summary>
    /// Removes the binding for one output universe number on the device.
    /// </summary>
    void RemoveBinding(IDeviceListItemViewModel device, ushort outputUniverseNumber);

    void SetDeviceOutputUniverseNumbers(IDeviceListItemViewModel device);

    void UpdateRequiredFields(IDeviceListItemViewModel device);

    /// <summary>
    /// Switches the node browser between the device view and the universe view.
    /// </summary>
    void SetNodeBrowserToDeviceMode();

    void SetNodeBrowserToUniverseMode();

    OutputUniverseDescriptions GetSelectedDeviceUniverses();

    /// <summary>
    /// Lists the output universes on the given devices that can be bound to this RALBENOR universe.
    /// </summary>
    System.Collections.Generic.IEnumerable<SelectableDeviceOutputUniverseDescription> GetOutputUniverses
        (RalbenorUniverseDescription ralbenorUniverseDescription,
        System.Collections.Generic.IEnumerable<IDeviceListItemViewModel> devices);

    void UpdateRalbenorUniverses();

    void SelectedRalbenorUniverseChanged(RalbenorUniverseDescription ralbenorUniverse);

    /// <remarks>Public to make it testable</remarks>
    void LicenseChanged();

    /// <summary>
    /// Called when the selection changes. It is public so tests can call it directly.
    /// </summary>
    void SelectedDeviceChanged(IDeviceListItemViewModel selectedDevice);
}
