/*
 * Builds background senders and counts how many are alive, which lets IsSending report whether any
 * sender is active. Each sender is wrapped in a private tracker. The tracker's first Dispose
 * lowers the shared count and disposes the real sender. The count changes only through Interlocked
 * and is read with Volatile, so creation and disposal can happen on different threads.
 */
using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Logger;

namespace RALBENOR.Output.Network;

public sealed class NetworkUniverseBackgroundSenderFactory : INetworkUniverseBackgroundSenderFactory
{
    private readonly ITimingProvider _timingProvider;
    private int _activeSendersCount;

    public NetworkUniverseBackgroundSenderFactory(ITimingProvider timingProvider)
    {
        _timingProvider = timingProvider ?? throw new ArgumentNullException(bb.bh(41241));
    }

    /// <summary>
    /// Compares the live count against a fixed threshold. The volatile read makes a decrement done
    /// on another thread visible here.
    /// </summary>
    public bool IsSending => Volatile.Read(in _activeSendersCount) > bc.bk(0);

    public INetworkUniverseBackgroundSender Create(ISendOutputJob job, int intervalMilliseconds, IRalbenorLogger logger)
    {
        NetworkUniverseBackgroundSender networkUniverseBackgroundSender = new NetworkUniverseBackgroundSender(_timingProvider, logger, intervalMilliseconds, job);
        // The count goes up only after the sender is constructed, so a constructor that throws
        // leaves the count unchanged.
        Interlocked.Increment(ref _activeSendersCount);
        return new TrackedSender(this, networkUniverseBackgroundSender);
    }

    private sealed class TrackedSender : INetworkUniverseBackgroundSender, IDisposable
    {
        private readonly NetworkUniverseBackgroundSenderFactory _factory;
        private readonly NetworkUniverseBackgroundSender _sender;
        /// <summary>
        /// Disposal flag that is swapped atomically, so repeated or concurrent Dispose calls lower
        /// the count at most once.
        /// </summary>
        private int _disposed;

        public TrackedSender(NetworkUniverseBackgroundSenderFactory factory, NetworkUniverseBackgroundSender sender)
        {
            _factory = factory;
            _sender = sender;
        }

        public void UpdateSendingInterval(int intervalMilliseconds)
        {
            _sender.UpdateSendingInterval(intervalMilliseconds);
        }

        public void Dispose()
        {
            // Only a call that finds the previous flag value still zero lowers the count and
            // disposes the sender.
            if (Interlocked.Exchange(ref _disposed, bc.bk(1)) == 0)
            {
                Interlocked.Decrement(ref _factory._activeSendersCount);
                _sender.Dispose();
            }
        }
    }
}
