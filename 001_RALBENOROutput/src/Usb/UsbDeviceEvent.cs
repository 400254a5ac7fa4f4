namespace RALBENOR.Output.Usb;

/// <summary>
/// Immutable event emitted when a COM port / D2XX device is attached or detached.
/// </summary>
public sealed record UsbDeviceEvent(
    ushort VendorId,
    ushort ProductId,
    string ProductName,
    string SerialNumber,
    string PortName,
    UsbDeviceEventType EventType,
    string DevicePath = "");

/// <summary>
/// Direction of a USB device event.
/// </summary>
public enum UsbDeviceEventType
{
    /// <summary>
    /// Classification and registration run only for Attached events; Detached events go through a
    /// separate removal path.
    /// </summary>
    Attached,
    Detached,
}
