/*
 * Builds stable string identities for devices from serial, MAC or IP address, and recognizes the
 * synthetic IDs reserved for loopback and NIC-broadcast endpoints. ComputeDeviceId tries these
 * checks in order: a 127.x address, a generic broadcast device with a usable MAC, a serial, a
 * usable MAC, and finally the IP. Each result carries a prefix naming its source.
 * IsBuiltInDeviceId accepts only the loopback ID or the nic:…:broadcast form, so callers can tell
 * these apart from hardware-backed IDs.
 */
using RALBENOR.Data;
using System;

namespace RALBENOR.Data;

/// <summary>
/// Canonical identity rules for fixtures/devices.
/// </summary>
public static class DeviceIdHelper
{
    public const string LoopbackDeviceId = "builtin:loopback";
    private const string NicBroadcastPrefix = "nic:";
    private const string NicBroadcastSuffix = ":broadcast";

    /// <summary>
    /// Identity for discovered/virtual fixtures. Serial is preferred; otherwise MAC;
    /// builtin/NIC-broadcast/loopback use stable synthetic IDs instead of reusable IPs.
    /// </summary>
    public static string ComputeDeviceId(string serialNumber, string macAddress, string address)
    {
        // Passing UNKNOWN and NONE makes every caller of this overload a generic broadcast, so a
        // nonzero MAC takes precedence over the serial.
        return ComputeDeviceId(serialNumber, macAddress, address, DeviceType.UNKNOWN, OutputMethod.NONE);
    }

    public static string ComputeDeviceId(
        string serialNumber,
        string macAddress,
        string address,
        DeviceType type,
        OutputMethod method)
    {
        if (IsLoopbackAddress(address))
            return LoopbackDeviceId;

        var isGenericBroadcast = type == DeviceType.UNKNOWN && method == OutputMethod.NONE;
        if (isGenericBroadcast && !string.IsNullOrWhiteSpace(macAddress) && !IsZeroMac(macAddress))
            return NicBroadcastDeviceId(macAddress);

        if (!string.IsNullOrWhiteSpace(serialNumber))
            return "sn:" + serialNumber;
        // A MAC made only of zeros and separators counts as absent, so the ID falls through to the
        // IP.
        if (!string.IsNullOrWhiteSpace(macAddress) && !IsZeroMac(macAddress))
            return "mac:" + MacAddressHelper.NormalizeMac(macAddress);

        return "ip:" + address;
    }

    public static string NicBroadcastDeviceId(string nicMacAddress)
    {
        return NicBroadcastPrefix + MacAddressHelper.NormalizeMac(nicMacAddress) + NicBroadcastSuffix;
    }

    public static bool IsBuiltInDeviceId(string deviceId)
    {
        return deviceId switch
        {
            LoopbackDeviceId => true,
            _ when deviceId != null && deviceId.StartsWith(NicBroadcastPrefix, StringComparison.Ordinal) &&
                deviceId.EndsWith(NicBroadcastSuffix, StringComparison.Ordinal) => true,
            _ => false
        };
    }

    public static bool IsLoopbackAddress(string address)
    {
        return !string.IsNullOrEmpty(address) && address.StartsWith("127.", StringComparison.Ordinal);
    }

    public static bool IsZeroMac(string mac)
    {
        if (string.IsNullOrEmpty(mac)) return true;
        // Strips separators and zeros, so any remaining character means a nonzero digit; for
        // example "00-00-00-00-00-01" leaves "1".
        return mac.Replace(":", "").Replace("-", "").Replace("0", "").Length == 0;
    }
}
