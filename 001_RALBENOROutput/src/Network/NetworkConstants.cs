using System.Net;
using RALBENOR.Output.OutputDevices.ESP;

namespace RALBENOR.Output.Network;

/// <summary>Addresses and ports of the ESP node exchange.</summary>
public static class NetworkConstants
{
    /// <summary>
    /// RALBENOR_SCAN_ADDRESS, when set, is the one address the device scans (Art-Net and ESP polls)
    /// send to, instead of every interface's broadcast address.
    /// </summary>
    public static string? ScanAddress => System.Environment.GetEnvironmentVariable("RALBENOR_SCAN_ADDRESS") is { Length: > 0 } address ? address : null;

    /// <summary>Where polls and factory resets go: every node on the segment (or the scan address).</summary>
    public static IPAddress BroadcastAddress => ScanAddress is { } address ? IPAddress.Parse(address) : IPAddress.Broadcast;

    /// <summary>The port ESP nodes take polls on.</summary>
    public const ushort ESP_POLL_REQUEST_PART1 = EspConstants.Port;

    /// <summary>The port ESP nodes answer polls on.</summary>
    public const ushort ESP_POLL_REPLY_PART1 = EspConstants.Port;
}
