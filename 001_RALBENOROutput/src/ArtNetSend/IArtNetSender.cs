using System;
using System.Net;

namespace RALBENOR.Output.ArtNetSend;

/// <summary>
/// Transmit-side UDP helper for Art-Net packets.
/// </summary>
public interface IArtNetSender : IDisposable
{
    /// <summary>
    /// Send addresses one explicit endpoint; SendBroadcast and SendUnicast take only an address.
    /// </summary>
    void Send( byte[] packet, IPEndPoint destination );

    void SendBroadcast( byte[] packet, IPAddress broadcastAddress );

    void SendUnicast( byte[] packet, IPAddress destinationAddress );
}
