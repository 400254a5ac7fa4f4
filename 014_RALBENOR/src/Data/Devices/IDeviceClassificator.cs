using System.Collections.Generic;

namespace RALBENOR.Data.Devices;

/// <summary>
/// Tells patched devices from the others (<see cref="DeviceClassificator"/>).
/// </summary>
public interface IDeviceClassificator
{
    IEnumerable<OutputConfig> GetPatchedDevices(IEnumerable<OutputConfig> devices);
    bool IsPatched(IOutputConfig config);
}
