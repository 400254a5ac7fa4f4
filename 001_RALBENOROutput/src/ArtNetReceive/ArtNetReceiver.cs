using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALBENOR.Utils;

namespace RALBENOR.Output.ArtNetReceive
{
    /// <summary>
    /// Single owner of the ArtNet UDP listener.
    ///
    /// Dispatch model: handlers are dispatched synchronously on the receive thread,
    /// in subscription order, with a borrowed (ref struct) packet view. Two
    /// structural consequences, both deliberate:
    ///   1. A handler must never block. It runs on the receive thread.
    ///   2. The packet view must never be retained past handler return — the
    ///      receive buffer is overwritten on the next datagram.
    /// </summary>
    public sealed partial class ArtNetReceiver : IArtNetReceiver
    {
        /// <summary>
        /// One pinned 2048-byte buffer is reused for every datagram, which is why packet views may
        /// not outlive their handler.
        /// </summary>
        private readonly byte[] _buffer = GC.AllocateArray<byte>(2048, pinned: true);

        // Copy-on-write subscriber set: dispatch reads with no lock and no
        // enumeration cost, which is exactly the read profile of a receive loop.
        private readonly object _writeLock = new();
        private ImmutableArray<Subscription> _subscribers = ImmutableArray<Subscription>.Empty;

        private Socket? _socket;
        private Thread? _thread;
        private volatile bool _running;
        private volatile bool _disposed;

        private long _received;
        private long _dispatched;
        private long _dropped;

        public bool IsRunning => _running;

        public void Start()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ArtNetReceiver));
            if (_running) return;

            ClaudeDebugLog.Write("▶️ ArtNetReceiver.Start START");

            // ReuseAddress lets other processes bind port 6454 alongside this listener, and the 1
            // MB receive buffer absorbs bursts while handlers run.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 1024 * 1024);

            _socket.EnableBroadcast = true;
            // The one-second receive timeout lets the loop wake up and see that running has been
            // cleared.
            _socket.ReceiveTimeout = 1000;
            _socket.Bind(new IPEndPoint(IPAddress.Any, 6454));

            ClaudeDebugLog.Write($"✅ ArtNetReceiver bound: {_socket.LocalEndPoint}");

            // Set before the thread starts so the loop does not exit on its first check.
            _running = true;

            _thread = new Thread(ReceiveLoop)
            {
                Name = "ArtNetReceiver.Listener:6454",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal,
            };
            _thread.Start();
        }

        public void Stop()
        {
            if (!_running) return;

            _running = false;

            // Closing the socket unblocks a pending receive; errors from a socket that is already
            // closed are ignored.
            try { _socket?.Close(); } catch { }
            _socket?.Dispose();
            _socket = null;

            // The join is bounded at two seconds, so Stop can return while a slow handler is still
            // running.
            _thread?.Join(TimeSpan.FromSeconds(2));
            _thread = null;

            ClaudeDebugLog.Write(
                $"📈 ArtNetReceiver stopped | Received: {_received} | Dispatches: {_dispatched} | Dropped: {_dropped}");
        }

        /// <summary>
        /// Subscribers are added under the write lock as a new immutable array, so a dispatch
        /// already in progress keeps the old set.
        /// </summary>
        public IDisposable Subscribe(
            ArtNetOpCodeFlags opcodes,
            ArtNetSourceFilter? sourceFilter,
            ArtNetPacketHandler handler)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ArtNetReceiver));
            if (handler == null) throw new ArgumentNullException(nameof(handler));

            var subscription = new Subscription(opcodes, sourceFilter, handler, Unsubscribe);

            lock (_writeLock)
            {
                _subscribers = _subscribers.Add(subscription);
            }

            // The total is read outside the lock, so it can already be stale when logged.
            ClaudeDebugLog.Write(
                $"🔗 ArtNetReceiver.Subscribe: {opcodes}, filter={(sourceFilter == null ? "none" : "address")}, total={_subscribers.Length}");

            return subscription;
        }

        private void Unsubscribe(Subscription subscription)
        {
            lock (_writeLock)
            {
                _subscribers = _subscribers.Remove(subscription);
            }

            ClaudeDebugLog.Write($"🔓 ArtNetReceiver.Unsubscribe: {subscription.Opcodes}, total={_subscribers.Length}");
        }

        private void Dispatch(in ArtNetPacketRef packet)
        {
            // One snapshot of the array per datagram; changes made meanwhile take effect on the
            // next packet.
            var subscribers = _subscribers;

            for (var i = 0; i < subscribers.Length; i++)
            {
                var subscription = subscribers[i];

                if (!subscription.Accepts(in packet))
                    continue;

                try
                {
                    subscription.Handler(in packet);
                    // Counts only handler calls that return without throwing.
                    Interlocked.Increment(ref _dispatched);
                }
                catch (Exception ex)
                {
                    // A faulting handler must not starve the subscribers behind it.
                    ClaudeDebugLog.Write($"⚠️ ArtNetReceiver handler fault: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            Stop();

            // Cleared after Stop, so no dispatch is running when the set is emptied; tokens
            // disposed later remove from an empty array and do nothing.
            lock (_writeLock)
            {
                _subscribers = ImmutableArray<Subscription>.Empty;
            }
        }
    }
}
