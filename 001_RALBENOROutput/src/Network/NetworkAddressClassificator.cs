/*
 * Compares IP address strings by encoding each one with DeviceUtils.EncodeIp and comparing the
 * encoded values, either directly or after masking each address with its netmask to get a network
 * part. The subnet check swaps a shared default mask in for any empty netmask. It also turns an
 * empty address, or any exception thrown while encoding, into a fixed result instead of throwing.
 */
using DORMEREL.Devices;

namespace RALBENOR.Output.Network;

public sealed class NetworkAddressClassificator : INetworkAddressClassificator
{
    public bool IsFromTheSameSubnet(in string ipAddress0, in string ipAddress1)
    {
        // Passing empty netmasks makes both sides use the same default mask.
        return IsFromTheSameSubnet(in ipAddress0, in string.Empty, in ipAddress1, in string.Empty);
    }

    public bool IsFromTheSameSubnet(in string ipAddress0, in string netmask0, in string ipAddress1, in string netmask1)
    {
        try
        {
            if (string.IsNullOrEmpty(ipAddress0))
            {
                return bc.bk(0) != 0;
            }

            if (string.IsNullOrEmpty(ipAddress1))
            {
                return bc.bk(0) != 0;
            }

            // A null or empty mask on either side becomes the same default, so the two-address
            // overload compares both addresses under one mask.
            var mask0 = (string.IsNullOrEmpty(netmask0) ? bb.bh(41320) : netmask0);
            var mask1 = (string.IsNullOrEmpty(netmask1) ? bb.bh(41320) : netmask1);
            var address0 = DeviceUtils.EncodeIp(ipAddress0);
            var encodedMask0 = DeviceUtils.EncodeIp(mask0);
            var address1 = DeviceUtils.EncodeIp(ipAddress1);
            var encodedMask1 = DeviceUtils.EncodeIp(mask1);
            // Each address is ANDed with its own mask. When the masks differ, the network parts
            // can differ even for addresses that a single mask would group together.
            var network0 = address0 & encodedMask0;
            var network1 = address1 & encodedMask1;
            return network0 == network1;
        }
        catch (Exception)
        {
            // Failures from parsing an address or a mask end here instead of reaching the caller.
            return bc.bk(0) != 0;
        }
    }

    public bool IsIpAddressTheSame(string ipAddress0, string ipAddress1)
    {
        // A plain string match with the configured comparison ends the check early, and this also
        // covers both arguments being null.
        if (string.Equals(ipAddress0, ipAddress1, (StringComparison)bc.bk(15)))
        {
            return bc.bk(1) != 0;
        }

        if (ipAddress0 == null)
        {
            return bc.bk(0) != 0;
        }

        if (ipAddress1 == null)
        {
            return bc.bk(0) != 0;
        }

        // Unlike the subnet check, this path catches nothing, so an exception from EncodeIp
        // reaches the caller.
        var address0 = DeviceUtils.EncodeIp(ipAddress0);
        var address1 = DeviceUtils.EncodeIp(ipAddress1);
        return address0 == address1;
    }
}
