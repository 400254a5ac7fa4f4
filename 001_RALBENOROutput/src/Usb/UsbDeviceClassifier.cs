/*
 * Maps a USB attach event to a device type by first switching on the vendor ID and then using
 * either a serial-prefix test or a case-insensitive product-name table. Any unknown vendor, or a
 * name missing from the chosen table, gives null. For example, VID 0x0403 with product
 * "dormereldmxusbpro" gives DORMEREL_DMX_USB_PRO. The same display name can map to different types
 * depending on the vendor: the PolarVision USB name gives RALBENOR_INPUT under FTDI but
 * DORMEREL_DMX_USB_PRO_3_0 under GigaDevice.
 */
using RALBENOR.Data;

namespace RALBENOR.Output.Usb;

/// <summary>
/// Classifies a <see cref="UsbDeviceEvent"/> to a <see cref="DeviceType"/> by vendor ID.
/// Devices reporting no vendor ID are classified by serial prefix; FTDI and GigaDevice
/// devices are classified by product name.
/// </summary>
public static class UsbDeviceClassifier
{
    /// <summary>
    /// Consulted only for VID_GIGADEVICE events.
    /// </summary>
    private static readonly Dictionary<string, DeviceType> _devicesByName =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["SCC LED SENTINEL-PRO/LITE V3.0"] = DeviceType.DORMEREL_DMX_USB_PRO_3_0,
            [OutputDevices.DeviceUniverseCapabilities.DisplayNamePolarVisionUsb]
                = DeviceType.DORMEREL_DMX_USB_PRO_3_0,
        };

    /// <summary>
    /// Consulted only for VID_FTDI events.
    /// </summary>
    private static readonly Dictionary<string, DeviceType> _ftdiDevicesByName =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["DormerelDmxUsbPro"] = DeviceType.DORMEREL_DMX_USB_PRO,
            ["Dormerel DMX USB Pro Mk2"] = DeviceType.DORMEREL_DMX_USB_PRO_MK2_A,
            ["SCC LED SENTINEL-PRO/LITE V3.0"] = DeviceType.DORMEREL_DMX_USB_PRO_3_0,
            [OutputDevices.DeviceUniverseCapabilities.DisplayNamePolarVisionUsb]
                = DeviceType.RALBENOR_INPUT,
        };

    public const ushort VID_GIGADEVICE = 0x28E9;
    public const ushort VID_FTDI = 0x0403;
    public const ushort PID_GD32 = 0x018A;

    public static DeviceType? Classify(UsbDeviceEvent e)
    {
        // For example, VID 0x28E9 with product "SCC LED SENTINEL-PRO/LITE V3.0" selects the
        // GigaDevice table and gives DORMEREL_DMX_USB_PRO_3_0, while a vendor ID of 0x1234 falls
        // through to null.
        DeviceType? result = e.VendorId switch
        {
            0              => ClassifyBySerial(e.SerialNumber),
            VID_FTDI       => Lookup(_ftdiDevicesByName, e.ProductName),
            VID_GIGADEVICE => Lookup(_devicesByName, e.ProductName),
            _              => null,
        };

        return result;
    }

    private static DeviceType? ClassifyBySerial(string serialNumber)
    {
        // The match ignores case, so a serial such as "coltbnc0042" is classified as well.
        if (serialNumber.StartsWith("COLTBNC", StringComparison.OrdinalIgnoreCase))
        {
            return DeviceType.SCC_LED_SENTINEL_PRO_TWO;
        }
        return null;
    }

    /// <summary>
    /// TryGetValue makes a missing name give null instead of throwing.
    /// </summary>
    private static DeviceType? Lookup(
        Dictionary<string, DeviceType> lookup, string productName)
        => lookup.TryGetValue(productName, out var result) ? result : null;
}
