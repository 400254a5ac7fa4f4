using RALBENOR.Data;
using RALBENOR.Merge;
using Serilog;

namespace RALBENOR.VstPlugin.Ipc;

/// <summary>A connection endpoint, role-neutral. Server transport accepts connections; client transport connects.</summary>
public interface ITransport : IAsyncDisposable
{
    /// <summary>Raised when a complete frame has been read off the wire.</summary>
    event Action<ReadOnlyMemory<Byte>> FrameReceived;

    /// <summary>Lifecycle signal.</summary>
    event Action<TransportState> StateChanged;

    /// <summary>
    /// SessionChannel hands over whole frames; framing on the wire belongs to the transport.
    /// </summary>
    ValueTask SendAsync(ReadOnlyMemory<Byte> frame, CancellationToken ct = default);
    ValueTask StopAsync ();
}

public enum Role : Byte
{
    Client = 0,
    Server = 1,
}

public enum TransportState : Byte
{
    Idle         = 0,
    Connecting   = 1,
    Connected    = 2,
    Disconnected = 3,
    Incompatible = 4,
    Busy         = 5,
}
