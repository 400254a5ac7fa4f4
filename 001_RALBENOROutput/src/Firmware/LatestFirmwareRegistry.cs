/*
 * Static lookup from a device type to the newest firmware version it lists, returning null for any
 * type it does not list.
 */
using RALBENOR.Data;
using RALBENOR.Data.Models;

namespace RALBENOR.Output.Firmware;

public static class LatestFirmwareRegistry
{
    /// <summary>
    /// For DinPixie, the major version picks the line: a current major of 4 or more gives 4.15,
    /// while anything lower, including the default 0, gives 1.169.
    /// </summary>
    public static FirmwareVersion? GetLatestVersion(DeviceType type, int currentMajorVersion = 0) =>
        type switch
        {
            DeviceType.DinPixie => currentMajorVersion >= 4 ? new FirmwareVersion(4, 15) : new FirmwareVersion(1, 169),
            DeviceType.DmxUsbPro => new FirmwareVersion(15, 13),
            DeviceType.DmxUsbProMk2 => new FirmwareVersion(15, 13),
            DeviceType.DormerelKyberPixel => new FirmwareVersion(1, 84),
            DeviceType.DormerelOctoPixel => new FirmwareVersion(1, 4),
            _ => null
        };

    /// <summary>
    /// Fixed value that GetLatestVersion does not consult; each read builds a new instance.
    /// </summary>
    public static FirmwareVersion DinPixie2Latest => new FirmwareVersion(4, 1);
}
