/*
 * Creates background senders from a job, an interval and a logger; IsSending reports the sending
 * state.
 */
using RALBENOR.Data.Logger;

namespace RALBENOR.Output.Network;

public interface INetworkUniverseBackgroundSenderFactory
{
  bool IsSending { get; }
  INetworkUniverseBackgroundSender Create(ISendOutputJob job, int intervalMilliseconds, IRalbenorLogger logger);
}
