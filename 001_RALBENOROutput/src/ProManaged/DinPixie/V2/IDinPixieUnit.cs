using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// What a device is as this application knows it - what it answered when first reached, and how it has
/// answered since: a DIN Pixie v2, a V1, or a v2 bootloader.
/// </summary>
public interface IDinPixieUnit : IAsyncDisposable
{
    /// <summary>
    /// Replaced as a whole when the unit changes; each change raises Changed.
    /// </summary>
    DinPixieUnitSnapshot Snapshot { get; }
    event EventHandler? Changed;

    /// <summary>Starts a command, following the wire exchange to its terminal</summary>
    Task<DinPixieOperation> StartOperationAsync(byte opcode, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);

    /// <summary>Starts a save of the unit's settings</summary>
    Task<DinPixieOperation> StartConfigSaveAsync(DinPixieConfigSave save, CancellationToken cancellationToken);

    /// <summary>Starts a command and waits for its whole exchange</summary>
    Task<DinPixieFrame> RequestAsync(byte opcode, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);

    /// <summary>A V1 unit's state, null on a v2 or unknown unit</summary>
    DinPixieDeviceState? State { get; }
    event EventHandler? StateChanged;

    /// <summary>Offers a frame received off the connection to the unit</summary>
    void OfferStreamFrame(DinPixieStreamFrame frame);

    /// <summary>
    /// Outputs being fed from USB rather than from the stored show.
    /// </summary>
    IReadOnlySet<byte> UsbFedOutputs { get; }

    /// <summary>True while another application has this unit's stream</summary>
    bool IsStreamClaimed { get; }

    /// <summary>Claims the stream for the returned scope's lifetime</summary>
    IDisposable ClaimStream();

    /// <summary>
    /// Lower-level show transfers; Transfers tracks them by kind.
    /// </summary>
    IDinPixieShowClient Shows { get; }

    /// <summary>The show transfers of this unit</summary>
    DinPixieShowTransfers Transfers { get; }
}
