using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Merge.Contributors;

namespace RALBENOR.Output.DmxInput;

/// <summary>
/// Service for receiving DMX input from ArtNet and serial sources.
/// </summary>
public interface IDmxInputService : IDmxInputSource, IDisposable
{
    /// <summary>
    /// Starts the service and begins processing.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task StartAsync( CancellationToken cancellationToken = default );

    /// <summary>
    /// Stops the service and releases resources.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Adds an ArtNet listening interface.
    /// </summary>
    /// <param name="address">Multicast/broadcast address to listen on.</param>
    /// <param name="port">Port to listen on.</param>
    void AddListeningInterface( IPAddress address, ushort port = 6454 );

    /// <summary>
    /// Adds an ArtNet listening interface with subnet mask.
    /// </summary>
    /// <param name="address">Network address.</param>
    /// <param name="mask">Subnet mask.</param>
    /// <param name="port">Port to listen on.</param>
    void AddListeningInterface( IPAddress address, IPAddress mask, ushort port = 6454 );

    /// <summary>
    /// Removes an ArtNet listening interface.
    /// </summary>
    /// <param name="address">Address to remove.</param>
    void RemoveListeningInterface( IPAddress address );

    /// <summary>
    /// Gets currently active listening interfaces.
    /// </summary>
    IReadOnlyList<IPAddress> ListeningInterfaces { get; }

    /// <summary>
    /// Gets the list of universes currently known.
    /// </summary>
    IReadOnlyList<ushort> ActiveUniverses { get; }

    /// <summary>
    /// Gets the snapshot store for accessing DMX data.
    /// </summary>
    UniverseSnapshotStore SnapshotStore { get; }

    /// <summary>
    /// Fires when new universes come online.
    /// </summary>
    event Action<ushort>? UniverseDiscovered;

    /// <summary>
    /// Adds a serial DMX input (e.g., Dormerel DMX USB).
    /// </summary>
    /// <param name="receiver">Dormerel Receiver to receive.</param>
    void AddSerialInput( Output.Network.IUniverseReceiver receiver );

    /// <summary>
    /// Removes serial DMX input.
    /// </summary>
    void RemoveSerialInput();

    /// <summary>
    /// Subscribes to value changes of a single channel in a universe.
    /// Dispose the returned token to unsubscribe.
    /// </summary>
    /// <param name="universe">Universe number.</param>
    /// <param name="channel">Channel number.</param>
    /// <param name="onChange">Callback invoked on change.</param>
    IDisposable Subscribe( ushort universe, ushort channel, Action<ushort, byte> onChange );

    /// <summary>
    /// Total packets received per second.
    /// </summary>
    double PacketsPerSecond { get; }

    /// <summary>
    /// Packet rate of the given universe, in packets per second.
    /// </summary>
    /// <param name="universe">Universe number.</param>
    double GetUniverseRate( ushort universe );
}
