/*
 * Opens a device by its path and then moves raw bytes over it: writes, reads into a caller's
 * buffer that return the count, resets and a close. IsOpen and DevicePath describe the current
 * connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.Transport;

/// <summary>
///   Boundary between this application and the operating-system USB
///   infrastructure.
/// </summary>
public interface IDeviceTransport : IAsyncDisposable
{
    bool IsOpen { get; }
    string? DevicePath { get; }

    ValueTask OpenAsync(string devicePath, CancellationToken cancellationToken);
    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);
    ValueTask ResetAsync(CancellationToken cancellationToken);
    ValueTask CloseAsync();
}
