/*
 * Sends ESP polls and broadcast factory resets, and listens asynchronously against a device
 * registry until cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Output.DeviceRegistry;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;

namespace RALBENOR.Output.OutputDevices.ESP;

public interface IEspDeviceDetector
{
  void SendEspPoll();
  void BroadcastEspFactoryReset();
  Task ListenAsync(IDeviceRegistry registry, CancellationToken cancellationToken);
}
