using System.Net;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices;

namespace RALBENOR.Output.Network;

public sealed class UdpEndpointDescription : IDeviceEndpointDescription, IEquatable<UdpEndpointDescription>
{
    public UdpEndpointDescription(IPEndPoint endpoint)
    {
        // The argument name reported on failure is the literal "IPAddress".
        Guard.IsNotNull(endpoint, "IPAddress");
        IpEndpoint = endpoint;
    }

    public IPEndPoint IpEndpoint { get; }

    public string Endpoint => $"{IpEndpoint.Address}:{IpEndpoint.Port}";


    public bool Equals(UdpEndpointDescription? other)
    {
        if (other == null) return false;
        // The port is ignored. Two endpoints on one address but different ports compare equal.
        return other.IpEndpoint.Address.Equals(IpEndpoint.Address);
    }

    public override bool Equals(object? obj) => obj is UdpEndpointDescription other && Equals(other);

    /// <summary>
    /// Hashes the address alone, which is consistent with Equals ignoring the port.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(IpEndpoint.Address);
    
    
}
