using DORMEREL.Devices;

namespace RALBENOR.Output.OutputDevices.ESP;

//Diffrentor between OutputConfig accross versions of Esp firmware
public interface IEspConfigCreator
{
  /// <summary>
  /// Builds an OutputConfig from a raw poll reply; the reply layout depends on the firmware
  /// version.
  /// </summary>
  RALBENOR.Data.OutputConfig Create(IDeviceEndpointDescription endpoint, byte[] espPollReply, IEspReplyCache cache);
}
