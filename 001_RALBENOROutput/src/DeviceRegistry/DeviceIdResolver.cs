using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;

namespace RALBENOR.Output.DeviceRegistry;

/// <summary>
/// The registry id of the device a piece of evidence describes, by the same rule as saved configs
/// (<see cref="DeviceIdHelper"/>): serial, MAC or address, with type and method.
/// </summary>
public static class DeviceIdResolver
{
    public static string ComputeDeviceId(DeviceEvidence evidence) =>
        DeviceIdHelper.ComputeDeviceId(evidence.SerialNumber, evidence.RawMacAddress, evidence.RawAddress, evidence.Type, evidence.OutputMethod);
}
