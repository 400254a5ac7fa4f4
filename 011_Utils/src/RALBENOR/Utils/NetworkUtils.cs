/*
 * Lists IPv4 interfaces. A fixed loopback entry always comes first, followed by one entry for each
 * IPv4 unicast address on every interface that is not down.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RALBENOR.Utils;

/// <summary>
/// Network Utils
/// </summary>
public class NetworkUtils
{
    /// <summary>
    /// Localhost
    /// </summary>
    public static readonly string LOCALHOST = "127.0.0.1";

    /// <summary>
    /// Placeholder MAC text used for the loopback entry and for interfaces that report no physical
    /// address.
    /// </summary>
    private static readonly string Empty = "0:0:0:0:0:0";

    /// <summary>
    /// Netmask for Adapter Ipv4
    /// </summary>
    public const string NetworkMaskIPv4ForOneAddapter = "255.255.255.255";

    /// <summary>
    /// Gets the network interfaces.
    /// </summary>
    /// <returns>List of interface</returns>
    public static List<NetworkInterfaceMeta> GetNetworkInterfaces()
    {
        List<NetworkInterfaceMeta> addresses = new()
        {
            new NetworkInterfaceMeta
            {
                Name = "LOCALHOST",
                IpAddress = LOCALHOST,
                MacAddress = Empty,
                NetworkMask = NetworkMaskIPv4ForOneAddapter
            }
        };

        foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces in any state other than Down are kept, including those with unknown or
            // testing status.
            if (i.OperationalStatus == OperationalStatus.Down)
                continue;
            foreach (UnicastIPAddressInformation ip in i.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.Address.ToString() != "127.0.0.1")
                {
                    var address = ip.Address.ToString();
                    string mask = ip.IPv4Mask.ToString();
                    string mac = i.GetPhysicalAddress().ToString();
                    if (mac.Length == 0) mac = Empty;

                    addresses.Add(new NetworkInterfaceMeta
                    {
                        Name = i.Name,
                        IpAddress = address,
                        MacAddress = mac,
                        NetworkMask = mask
                    });
                }
            }
        }

        return addresses;
    }
}
