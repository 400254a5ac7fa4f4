using System;

namespace RALBENOR.Output.ArtNetReceive;

/// <summary>
/// Receives Art-Net packets on a background thread and dispatches them to subscribers.
/// </summary>
public interface IArtNetReceiver : IDisposable
{
    /// <summary>True while the background receive thread is running.</summary>
    bool IsRunning { get; }

    /// <summary>
    /// Starts the background receive thread. No-op if already started. Throws
    /// <see cref="System.Net.Sockets.SocketException"/> if the UDP port could not be
    /// bound (for example the port is in use by another process).
    /// </summary>
    void Start();

    /// <summary>Stops the receive thread and waits for it to finish.</summary>
    void Stop();

    /// <summary>
    /// Subscribes with a source address filter. Packets for which
    /// <paramref name="sourceFilter"/> returns false are dropped before the handler
    /// sees them. Pass null for no filtering. Dispose the returned token to unsubscribe.
    /// </summary>
    IDisposable Subscribe( ArtNetOpCodeFlags opcodes, ArtNetSourceFilter? sourceFilter, ArtNetPacketHandler handler );
}
