/*
 * Combines an async send of a byte buffer, connect and connection status with an incoming-message
 * buffer and a swappable logger; disposal is asynchronous.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.OutputDevices;

/// <summary>
/// Interface for devices with explicit connection lifecycle.
/// </summary>
public interface IConnectedDevice : IAsyncDisposable
{
  ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);
  bool IsConnected { get; }
  ValueTask ConnectAsync(CancellationToken cancellationToken);
  IOutputDeviceLogger DeviceInteropLogger { get; set; }
  IMessageBuffer IncomedMessages { get; }
}
