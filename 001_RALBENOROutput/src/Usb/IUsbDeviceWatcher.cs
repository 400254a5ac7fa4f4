using System;

namespace RALBENOR.Output.Usb;

/// <summary>
/// Events keep coming after Start until the watcher is disposed.
/// </summary>
public interface IUsbDeviceWatcher : IDisposable
{
    /// <summary>Raised for each device that arrives or leaves</summary>
    event Action<UsbDeviceEvent> DeviceEvent;

    /// <summary>Announces the devices that are already attached, then everything that arrives or leaves, until disposed</summary>
    void Start();

    /// <summary>Re-announces the devices that are there</summary>
    void Refresh();
}
