/*
 * Represents one subscriber to the receiver: an opcode mask, an optional source-address filter, a
 * handler, and a removal callback supplied when it is created. Accepts decides for each packet
 * whether the handler should see it, and Dispose runs the removal callback at most once.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALBENOR.Utils;

namespace RALBENOR.Output.ArtNetReceive
{
    /// <summary>
    /// A live subscription to <see cref="IArtNetReceiver"/>.
    ///
    /// Disposing it removes the subscriber from the set, in either order relative
    /// to receiver disposal.
    /// </summary>
    internal sealed class Subscription : IDisposable
    {
        private int _disposed; // 0 = live, 1 = disposed. Interlocked for idempotency.

        public ArtNetOpCodeFlags Opcodes { get; }
        public ArtNetSourceFilter? SourceFilter { get; }
        public ArtNetPacketHandler Handler { get; }

        public Subscription(ArtNetOpCodeFlags opcodes, ArtNetSourceFilter? sourceFilter, ArtNetPacketHandler handler, Action<Subscription> remove)
        {
            Opcodes = opcodes;
            SourceFilter = sourceFilter;
            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
            _remove = remove ?? throw new ArgumentNullException(nameof(remove));
        }

        private readonly Action<Subscription> _remove;

        public bool Accepts(in ArtNetPacketRef packet)
        {
            // A packet passes only if its opcode shares at least one set bit with the mask, so a
            // zero mask rejects every packet.
            if ((Opcodes & packet.OpCode) == 0)
                return false;

            if (SourceFilter != null && !SourceFilter(packet.Source.Address))
                return false;

            return true;
        }

        public void Dispose()
        {
            // Exchange returns the previous value, so only the first of several or concurrent
            // Dispose calls sees 0 and runs the removal callback.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;

            _remove(this);
        }
    }
}
