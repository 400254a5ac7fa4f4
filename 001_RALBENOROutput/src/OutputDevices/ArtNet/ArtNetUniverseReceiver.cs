/*
 * Receives Art-Net traffic for one configured device. Once StartAsync registers this receiver with
 * the shared monitor, the monitor calls ReceivePacket for each packet. Poll packets get a poll
 * reply that describes the device. DMX packets from the device's subnet are decoded into a
 * universe borrowed from the listener's cache, stamped with source and arrival time, and passed
 * back to the listener. Dispose unregisters with the same address, mask and port that were used at
 * start.
 */
using ArtNet.Enums;
using ArtNet.Packets;
using ArtNet.Sockets;
using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Output.Network;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.OutputDevices.ArtNet
{
    public class ArtNetUniverseReceiver : IUniverseReceiver, IArtNetReceiver
    {
        private IUniverseDeserializer Deserializer { get; }

        private ArtNetDeviceDescription ArtNetDeviceDescription { get; }

        private IArtNetMonitor ArtNetMonitor { get; }

        private ITimingProvider TimingProvider { get; }

        private IPAddress IpAddress{ get; }

        private INetworkAddressClassificator NetworkAddressClassificator { get; }

        /// <summary>
        /// Can be set after construction; while it is null, DMX packets are dropped without being
        /// decoded.
        /// </summary>
        public IUniverseListener UniverseListener { get; set; }

        public ArtNetUniverseReceiver(ArtNetDeviceDescription artNetDevice, IUniverseDeserializer deserializer, IArtNetMonitor artNetMonitor, ITimingProvider timingProvider, INetworkAddressClassificator networkAddressClassificator)
        {
            ArtNetDeviceDescription = artNetDevice ?? throw new ArgumentNullException(nameof(artNetDevice));
            Deserializer = deserializer ?? throw new ArgumentNullException(nameof(deserializer));
            ArtNetMonitor = artNetMonitor ?? throw new ArgumentNullException(nameof(artNetMonitor));
            TimingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
            NetworkAddressClassificator = networkAddressClassificator ?? throw new ArgumentNullException(nameof(networkAddressClassificator));
            // Parsed once here, so a malformed NetworkAddress fails at construction rather than
            // when a poll is answered.
            IpAddress = IPAddress.Parse(ArtNetDeviceDescription.NetworkAddress);
        }

        public void ReceivePacket(object sender, NewPacketEventArgs<ArtNetPacket> e)
        {
            if (e.Packet.OpCode == ArtNetOpCodes.Poll) //Reply to the Art-Net address with an ArtPollReply Packet
            {
                var artPollReplyPackage = new ArtPollReplyPacket
                {
                    LongName = ArtNetDeviceDescription.Name,
                    ShortName = ArtNetDeviceDescription.ShortName,
                    Port = ArtNetDeviceDescription.Port,
                    IpAddress = IpAddress.GetAddressBytes()
                };

                // The reply goes straight back to the polling node's own address and port, taken
                // from the packet's source endpoint.
                ArtNetMonitor.Send(artPollReplyPackage.ToArray(), true, e.Source.Address, Convert.ToUInt16(e.Source.Port));
            }
            else if (e.Packet.OpCode == ArtNetOpCodes.Dmx)
            {
                // A DMX op code whose packet is not of the DMX packet type is ignored, as is any
                // op code other than Poll and Dmx.
                if (e.Packet is ArtNetDmxPacket dmx)
                {
                    ProcessDmxPacket(e.Source, dmx);
                }
            }
        }

        public virtual string GetNodeName(IPEndPoint endpoint)
        {
            if (endpoint is null)
                throw new ArgumentNullException(nameof(endpoint));


            return $"{endpoint}";
        }


        public void ProcessDmxPacket(IPEndPoint source, ArtNetDmxPacket dmxPacket)
        {

            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (dmxPacket is null)
            {
                throw new ArgumentNullException(nameof(dmxPacket));
            }

            if (UniverseListener is null)
            {
                return;
            }

            if (source.Address != IPAddress.Broadcast)
            {
                var networkAddress = ArtNetDeviceDescription.NetworkAddress;
                var sourceAddress = source.Address.ToString();
                var networkMask = ArtNetDeviceDescription.NetworkMask;

                // The device's own mask is passed for both sides, so the sender is judged against
                // the receiver's subnet, and packets from outside it are dropped.
                if (!NetworkAddressClassificator.IsFromTheSameSubnet(networkAddress, networkMask, sourceAddress, networkMask))
                {
                    return;
                }
            }

            // The time is read before decoding, so the stamp marks arrival rather than the end of
            // deserialization.
            var receivedAt = TimingProvider.GetNowUtc();

            // The universe object comes from the listener's cache and is handed back to the same
            // listener through AddUniverse once it is filled.
            var universe = UniverseListener.GetUniverseFromCache();

            Deserializer.DeserializeDataToUniverse(dmxPacket.Universe, dmxPacket.DmxData, universe);
            universe.Source = GetNodeName(source);
            universe.ReceivedAtUtc = receivedAt;

            UniverseListener.AddUniverse(universe);
        }

        public void Dispose()
        {
            ArtNetMonitor.RemoveReceiver(ArtNetDeviceDescription.NetworkAddress,
                ArtNetDeviceDescription.NetworkMask,
                ArtNetDeviceDescription.Port, this);
            GC.SuppressFinalize(this);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Registration is keyed by address, mask and port; Dispose must pass the same three
            // values to remove this instance.
            ArtNetMonitor.AddReceiver(ArtNetDeviceDescription.NetworkAddress,
                ArtNetDeviceDescription.NetworkMask,
                ArtNetDeviceDescription.Port, this);

            return Task.CompletedTask;

        }
    }

}
