/*
 * Links to one device endpoint: it checks the connection, registers filter and handler pairs,
 * sends serialized data, runs request-reply exchanges and reconnects. Locking is explicit:
 * LockAsync returns an IOutputDeviceLocker, which Unlock takes back and which the locker-taking
 * overloads accept.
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

public interface IOutputDeviceInterop : IDisposable
{
  IDeviceEndpointDescription EndpointDescription { get; }
  bool CheckConnected();

  /// <summary>
  /// Removal takes the same filter and handler pair that was given when adding.
  /// </summary>
  void AddHandler(IMessageFilter filter, IMessageHandler handler);
  void RemoveHandler(IMessageFilter filter, IMessageHandler handler);
  ValueTask SendDataAsync(IMessageSerializer serializer, CancellationToken cancellationToken);

  ValueTask SendDataAsync(IMessageSerializer serializer, IOutputDeviceLocker locker, CancellationToken cancellationToken);
  /// <summary>
  /// Reports the outcome as a bool, unlike SendDataAsync, which completes with no result.
  /// </summary>
  ValueTask<bool> TrySendFrameAsync(IMessageSerializer serializer, CancellationToken cancellationToken);
  /// <summary>
  /// Requests take either prebuilt bytes or an IMessageSerializer; the filter can be left out only
  /// in the serializer forms.
  /// </summary>
  Task<TResponse> SendRequestAsync<TResponse>(byte[] request, IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler, CancellationToken cancellationToken);
  Task<TResponse> SendRequestAsync<TResponse>(byte[] request, IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler, IOutputDeviceLocker locker, CancellationToken cancellationToken);
  /// <summary>
  /// The only overload here with an explicit TimeSpan response timeout.
  /// </summary>
  Task<TResponse> SendRequestAsync<TResponse>(byte[] request, IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler, IOutputDeviceLocker locker, TimeSpan deviceResponseTimeout, CancellationToken cancellationToken);
  Task<TResponse> SendRequestAsync<TResponse>(IMessageSerializer requestSerializer, IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler, CancellationToken cancellationToken);
  Task<TResponse> SendRequestAsync<TResponse>(IMessageSerializer requestSerializer, IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler, IOutputDeviceLocker locker, CancellationToken cancellationToken);
  Task<TResponse> SendRequestAsync<TResponse>(IMessageSerializer requestSerializer, IMessageDeviceHandler<TResponse> messageHandler, CancellationToken cancellationToken);
  Task<TResponse> SendRequestAsync<TResponse>(IMessageSerializer requestSerializer, IMessageDeviceHandler<TResponse> messageHandler, IOutputDeviceLocker locker, CancellationToken cancellationToken);

  ValueTask<IOutputDeviceLocker> LockAsync(CancellationToken cancellationToken);
  void Unlock(IOutputDeviceLocker locker);
  /// <summary>
  /// Reconnection can be requested on its own or under a locker already held.
  /// </summary>
  Task ReconnectAsync(CancellationToken cancellationToken);
  Task ReconnectAsync(IOutputDeviceLocker locker, CancellationToken cancellationToken);
}
