using System.Net;
using ArtNet.Packets;
using RALBENOR.Output.OutputDevices.ArtNet;

namespace RALBENOR.Output
{
    /// <summary>
    /// Provides functions to send and receive ArtNet packages.
    /// </summary>
    public interface IArtNetMonitor
    {
        /// <summary>
        /// Add a receiver which will obtain all packages coming in on a port matching the configuration.
        /// </summary>
        /// <param name="address">IP address to bind this device ArtNet node on.</param>
        /// <param name="mask">Broadcast address mask.</param>
        /// <param name="port">UDP port number to bind this device ArtNet node on.</param>
        void AddReceiver(string address, string mask, ushort port, IArtNetReceiver receiver);

        /// <summary>
        /// Remove a receiver which will obtain all packages coming in on a port matching the configuration.
        /// </summary>
        /// <param name="address">IP address to bind this client ArtNet  on.</param>
        /// <param name="mask">Broadcast address mask.</param>
        /// <param name="port">UDP port number to bind this client on.</param>
        void RemoveReceiver(string address, string mask, ushort port, IArtNetReceiver receiver);

        /// <summary>
        /// Send an ArtNet packet.
        /// </summary>
        void Send(ArtNetDmxPacket packet, bool enableBroadcast, IPAddress destinationAddress, ushort destinationPort);

        /// <summary>
        /// Send packet to the port.
        /// </summary>
        void Send(byte[] data, bool enableBroadcast, IPAddress destinationAddress, ushort destinationPort);
    }
}
