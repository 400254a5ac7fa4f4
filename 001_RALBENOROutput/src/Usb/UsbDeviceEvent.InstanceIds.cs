namespace RALBENOR.Output.Usb;

/// <summary>What arrived or left, and which path it is</summary>
public record struct UsbDeviceEvent(UsbDeviceEventType Type, string DevicePath, string? DeviceId, string? InstanceId, string? ParentInstanceId, bool FirstAfterRefresh = false);
