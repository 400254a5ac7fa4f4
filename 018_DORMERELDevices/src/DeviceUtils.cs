/*
 * Static helpers that build repeated byte runs and convert addresses. Dotted IPv4 strings and
 * colon-separated MAC strings are converted to and from byte arrays, and IPv4 strings can also be
 * packed into a uint. A search finds a byte pattern near the start of a buffer. Inputs are checked
 * with CommunityToolkit guards or explicit exceptions.
 */
using System;
using System.Linq;
using CommunityToolkit.Diagnostics;

namespace DORMEREL.Devices;

public static class DeviceUtils
{
    /// <summary>
    /// Builds a byte run: <paramref name="repeated"/> written <paramref name="count"/> times, then
    /// <paramref name="tail"/>; e.g. an RDM discovery preamble of seven 0xFE and the 0xAA separator.
    /// </summary>
    public static byte[] BuildDataRaw(byte[] repeated, int count, byte[] tail)
    {
        var result = new byte[repeated.Length * count + tail.Length];
        for (var i = 0; i < count; i++)
            repeated.CopyTo(result, i * repeated.Length);
        tail.CopyTo(result, repeated.Length * count);
        return result;
    }

    public static string ConvertIPv4ToString(byte[] ip)
    {
        Guard.HasSizeEqualTo(ip, 4);
        return ip.Select(b => b.ToString()).Aggregate((a, b) => $"{a}.{b}");
    }


    public static uint EncodeIp(string ip)
    {
        var nodeIp = ip ?? throw new ArgumentNullException(nameof(ip), "Ip cannot be null");
        // The split is capped at 4 parts, so any extra dots stay in the last part and uint.Parse
        // then fails on it.
        var ipParts = nodeIp.Split('.', 4, StringSplitOptions.None);

        if (ipParts.Length != 4)
        {
            throw new ArgumentException("Ip can only contain 4 bytes");
        }

        var value = 0u;

        for (var i = 0; i < 4; i += 1)
        {
            value += uint.Parse(ipParts[3 - i]) << (i * 8);
        }

        return value;
    }

    public static byte[] ConvertIPv4ToBytes(string ipv4)
    {
        Guard.IsNotNullOrEmpty(ipv4);
        var bytes = ipv4.Split('.', StringSplitOptions.None);
        Guard.HasSizeEqualTo(bytes, 4);
        return bytes.Select(byte.Parse).ToArray();
    }

    public static string ConvertMacAddressToString(byte[] mac)
    {
        Guard.HasSizeEqualTo(mac, 6);
        // Each byte becomes two uppercase hex digits, e.g. "00:1A:2B:3C:4D:5E".
        return mac.Select(b => b.ToString("X2")).Aggregate((a, b) => $"{a}:{b}");
    }

    public static byte[] ConvertMacAddressToBytes(string macAddress)
    {
        Guard.IsNotNullOrEmpty(macAddress);
        var parts = macAddress.Split(':', StringSplitOptions.None);
        Guard.HasSizeEqualTo(parts, 6);
        // Each part is parsed as base-16, so upper- and lowercase digits are both accepted.
        return parts.Select(p => Convert.ToByte(p, 16)).ToArray();
    }


    /// <summary>
    /// Returns the first offset below maxOffset where dataToFind matches, or -1. For each offset
    /// tried, data must hold at least offset plus dataToFind.Length bytes, or the range slice
    /// throws.
    /// </summary>
    public static int FindDataStartIndex(byte[] data, int maxOffset, byte[] dataToFind)
    {
        var result = -1;
        for (var i = 0; i < maxOffset; i += 1)
        {
            var frame = data[i..][..dataToFind.Length];
            if (dataToFind.SequenceEqual(frame))
            {
                result = i;
                break;
            }
        }

        return result;
    }
}
