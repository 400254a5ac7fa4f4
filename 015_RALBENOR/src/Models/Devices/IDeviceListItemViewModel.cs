using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Models.Devices;

/// <summary>
/// Row in the device list, pairing stored configuration with live runtime state.
/// </summary>
public interface IDeviceListItemViewModel
{
    bool Selected { get; set; }
    string DeviceId { get; }

    DeviceConfigState Config { get; }
    DeviceRuntimeState RuntimeState { get; }
}

/// <summary>
/// Row that maps one RALBENOR universe to a device output universe.
/// </summary>
public interface IDeviceUniverseBindingItemViewModel
{
    bool Selected { get; set; }

    /// <summary>
    /// RALBENOR internal Universe number.
    /// </summary>
    ushort RalbenorUniverse { get; }

    /// <summary>
    /// Target output universe number.
    /// </summary>
    ushort OutputUniverse { get; }
}
