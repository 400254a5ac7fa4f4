using RALBENOR.Data;
using RALBENOR.Data.Logger;

namespace RALBENOR.Output.Network;

/// <summary>
/// Creates timer-driven senders; sending is under way while any of them is undisposed.
/// </summary>
public sealed class NetworkUniverseTimerSenderFactory(ITimingProvider timingProvider) : INetworkUniverseBackgroundSenderFactory
{
    private int undisposedSenders;

    public bool IsSending => Volatile.Read(ref undisposedSenders) > 0;

    public INetworkUniverseBackgroundSender Create(ISendOutputJob job, int intervalMilliseconds, IRalbenorLogger logger)
    {
        Interlocked.Increment(ref undisposedSenders);
        return new NetworkUniverseTimerSender(timingProvider, logger, job, intervalMilliseconds,
            () => Interlocked.Decrement(ref undisposedSenders));
    }
}
