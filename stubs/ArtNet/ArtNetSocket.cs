// Stand-in for the "ArtNet" package's ArtNet.Sockets: a UDP socket that sends Art-Net packets and
// raises NewPacket for each Art-Net datagram it receives (real UDP work, no other transport).
using System.Net;
using System.Net.Sockets;
using ArtNet.IO;
using ArtNet.Packets;

namespace ArtNet.Sockets
{
    public class NewPacketEventArgs<TPacketType> : EventArgs
    {
        public NewPacketEventArgs(IPEndPoint source, TPacketType packet)
        {
            Source = source;
            Packet = packet;
        }

        public IPEndPoint Source { get; }
        public TPacketType Packet { get; }
    }

    public class ArtNetSocket : Socket
    {
        public const int Port = 0x1936;
        private CancellationTokenSource? _cts;

        public ArtNetSocket() : base(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
        }

        public event EventHandler<NewPacketEventArgs<ArtNetPacket>>? NewPacket;

        public bool PortOpen { get; private set; }
        public IPAddress LocalIP { get; private set; } = IPAddress.Any;
        public IPAddress LocalSubnetMask { get; private set; } = IPAddress.Any;

        /// <summary>Binds to the port (shared with other listeners) and starts receiving.</summary>
        public void Open(IPAddress localIp, IPAddress localSubnetMask, int port = Port)
        {
            LocalIP = localIp;
            LocalSubnetMask = localSubnetMask;
            SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Bind(new IPEndPoint(localIp, port));
            PortOpen = true;
            _cts = new CancellationTokenSource();
            _ = ReceiveLoopAsync(_cts.Token);
        }

        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            var data = new ArtNetRecieveData();
            while (!token.IsCancellationRequested)
            {
                SocketReceiveFromResult result;
                try
                {
                    result = await ReceiveFromAsync(data.buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), token);
                }
                catch (Exception) when (token.IsCancellationRequested || !PortOpen)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }

                data.DataLength = result.ReceivedBytes;
                var packet = ArtNetPacket.Create(data);
                if (packet != null)
                    NewPacket?.Invoke(this, new NewPacketEventArgs<ArtNetPacket>((IPEndPoint)result.RemoteEndPoint, packet));
            }
        }

        public void SendTo(ArtNetPacket packet, IPAddress address) => SendTo(packet.ToArray(), new IPEndPoint(address, Port));

        public new void SendTo(byte[] data, EndPoint endpoint) => base.SendTo(data, endpoint);

        public new void Close()
        {
            PortOpen = false;
            _cts?.Cancel();
            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            PortOpen = false;
            _cts?.Cancel();
            base.Dispose(disposing);
        }
    }
}
