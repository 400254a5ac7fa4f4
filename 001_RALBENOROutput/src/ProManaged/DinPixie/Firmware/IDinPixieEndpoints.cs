using RALBENOR.Output.OutputDevices;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// The per-address endpoint resolution the DinPixie firmware slice uses. The
/// bridging implementation is an adapter over the <see cref="DeviceContainer"/>
/// (<see cref="RALBENOR.Output.DeviceContainerDinPixieEndpoints"/>).
/// </summary>
public interface IDinPixieEndpoints
{
    /// <summary>Resolves the firmware device connection for a USB address.</summary>
    IConnectedDevice Device(string address);

    /// <summary>Resolves the locker serializing a USB address.</summary>
    IOutputDeviceLocker Locker(string address);
}
