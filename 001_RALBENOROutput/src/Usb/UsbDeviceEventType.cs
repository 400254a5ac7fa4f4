/*
 * Kind carried by UsbDeviceEvent: a device appearing or going away.
 */
namespace RALBENOR.Output.Usb;

public enum UsbDeviceEventType
{
    Arrived,
    Removed,
}
