/*
 * Declares a handler whose signature matches an event raised with ArtNet packet arguments.
 */
using ArtNet.Packets;
using ArtNet.Sockets;
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices.ArtNet
{
    public interface IArtNetReceiver
    {
        void ReceivePacket(object sender, NewPacketEventArgs<ArtNetPacket> e);
    }
}
