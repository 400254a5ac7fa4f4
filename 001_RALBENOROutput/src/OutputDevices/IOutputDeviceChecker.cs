/*
 * Answers questions about output configs: whether one is Art-Net, whether two share a subnet or
 * can reach the same device, and whether two IPs match. It also builds a config creator for a
 * device.
 */
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices;

public interface IOutputDeviceChecker
{
  IOutputConfigCreator CreateOutputConfigCreator(IOutputDevice device, OutputConfig config, IOutputHub outputHub);

  bool IsArtNetConfig(OutputConfig config);
  bool IsFromTheSameSubnet(OutputConfig config0, OutputConfig config1);
  bool CanArtNetConfigsReachTheSameDevice(OutputConfig config0, OutputConfig config1);
  bool IsIpAddressTheSame(string ipAddress0, string ipAddress1);
}
