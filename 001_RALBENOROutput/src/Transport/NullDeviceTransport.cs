using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.Transport;

/// <summary>
/// Placeholder <see cref="IDeviceTransport"/> returned by
/// <see cref="DeviceTransportFactory"/> on hosts other than Windows and macOS.
/// </summary>
/// <remarks>
/// <para>
/// This stub lets callers construct the default <see cref="DeviceTransportFactory.Create()"/>
/// transport on hosts without a platform-specific driver. Open, write, read and reset
/// throw <see cref="PlatformNotSupportedException"/>.
/// </para>
/// </remarks>
public sealed class NullDeviceTransport : IDeviceTransport, IAsyncDisposable
{
    /// <summary>
    /// Starts empty so DevicePath is never null, even before OpenAsync is called.
    /// </summary>
    private string devicePath = string.Empty;

    /// <inheritdoc />
    public string DevicePath
    {
        get => devicePath;
        private set => devicePath = value;
    }

    /// <inheritdoc />
    public bool IsOpen => false;

    /// <inheritdoc />
    public ValueTask OpenAsync(string devicePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The path is recorded before throwing, so DevicePath shows what was requested even though
        // the open fails.
        DevicePath = devicePath ?? string.Empty;
        // Open always throws, so IsOpen stays false and no write, read or reset ever runs against
        // a device.
        throw Unsupported(nameof(OpenAsync));
    }

    /// <inheritdoc />
    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw Unsupported(nameof(WriteAsync));
    }

    /// <inheritdoc />
    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw Unsupported(nameof(ReadAsync));
    }

    /// <inheritdoc />
    public ValueTask ResetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw Unsupported(nameof(ResetAsync));
    }

    /// <inheritdoc />
    public ValueTask CloseAsync()
    {
        // Close and dispose succeed without doing anything, so cleanup code can run unchanged on
        // hosts where open was refused.
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The message names the platform from RuntimeInformation so the failure report shows which
    /// host refused the operation.
    /// </summary>
    private static PlatformNotSupportedException Unsupported(string operation)
    {
        return new PlatformNotSupportedException(
            $"{nameof(NullDeviceTransport)}.{operation} is not supported on "
            + RuntimeInformation.OSDescription
            + ". The FTDI D2XX FTDEIBUS device interface, FTDI FT2xx, USB1.1/AOA 2.0 (experimental), "
            + "or FixedUsb transports are Windows-only today. Run RALBENOR on a Windows host "
            + "to talk to a connected compatible device, or select a serial transport port for the web "
            + "bridge.");
    }
}
