/*
 * Wraps one UDP peer as a connected device. The constructor registers a listener on the peer's
 * port with the shared UDP hub, using a filter from the device fabric that accepts all messages.
 * The listener passes every datagram to HandleIncomeUdpMessage, which keeps only those whose
 * source matches this endpoint and appends them to IncomedMessages. SendAsync writes straight to
 * the hub, and DisposeAsync removes the listener once, so every instance must be disposed to
 * release its hub registration.
 */
using System.Runtime.InteropServices;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices;

namespace RALBENOR.Output.Network;

public sealed class UdpDevice : IConnectedDevice
{
    public UdpDevice(IDeviceEndpointDescription endpoint, IUdpHub udpHub, IRalbenorLogger logger, IDeviceFabric? deviceFabric = null, IMessageBuffer? messageBuffer = null)
    {
        // Guard.IsOfType checks the exact runtime type, so any other IDeviceEndpointDescription
        // throws here; the cast and null check below only give the compiler a non-null
        // UdpEndpointDescription.
        Guard.IsOfType<UdpEndpointDescription>(endpoint,nameof(endpoint));
        Guard.IsNotNull(udpHub, nameof(udpHub));
        Guard.IsNotNull(logger, nameof(logger));
        
        var udpEndpoint = endpoint as UdpEndpointDescription;
        Guard.IsNotNull(udpEndpoint, nameof(endpoint));
        Endpoint = udpEndpoint;
        UdpHub = udpHub;
        Logger = logger;
        DeviceFabric = deviceFabric ?? DORMEREL.Devices.DeviceFabric.Instance;
        IncomedMessages = messageBuffer ?? new MessageBuffer($"iniceDevice_{endpoint}");
        // The listener goes live during construction, so messages can arrive before ConnectAsync
        // is called.
        MessageHandler = CreateUdpInputMessageHandler();
    }
    private IRalbenorLogger Logger { get; }
    private ISourceMessageHandler? MessageHandler { get; set; }

    private ISourceMessageHandler CreateUdpInputMessageHandler()
    {
        var dmxMessageFilter = DeviceFabric.CreateAllMessageFilter();
        var sourceMessageHandler = DeviceFabric.CreateActionSourceMessageHandler(dmxMessageFilter,HandleIncomeUdpMessage);
        // An IPEndPoint port always lies in 0–65535, so this conversion cannot overflow.
        var port = Convert.ToUInt16(Endpoint.IpEndpoint.Port);
        UdpHub.AddListener(port, sourceMessageHandler);
        return sourceMessageHandler;
    }
    
    public IOutputDeviceLogger? DeviceInteropLogger
    {
        get => _deviceInteropLogger;
        set
        {
            _deviceInteropLogger = value;
            // The buffer gets the same logger, so received-data logging in the buffer follows this
            // setting.
            IncomedMessages.ChangeLogger(value);
        }
    }
    
    public void HandleIncomeUdpMessage(IDeviceEndpointDescription source, byte[] message)
    {
        var messageAsString = BitConverter.ToString(message);
        Logger.LogDebug($"{nameof(HandleIncomeUdpMessage)} - {Endpoint.Endpoint} --- from: {source.Endpoint} --- {messageAsString}");
        if(Endpoint.Equals(source))
        {
            Logger.LogDebug($"{nameof(HandleIncomeUdpMessage)} - Received message - " + messageAsString);
            DeviceInteropLogger?.LogReceive(Endpoint.Endpoint, message);
            IncomedMessages.AddData(message);
        }
        else
        {
            Logger.LogDebug($"{nameof(HandleIncomeUdpMessage)} - Ignored message - " + messageAsString);
        }
    }
    
    public IMessageBuffer IncomedMessages { get; }

    private UdpEndpointDescription Endpoint { get; }
    private IUdpHub UdpHub { get; }
    private IDeviceFabric DeviceFabric { get; }
    
    // Disposal state: 0 = open, non-zero = disposed. Set once, by DisposeAsync.
    private int _disposalState;
    private volatile IOutputDeviceLogger? _deviceInteropLogger;

    /// <summary>
    /// Reports connected from construction until DisposeAsync runs.
    /// </summary>
    public bool IsConnected => !IsDisposed;
    private bool IsDisposed => Volatile.Read(ref _disposalState) != 0;

    public ValueTask ConnectAsync(CancellationToken cancellationToken)
    {
        // UDP needs no connection; the listener is registered at construction.
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        return ValueTask.CompletedTask;
    }

    public ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        // Sending is synchronous and completes immediately.
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(IsDisposed, this);

        // The caller's array may be passed to the hub and logger without a copy.
        var bytes = ToContiguousBytes(data);
        _deviceInteropLogger?.LogSend(Endpoint.Endpoint, bytes);

        var port = Convert.ToUInt16(Endpoint.IpEndpoint.Port);
        var ipAddress = Endpoint.IpEndpoint.Address;
        UdpHub.Send(ipAddress, port, bytes);
        return ValueTask.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange lets only the first call proceed; a concurrent second call returns at once
        // without waiting for the first to finish.
        if (Interlocked.Exchange(ref _disposalState, 1) != 0)
            return;

        var handlerToRemove = MessageHandler;
        MessageHandler = null;

        if (handlerToRemove is not null)
        {
            try
            {
                var port = Convert.ToUInt16(Endpoint.IpEndpoint.Port);
                // CancellationToken.None keeps listener removal from being cut short, and any
                // failure is logged instead of thrown out of disposal.
                await UdpHub.RemoveListenerAsync(port, handlerToRemove, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
    }

    /// <summary>
    /// A 512-byte array wrapped whole is returned as is; a 512-byte slice at offset 18 of a larger
    /// array is copied with ToArray.
    /// </summary>
    private static byte[] ToContiguousBytes(ReadOnlyMemory<byte> data)
    {
        // Reuse the backing array when the memory covers it whole; otherwise copy.
        if (MemoryMarshal.TryGetArray(data, out var segment)
            && segment.Array is not null
            && segment.Offset == 0
            && segment.Count == segment.Array.Length)
        {
            return segment.Array;
        }

        return data.ToArray();
    }
}
