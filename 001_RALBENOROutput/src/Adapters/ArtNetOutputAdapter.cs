using System;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Merge;
using Serilog;
using ILogger = Serilog.ILogger;

namespace RALBENOR.Output.Adapters
{
    /// <summary>
    /// Output adapter for ArtNet (DMX-over-UDP) devices.
    ///
    /// Every route handed to SendFrameAsync is sent as its own ArtDmx packet:
    /// one copy of the RALBENOR universe's channel block, addressed to the device
    /// with the route's output universe.
    /// </summary>
    public sealed class ArtNetOutputAdapter : IOutputAdapter
    {
        private static readonly ILogger Logger = Log.ForContext<ArtNetOutputAdapter>();

        /// <summary>Protocol signature stamped at the start of every packet.</summary>
        private static readonly byte[] ArtDmxHeader = "Art-Net\0"u8.ToArray();

        /// <summary>
        /// Every packet goes to this one device endpoint; routes differ only by universe.
        /// </summary>
        private readonly IPEndPoint _endpoint;
        private readonly ushort _sourcePort;

        private Socket[] _sendSockets = System.Array.Empty<Socket>();
        private byte[][] _packetBuffers = System.Array.Empty<byte[]>();
        private int _boundSocketCount;

        /// <summary>
        /// A shared, externally-owned socket. When set, this adapter never
        /// opens its own socket and never disposes this one. Null for the
        /// dedicated-socket path.
        /// </summary>
        private readonly Socket? _sharedSocket;

        private volatile bool _closed;

        public ArtNetOutputAdapter(
            System.Net.IPAddress address,
            ushort sourcePort = 0,
            int port = 6454)
        {
            DeviceAddress = address.ToString();
            _endpoint = new IPEndPoint(address, port);
            _sourcePort = sourcePort;
        }

        /// <summary>
        /// Creates an adapter that sends through a shared, externally-owned socket
        /// rather than opening and binding its own.
        /// Ownership of the socket stays with the caller; Open()/Close()/Dispose()
        /// never dispose it.
        /// </summary>
        public ArtNetOutputAdapter(
            System.Net.IPAddress address,
            System.Net.Sockets.Socket sharedSocket,
            int port = 6454)
        {
            DeviceAddress = address.ToString();
            _endpoint = new IPEndPoint(address, port);
            // A non-zero source port keeps SendFrameAsync at one pipe, so the shared socket is
            // never fanned out.
            _sourcePort = 1;      // forces the shared-socket / no-extra-bind path
            _sharedSocket = sharedSocket;
        }

        public string DeviceAddress { get; }

        /// <summary>
        /// Reports connected only once at least one pipe exists and the adapter has not been
        /// closed.
        /// </summary>
        public bool IsConnected => _boundSocketCount > 0 && !_closed;

        public void Open()
        {
            _closed = false;
            // Open starts with one pipe; SendFrameAsync may widen it later.
            EnsurePipeCount(1);
        }

        public void Close()
        {
            _closed = true;

            // A shared socket is owned by whoever constructed this adapter — never
            // dispose it on their behalf.
            for (var i = 0; i < _sendSockets.Length; i++)
            {
                // A shared socket belongs to the caller and is skipped; every other pipe is
                // disposed.
                if (!ReferenceEquals(_sendSockets[i], _sharedSocket))
                    _sendSockets[i]?.Dispose();
            }

            _sendSockets = System.Array.Empty<Socket>();
            _boundSocketCount = 0;
        }

        public ValueTask SendFrameAsync(
            IOutputSnapshot snapshot,
            ImmutableArray<DeviceRouteEntry> routes,
            CancellationToken ct)
        {
            // Closed or not yet opened: nothing to send through.
            if (_closed || _boundSocketCount == 0)
                return ValueTask.CompletedTask;

            if (routes.Length == 0)
                return ValueTask.CompletedTask;

            // Each route needs its own buffer, since all are filled before any is sent.
            EnsurePacketBufferCount(routes.Length);

            // A dedicated source port can only be bound once, so it always uses a single pipe.
            var pipeCount = _sourcePort > 0 ? 1 : Math.Max(1, (int)Math.Ceiling(routes.Length / 8.0));

            if (pipeCount != _boundSocketCount)
                EnsurePipeCount(pipeCount);

            for (var i = 0; i < routes.Length; i++)
            {
                var route = routes[i];
                // RALBENOR universe numbers are 1-based and snapshot indexes 0-based, so universe 1
                // reads index 0.
                var ralbenorIdx = route.RalbenorUniverseNumber - 1;

                // Copy this route's channel block out of the snapshot frame
                // into its own destination packet buffer.
                var universeChannels = snapshot.GetUniverse(ralbenorIdx);
                // Channels start after the 18-byte header; 18 + 512 = 530, the size sent below.
                var destination = _packetBuffers[i].AsSpan(18, 512);
                universeChannels.CopyTo(destination);

                PatchArtDmxHeader(_packetBuffers[i], route.OutputUniverseNumber);
            }

            var sendSockets = _sendSockets;
            var socketCount = sendSockets.Length;

            for (var i = 0; i < routes.Length; i++)
            {
                try
                {
                    // Spreads routes evenly over the pipes: 20 routes over 3 sockets send routes
                    // 0–6 on socket 0, 7–13 on socket 1 and 14–19 on socket 2.
                    sendSockets[i * socketCount / routes.Length]
                        .SendTo(_packetBuffers[i], 0, 530, SocketFlags.None, _endpoint);
                }
                catch (ObjectDisposedException)
                {
                    // Adapter torn down mid-send.
                    return ValueTask.CompletedTask;
                }
                catch (SocketException)
                {
                    // Fire-and-forget UDP — a dropped datagram is not retried.
                    continue;
                }
            }

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Grows or shrinks the send sockets to <paramref name="desiredCount"/>.
        /// Existing sockets are kept; new ones are created by CreateAndBindSocket,
        /// and sockets beyond the new count are disposed unless shared.
        /// </summary>
        private void EnsurePipeCount(int desiredCount)
        {
            // Reads the bound count, not the array length, since Close empties both together.
            var currentCount = _boundSocketCount;

            if (desiredCount == currentCount)
                return;

            var newSockets = new Socket[desiredCount];

            for (var i = 0; i < desiredCount; i++)
            {
                // Surviving sockets are kept so their source ports stay the same across resizes.
                if (i < currentCount)
                    newSockets[i] = _sendSockets[i]; // existing socket is kept
                else
                    newSockets[i] = CreateAndBindSocket();
            }

            // Dispose only the sockets this adapter is dropping — a shared socket
            // is never closed here.
            for (var i = desiredCount; i < currentCount; i++)
            {
                if (!ReferenceEquals(_sendSockets[i], _sharedSocket))
                    _sendSockets[i]?.Dispose();
            }

            _sendSockets = newSockets;
            _boundSocketCount = desiredCount;
        }

        private Socket CreateAndBindSocket()
        {
            // With a shared socket, every pipe slot holds the same instance.
            if (_sharedSocket != null)
                return _sharedSocket;

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                // Room for 256 full 530-byte packets queued in the send buffer.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 530 * 256);
            }
            catch (SocketException)
            {
                // Not fatal — the adapter still sends with the default send
                // buffer; this only affects burst headroom.
            }

            try
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, 0xB8);
            }
            catch (SocketException)
            {
                // Not every network stack honours a TOS marking. Optional.
            }

            // If the bind fails, the socket is still returned unbound and sends from an ephemeral
            // port.
            if (_sourcePort > 0)
            {
                try
                {
                    socket.Bind(new IPEndPoint(IPAddress.Any, _sourcePort));
                }
                catch (SocketException ex)
                {
                    Logger.Warning(
                        ex,
                        "ArtNetOutputAdapter could not bind dedicated source port {Port}; " +
                        "falling back to an unbound (ephemeral) source port.",
                        _sourcePort);
                }
            }

            return socket;
        }

        private void EnsurePacketBufferCount(int desiredCount)
        {
            // Buffers only grow; a frame with fewer routes reuses the first ones.
            if (_packetBuffers.Length >= desiredCount)
                return;

            var newBuffers = new byte[desiredCount][];

            for (var i = 0; i < desiredCount; i++)
            {
                newBuffers[i] = i < _packetBuffers.Length
                    ? _packetBuffers[i]
                    : GC.AllocateArray<byte>(530, pinned: true);
            }

            _packetBuffers = newBuffers;
        }

        /// <summary>
        /// Stamps the ArtDmx header into a packet buffer:
        ///
        ///   bytes  0..8  protocol signature (ArtDmxHeader)
        ///   bytes  8..10 OpCode = 0x5000 (little-endian)
        ///   bytes 10..12 ProtVer = 14 (big-endian)
        ///   byte  12     Sequence = 0 (disabled)
        ///   byte  13     Physical = 0
        ///   bytes 14..16 universe address, little-endian
        ///   bytes 16..18 Length = 512 (big-endian)
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void PatchArtDmxHeader(byte[] buffer, ushort universeAddress)
        {
            System.MemoryExtensions.CopyTo(ArtDmxHeader, buffer.AsSpan(0, 8));

            // Bytes 0x00, 0x50 are opcode 0x5000 little-endian.
            buffer[8] = 0;
            buffer[9] = 0x50;
            buffer[10] = 0;
            buffer[11] = 14;
            buffer[12] = 0;
            buffer[13] = 0;
            // Universe 0x0102 is written as 0x02, 0x01.
            buffer[14] = (byte)(universeAddress & 0xFF);
            buffer[15] = (byte)(universeAddress >> 8);
            // Length is big-endian: 0x02, 0x00 is 512.
            buffer[16] = 2;
            buffer[17] = 0;
        }

        /// <summary>
        /// Close is skipped if the adapter is already closed.
        /// </summary>
        public void Dispose()
        {
            if (!_closed)
                Close();
        }
    }
}
