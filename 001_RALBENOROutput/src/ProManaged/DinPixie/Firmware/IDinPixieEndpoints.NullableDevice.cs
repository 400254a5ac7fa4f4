namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>The live side of a unit - the connection and the lock in front of it</summary>
public interface IDinPixieEndpoints
{
  /// <summary>The connection for the unit at the address, or null if there is not one</summary>
  RALBENOR.Output.OutputDevices.IConnectedDevice? Device(string address);

  /// <summary>The lock for the unit at the address - nothing else talks to the driver while this is held</summary>
  RALBENOR.Output.OutputDevices.IOutputDeviceLocker Locker(string address);
}
