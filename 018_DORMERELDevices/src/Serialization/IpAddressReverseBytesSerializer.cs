using System;
using System.Linq;
using System.Net;
using CommunityToolkit.Diagnostics;

namespace DORMEREL.Devices.Serialization;

internal sealed class IpAddressReverseBytesSerializer : GenericDataSerializer<IPAddress>
{
    public override IPAddress Deserialize(byte[] data)
    {
        Guard.IsNotNull(data);
        
        // Copies the input first, so reversing leaves the caller's array unchanged.
        var bytes = data.ToArray();

        Array.Reverse(bytes);
        return new IPAddress(bytes);
    }

    public override byte[] Serialize(IPAddress data)
    {
        Guard.IsNotNull(data);
        
        var bytes = data.GetAddressBytes();

        Array.Reverse(bytes);
        return bytes;
    }

    /// <summary>
    /// Loopback is the IPv4 address, so BinarySize is 4.
    /// </summary>
    public override int BinarySize => IPAddress.Loopback.GetAddressBytes().Length;
}
