/*
 * Wraps an injected IOutputDeviceInterop for a DMX USB interface device. Each call turns a label,
 * an optional payload and an optional locker into a serializer from the output fabric, adds a
 * response handler and filter where a reply is expected, and forwards everything to DeviceInterop.
 * Request overloads return either a struct decoded by a fabric-built handler or raw packet bytes.
 * Data and frame overloads pass only a serializer and optional locker. Overloads without a locker
 * funnel into locker-taking ones with null. Disposing this object also disposes the injected
 * device interop, but not the classificator or the fabric.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;

using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;

using CommunityToolkit.Diagnostics;
using RALBENOR.Output.OutputDevices.Serializers;

namespace RALBENOR.Output.OutputDevices;

/// <summary>
/// Represents an interface for controlling DORMEREL DMX USB Interface devices.
/// </summary>
public class DormerelDmxDeviceInterop(IOutputDeviceClassificator deviceClassificator, IOutputDeviceInterop deviceInterop, IOutputFabric outputFabric)
  : IDormerelDmxDeviceInterop
{
  /// <summary>
  /// Indicates whether the object has been disposed.
  /// </summary>
  private bool _isDisposed;

  /// <summary>
  /// Represents an interface for interacting with output devices.
  /// </summary>
  private readonly IOutputDeviceClassificator _outputDeviceClassificator = deviceClassificator ?? throw new ArgumentNullException(nameof(deviceClassificator));

  /// <summary>
  /// Represents an interface for interacting with output devices.
  /// </summary>
  private readonly IOutputDeviceInterop _outputDeviceInterop = deviceInterop ?? throw new ArgumentNullException(nameof(deviceInterop));

  /// <summary>
  /// Represents the fabric used for creating output devices.
  /// </summary>
  private readonly IOutputFabric _outputFabric = outputFabric ?? throw new ArgumentNullException(nameof(outputFabric));

  /// <inheritdoc />
  public IDeviceEndpointDescription Endpoint => DeviceInterop.EndpointDescription;

  /// <summary>
  /// Represents an interface for interacting with output devices.
  /// </summary>
  private IOutputFabric OutputFabric => _outputFabric;

  #region IDormerelDmxDeviceInterop Members

  /// <inheritdoc />
  public IOutputDeviceClassificator DeviceClassificator => _outputDeviceClassificator;

  /// <inheritdoc />
  public IOutputDeviceInterop DeviceInterop => _outputDeviceInterop;

  /// <inheritdoc />
  public async Task<TResponse> SendRequestAsync<TResponse>(int labelOffset, byte label,
    CancellationToken cancellationToken) where TResponse : struct
    => await SendRequestAsync<TResponse>(labelOffset, label, (IOutputDeviceLocker)null!, cancellationToken);

  /// <inheritdoc />
  public async Task<TResponse> SendRequestAsync<TResponse>(int labelOffset, byte label, IOutputDeviceLocker locker,
    CancellationToken cancellationToken) where TResponse : struct
  {
    // The serializer is built from the label alone, unlike the overload below that also takes a
    // data array. Both then meet in the private helper that attaches the typed handler.
    var requestSerializer = OutputFabric.CreateDormerelDmxDeviceSerializer(label);
    return await SendRequestAsync<TResponse>
      (labelOffset, label, requestSerializer, locker, cancellationToken);
  }

  /// <inheritdoc />
  public async Task<TResponse> SendRequestAsync<TResponse>(int labelOffset, byte label, byte[] data,
    CancellationToken cancellationToken) where TResponse : struct
    => await SendRequestAsync<TResponse>(labelOffset, label, data, (IOutputDeviceLocker)null!, cancellationToken);

  /// <inheritdoc />
  public async Task<TResponse> SendRequestAsync<TResponse>(int labelOffset, byte label, byte[] data,
    IOutputDeviceLocker locker, CancellationToken cancellationToken) where TResponse : struct
  {
    // The payload goes into the serializer here. After that this path is identical to the
    // label-only overload.
    var requestSerializer = OutputFabric.CreateDormerelDmxDeviceSerializer(label, data);
    return await SendRequestAsync<TResponse>(labelOffset, label, requestSerializer, locker, cancellationToken);
  }

  /// <inheritdoc />
  public async Task<byte[]> SendRequestAsync(int labelOffset, byte label, byte[] data,
    CancellationToken cancellationToken)
  {
    // This path builds its filter and handler inline rather than through the fabric. Its
    // locker-taking twin below uses the fabric instead.
    var requestSerializer = OutputFabric.CreateDormerelDmxDeviceSerializer(label, data);
    // The filter matches replies by labelOffset and label, layered on the device message filter.
    var messageFilter = new LabelMessageFilter(new DormerelDmxDeviceMessageFilter(), labelOffset, label);
    // The handler is given the same filter instance that is passed separately below, so both see
    // the same matching rule. GetPacketData turns the matched packet into the returned byte array.
    var messageHandler = new DeviceMessageTypeHandler<byte[]>(messageFilter, ProManaged.DmxUsbProMk2Device.GetPacketData);

    return await DeviceInterop.SendRequestAsync(requestSerializer, messageFilter, messageHandler, cancellationToken);
  }

  /// <inheritdoc />
  public async Task<byte[]> SendRequestAsync(int labelOffset, byte label, byte[] data, IOutputDeviceLocker locker,
    CancellationToken cancellationToken)
  {
    var requestSerializer = OutputFabric.CreateDormerelDmxDeviceSerializer(label, data);

    // Here both handler and filter come from the fabric.
    var messageHandler = OutputFabric.CreateDormerelDmxDeviceMessageHandler(labelOffset, label);
    // Taking the filter from the handler keeps the separately passed filter consistent with the
    // one the handler uses.
    var messageFilter = messageHandler.Filter;

    return await DeviceInterop.SendRequestAsync(requestSerializer, messageFilter, messageHandler, locker, cancellationToken);
  }

  /// <summary>
  /// Asynchronously sends a request with the specified parameters.
  /// </summary>
  /// <typeparam name="TResponse">The type of the response.</typeparam>
  /// <param name="labelOffset">The label offset of the request.</param>
  /// <param name="label">The label of the request.</param>
  /// <param name="requestSerializer">The serializer of the request.</param>
  /// <param name="locker">The output device locker.</param>
  /// <param name="cancellationToken">The cancellation token.</param>
  /// <returns>A task representing the asynchronous operation.</returns>
  private Task<TResponse> SendRequestAsync<TResponse>(int labelOffset, byte label, IMessageSerializer requestSerializer,
    IOutputDeviceLocker locker, CancellationToken cancellationToken) where TResponse : struct
  {
    // The fabric handler carries its own filter and decodes the matched reply into TResponse. That
    // is why the DeviceInterop overloads called below take no separate filter argument.
    var messageHandler = OutputFabric.CreateDormerelDmxDeviceMessageHandler<TResponse>(labelOffset, label);

    // Locker-less public overloads arrive here with null. For example, SendRequestAsync<T>(0,
    // label, ct) reaches this line with locker null and takes the second branch, so this path
    // never hands DeviceInterop a null locker.
    return locker is not null
      ? DeviceInterop.SendRequestAsync(requestSerializer, messageHandler, locker, cancellationToken)
      : DeviceInterop.SendRequestAsync(requestSerializer, messageHandler, cancellationToken);
  }

  /// <summary>
  /// Every message part is supplied by the caller and passed through unchanged, with no fabric
  /// involvement.
  /// </summary>
  public async Task<TResponse> SendRequestAsync<TResponse>(IMessageSerializer requestSerializer, IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler,
    IOutputDeviceLocker locker, CancellationToken cancellationToken)
  {
    return await DeviceInterop.SendRequestAsync(requestSerializer, messageFilter, messageHandler, locker, cancellationToken);
  }

  /// <summary>
  /// Unlike the other request overloads, this one builds the request from the serializer itself. It
  /// then passes the built request together with an explicit device response timeout.
  /// </summary>
  public async Task<TResponse> SendRequestAsync<TResponse>(IMessageSerializer requestSerializer, IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler,
    IOutputDeviceLocker locker, TimeSpan deviceResponseTimeout, CancellationToken cancellationToken)
  {
    var request = requestSerializer.Create();
    // ConfigureAwait(false) lets the continuation run without returning to the caller's captured
    // synchronization context.
    var response = await DeviceInterop
                                  .SendRequestAsync(request, messageFilter, messageHandler, locker, deviceResponseTimeout, cancellationToken)
                                  .ConfigureAwait(false);
    
    return response;
  }
  
  /// <summary>
  /// This is the locker-less counterpart of the caller-supplied overload above.
  /// </summary>
  public async Task<TResponse> SendRequestAsync<TResponse>(IMessageSerializer requestSerializer, IMessageFilter messageFilter,
    IMessageDeviceHandler<TResponse> messageHandler, CancellationToken cancellationToken)
    => await DeviceInterop.SendRequestAsync(requestSerializer, messageFilter, messageHandler, cancellationToken);


  /// <inheritdoc />
  public async ValueTask<bool> TrySendFrameAsync(byte label, byte[] data, CancellationToken cancellationToken)
  {
    // No handler or filter is attached, so no reply is parsed here.
    var requestSerializer = OutputFabric.CreateDormerelDmxDeviceSerializer(label, data);
    // The bool from DeviceInterop is returned unchanged.
    return await DeviceInterop.TrySendFrameAsync(requestSerializer, cancellationToken);
  }

  /// <inheritdoc />
  public async ValueTask SendDataAsync<T>(byte label, T data, IOutputDeviceLocker locker, CancellationToken cancellationToken)
    where T : struct
  {
    // The struct payload T is serialized by the fabric according to the label. The locker is
    // forwarded to DeviceInterop as given.
    var requestSerializer = OutputFabric.CreateDormerelDmxDeviceSerializer(label, data);
    await DeviceInterop.SendDataAsync(requestSerializer, locker, cancellationToken);
  }

  /// <inheritdoc />
  public async ValueTask SendDataAsync<T>(byte label, T data, CancellationToken cancellationToken) where T : struct
  {
    // This is the same struct path without a locker, using DeviceInterop's locker-less send.
    var requestSerializer = OutputFabric.CreateDormerelDmxDeviceSerializer(label, data);
    await DeviceInterop.SendDataAsync(requestSerializer, cancellationToken);
  }

  /// <inheritdoc />
  public async ValueTask SendDataAsync(byte label, byte[] data, IOutputDeviceLocker locker,
    CancellationToken cancellationToken)
  {
    // This is the byte-array counterpart of the struct overload, with the locker forwarded.
    var requestSerializer = OutputFabric.CreateDormerelDmxDeviceSerializer(label, data);
    await DeviceInterop.SendDataAsync(requestSerializer, locker, cancellationToken);
  }

  /// <inheritdoc />
  public async ValueTask SendDataAsync(byte label, byte[] data, CancellationToken cancellationToken)
  {
    // The empty-payload SendDataAsync(label, ct) overload also ends here, passing an empty array.
    var requestSerializer = OutputFabric.CreateDormerelDmxDeviceSerializer(label, data);
    await DeviceInterop.SendDataAsync(requestSerializer, cancellationToken);
  }

  /// <inheritdoc />
  public async ValueTask SendDataAsync(byte label, CancellationToken cancellationToken)
    => await SendDataAsync(label, [], cancellationToken);

  protected virtual void Dispose(bool disposing)
  {
    // The flag makes repeated Dispose calls no-ops, so DeviceInterop is disposed at most once.
    if (!_isDisposed)
    {
      if (disposing)
      {
        // DeviceInterop is disposed only on the explicit path; the instance treats the injected
        // interop as its own to dispose.
        DeviceInterop.Dispose();
      }

      // The flag is set on both the explicit and the finalizer path.
      _isDisposed = true;
    }
  }

  /// <summary>
  /// Finalizes an instance of the DormerelDmxDeviceInterop class.
  /// </summary>
  ~DormerelDmxDeviceInterop()
  {
    // The finalizer path leaves DeviceInterop to its own owner.
    Dispose(disposing: false);
  }

  /// <inheritdoc />
  public void Dispose()
  {
    Dispose(disposing: true);
    // After explicit disposal the finalizer would only repeat the guarded no-op, so it is
    // suppressed.
    GC.SuppressFinalize(this);
  }

  #endregion
}
