namespace RALBENOR.Data.Models.Devices;

/// <summary>
/// Which discovery channel produced a network-device entry (Art-Net IpConfigReplyPacket vs
/// the ESP-style text-poll path).
/// </summary>
public enum DiscoverySource
{
    /// <summary>
    /// Entry found through Art-Net IpConfigReplyPacket replies.
    /// </summary>
    ArtNet,
    Esp,
    /// <summary>USB CDC device probed via <see cref="IUsbDeviceInfoDescriptor"/> (e.g. X-Touch Mini).</summary>
    Usb,
    /// <summary>Statically instantiated on every app start, never goes through discovery.</summary>
    BuiltIn,

    /// <summary>RALBENOR-HW WiFi gateway reached by polling (same text-probe mechanics as <see cref="Esp"/>; tags and reports as RALBENOR-HW).</summary>
    RalbenorHwGateway,

    /// <summary>ESP-poll reply from a network node (NET or sACN type).</summary>
    Net,

    /// <summary>ESP-poll reply from any other node type.</summary>
    Service
}
