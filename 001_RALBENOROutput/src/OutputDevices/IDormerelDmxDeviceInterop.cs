/*
 * Sends label-tagged messages to one endpoint in three payload forms: a struct, a byte array or
 * the label alone. Requests either give a label with an offset and return a struct or raw bytes,
 * or take a serializer, a filter and a handler that yield TResponse.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices.Serializers;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;

namespace RALBENOR.Output.OutputDevices;

/// <summary>
/// Frames and sends messages to an DORMEREL DMX device at one endpoint, and waits for replies.
/// </summary>
public interface IDormerelDmxDeviceInterop : IDisposable
{
  IDeviceEndpointDescription Endpoint { get; }
  /// <summary>
  /// Reports the outcome as a bool, unlike the SendDataAsync overloads, which complete with no
  /// result.
  /// </summary>
  ValueTask<bool> TrySendFrameAsync(byte label, byte[] data, CancellationToken cancellationToken);
  /// <summary>
  /// Struct payloads are limited to value types, and each payload form comes in a pair, with and
  /// without an IOutputDeviceLocker.
  /// </summary>
  ValueTask SendDataAsync<T>(byte label, T data, IOutputDeviceLocker locker, CancellationToken cancellationToken) where T : struct;
  ValueTask SendDataAsync<T>(byte label, T data, CancellationToken cancellationToken) where T : struct;
  ValueTask SendDataAsync(byte label, byte[] data, IOutputDeviceLocker locker, CancellationToken cancellationToken);
  ValueTask SendDataAsync(byte label, byte[] data, CancellationToken cancellationToken);
  /// <summary>
  /// Label-only form: there is no payload argument.
  /// </summary>
  ValueTask SendDataAsync(byte label, CancellationToken cancellationToken);
  /// <summary>
  /// These overloads pair a labelOffset with the label; the generic ones yield a struct response,
  /// and the non-generic ones return a byte array.
  /// </summary>
  Task<TResponse> SendRequestAsync<TResponse>(int labelOffset, byte label, CancellationToken cancellationToken) where TResponse : struct;
  Task<TResponse> SendRequestAsync<TResponse>(int labelOffset, byte label, IOutputDeviceLocker locker, CancellationToken cancellationToken) where TResponse : struct;
  Task<TResponse> SendRequestAsync<TResponse>(int labelOffset, byte label, byte[] data, CancellationToken cancellationToken) where TResponse : struct;
  Task<TResponse> SendRequestAsync<TResponse>(int labelOffset, byte label, byte[] data, IOutputDeviceLocker locker, CancellationToken cancellationToken) where TResponse : struct;
  Task<byte[]> SendRequestAsync(int labelOffset, byte label, byte[] data, CancellationToken cancellationToken);
  Task<byte[]> SendRequestAsync(int labelOffset, byte label, byte[] data, IOutputDeviceLocker locker, CancellationToken cancellationToken);
  /// <summary>
  /// IMessageSerializer.Create supplies the request bytes, and a message filter and a typed handler
  /// go with it to produce TResponse.
  /// </summary>
  Task<TResponse> SendRequestAsync<TResponse>(IMessageSerializer requestSerializer, IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler, IOutputDeviceLocker locker, CancellationToken cancellationToken);
  /// <summary>
  /// The only overload here that takes an explicit TimeSpan for the device response timeout.
  /// </summary>
  Task<TResponse> SendRequestAsync<TResponse>(IMessageSerializer requestSerializer, IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler, IOutputDeviceLocker locker, TimeSpan deviceResponseTimeout, CancellationToken cancellationToken);
  Task<TResponse> SendRequestAsync<TResponse>(IMessageSerializer requestSerializer, IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler, CancellationToken cancellationToken);
}
