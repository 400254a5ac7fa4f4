/*
 * Adds or replaces struct replies for an endpoint and reads them back by generic type through a
 * Try-pattern lookup.
 */
using DORMEREL.Devices;

namespace RALBENOR.Output.OutputDevices.ESP;

public interface IEspReplyCache
{
  void AddOrReplace<T>(IDeviceEndpointDescription endpoint, T reply) where T : struct;
  bool TryGetReply<T>(IDeviceEndpointDescription endpoint, out T reply) where T : struct;
}
