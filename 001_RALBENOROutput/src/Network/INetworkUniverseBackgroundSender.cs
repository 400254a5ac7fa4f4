/*
 * A disposable background sender whose interval in milliseconds can be updated.
 */
namespace RALBENOR.Output.Network;

public interface INetworkUniverseBackgroundSender : IDisposable
{
  void UpdateSendingInterval(int intervalMilliseconds);
}
