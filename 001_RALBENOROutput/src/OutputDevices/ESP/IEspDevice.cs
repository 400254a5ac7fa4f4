/*
 * Maps each of the two ESP poll-reply structs to an EspDeviceDescription. It also fetches a
 * description, refreshes the cached reply or sends a factory reset, each asynchronously and
 * cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using DORMEREL.Devices;

namespace RALBENOR.Output.OutputDevices.ESP;

public interface IEspDevice
{
  EspDeviceDescription ConvertToDescription(EspConstants.EspPollReplyType0 reply);
  EspDeviceDescription ConvertToDescription(EspConstants.EspPollReplyType1 reply);
  Task<EspDeviceDescription> GetEspDeviceDescriptionAsync(CancellationToken cancellationToken);
  Task SendFactoryResetRequestAsync(CancellationToken cancellationToken);
  Task<EspDeviceDescription> UpdateCacheReplyAsync(CancellationToken cancellationToken);
}
