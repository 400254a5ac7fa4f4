namespace RALBENOR.Data.Models.Network;

/// <summary>
/// One DMX universe; Channels holds the raw slot bytes.
/// </summary>
public interface IUniverse
{
    ushort Id { get; set; }
    byte[] Channels { get; }

    /// <summary>
    /// Adapter/source identifier for traceability in UI/logs (e.g. "DMX.Art-Net", "DMX.sACN").
    /// </summary>
    string Source { get; set; }

    /// <summary>
    /// UTC timestamp of reception.
    /// </summary>
    System.DateTimeOffset ReceivedAtUtc { get; set; }
}
