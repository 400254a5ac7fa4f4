/*
 * Holds the name, IPv4 address, mask and MAC address of one network interface, and derives the
 * broadcast address from the address and mask.
 */
using System.Net;

namespace RALBENOR.Utils;

public class NetworkInterfaceMeta
{
    private string name = null!;
    private string ipAddress = null!;
    private string networkMask = null!;
    private string macAddress = null!;

    public string Name
    {
        get => this.name;
        set => this.name = value;
    }

    public string? IpAddress
    {
        get => this.ipAddress;
        set => this.ipAddress = value!;
    }

    public string? NetworkMask
    {
        get => this.networkMask;
        set => this.networkMask = value!;
    }

    public string? MacAddress
    {
        get => this.macAddress;
        set => this.macAddress = value!;
    }

    public string Broadcast
    {
        get
        {
            // Throws if IpAddress or NetworkMask is null or cannot be parsed.
            byte[] ipAdressBytes = IPAddress.Parse(this.IpAddress!).GetAddressBytes();
            byte[] subnetMaskBytes = IPAddress.Parse(this.NetworkMask!).GetAddressBytes();

            var broadcastAddress = new byte[ipAdressBytes.Length];
            for (var i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
            }

            return new IPAddress(broadcastAddress).ToString();
        }
    }
}
