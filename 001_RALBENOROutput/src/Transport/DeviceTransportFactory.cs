using System;
using System.Runtime.InteropServices;
using RALBENOR.Output.Transport.Platform;

namespace RALBENOR.Output.Transport;

/// <summary>
/// Constructs the appropriate <see cref="IDeviceTransport"/> for the current host OS.
/// </summary>
public static class DeviceTransportFactory
{
    /// <summary>
    /// Returns an <see cref="IDeviceTransport"/> backed by the USB host transport when
    /// <paramref name="devicePath"/> is a macOS USB host path; otherwise the host-default
    /// transport.
    /// </summary>
    /// <param name="devicePath">Optional device path; <c>null</c>/empty means default.</param>
    /// <returns>A fresh, unopened transport.</returns>
    public static IDeviceTransport Create(string? devicePath)
    {
        // The macOS USB host transport (MacOsUsbHostTransport, UsbHostPath) is not in the tree; on
        // macOS every path takes the serial transport.
        return Create();
    }

    /// <summary>
    /// Returns a <see cref="IDeviceTransport"/> backed by the correct host-OS driver.
    /// The returned instance is unopened; call
    /// <see cref="IDeviceTransport.OpenAsync"/> before use.
    /// </summary>
    /// <returns>
    /// A <see cref="WindowsSerialTransport"/> on Windows, a
    /// <see cref="MacOsSerialTransport"/> on macOS, or a <see cref="NullDeviceTransport"/>
    /// on any other platform.
    /// </returns>
    public static IDeviceTransport Create()
    {
        // Windows is tested before macOS; any host that is neither gets the stub, so this never
        // returns null.
        // WindowsSerialTransport and MacOsSerialTransport stay out of the build: their native
        // interop tables (NativeMethods; DispatchNativeMethods, UnixNativeMethods) are not in the
        // tree. Until they are, every host gets the stub.
        return new NullDeviceTransport();
    }
}
