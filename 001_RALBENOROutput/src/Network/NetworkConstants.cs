using System.Net;
using RALBENOR.Output.OutputDevices.ESP;

namespace RALBENOR.Output.Network;

/// <summary>Addresses and ports of the ESP node exchange.</summary>
public static class NetworkConstants
{
    /// <summary>Where polls and factory resets go: every node on the segment.</summary>
    public static readonly IPAddress BroadcastAddress = IPAddress.Broadcast;

    /// <summary>The port ESP nodes take polls on.</summary>
    public const ushort ESP_POLL_REQUEST_PART1 = EspConstants.Port;

    /// <summary>The port ESP nodes answer polls on.</summary>
    public const ushort ESP_POLL_REPLY_PART1 = EspConstants.Port;
}
