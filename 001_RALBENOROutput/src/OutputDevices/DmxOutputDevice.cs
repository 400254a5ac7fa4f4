/*
 * An output device that hands all of its work to services supplied at construction. Sends and
 * locks go through the output hub, keyed by this device's endpoint, and connection state and
 * reconnects go through the device container. By default it reports Send as its only supported
 * method. The request-style sends first register a message handler on the hub for the endpoint,
 * then write the request, then poll the handler every 37 ms until it holds a message. The locked
 * reconnect overload takes the lock, reconnects, and releases the lock even if the reconnect
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;
using RALBENOR.Data;
using RALBENOR.Data.Logger;

namespace RALBENOR.Output.OutputDevices;

public class DmxOutputDevice : IOutputDevice
{
    private readonly string _deviceName = string.Empty;
    /// <summary>
    /// GetSupportedMethods returns this same list instance, so any change a caller makes to the
    /// returned collection changes it for this device too.
    /// </summary>
    private readonly List<OutputMethod> _outputMethods = new() { OutputMethod.Send };

    public IOutputDeviceLogger? DeviceInteropLogger { get; set; }
    public DeviceType DeviceType { get; set; } = DeviceType.WhiteRainbow12;

    public event DataReceivedHandler? DataReceived;

    public DmxOutputDevice(
        IDeviceEndpointDescription deviceEndpointDescription,
        IOutputHub outputHub,
        IDeviceContainer deviceContainer,
        ITimingProvider timingProvider,
        IRalbenorLogger logger,
        DeviceType deviceType,
        string deviceName)
    {
        // A null for any of the five services throws ArgumentNullException here, while deviceType
        // and deviceName are stored without any check.
        Endpoint = deviceEndpointDescription ?? throw new ArgumentNullException(nameof(deviceEndpointDescription));
        OutputHub = outputHub ?? throw new ArgumentNullException(nameof(outputHub));
        DeviceContainer = deviceContainer ?? throw new ArgumentNullException(nameof(deviceContainer));
        TimingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        DeviceType = deviceType;
        _deviceName = deviceName;
    }

    protected IDeviceEndpointDescription Endpoint { get; }
    protected IOutputHub OutputHub { get; }
    protected IDeviceContainer DeviceContainer { get; }
    protected ITimingProvider TimingProvider { get; }
    protected IRalbenorLogger Logger { get; }
    public string PortName => Endpoint.Endpoint;
    /// <summary>
    /// The container is queried on every read and nothing is cached, so the value tracks the
    /// current connection.
    /// </summary>
    public bool IsConnected => DeviceContainer.GetConnectedDevice(Endpoint, Logger).IsConnected;

    public ValueTask<IOutputDeviceLocker> CreateOutputLockAsync(
        CancellationToken cancellationToken)
    {
        return OutputHub.LockAsync(Endpoint, cancellationToken);
    }

    public string GetName()
    {
        return _deviceName;
    }

    public virtual ICollection<OutputMethod> GetSupportedMethods()
    {
        return _outputMethods;
    }

    public Task ReconnectAsync(
        CancellationToken cancellationToken)
    {
        return DeviceContainer.ReconnectAsync(Endpoint, Logger, cancellationToken);
    }

    public async Task ReconnectAsync(
        IOutputDeviceLocker deviceLock,
        CancellationToken cancellationToken)
    {
        // The lock is taken before the try, so Unlock runs only once the lock is held; if
        // LockAsync throws or is cancelled, Unlock is not called.
        await deviceLock.LockAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ReconnectAsync(
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            deviceLock.Unlock();
        }
    }

    public void Close()
    {
    }

    public ValueTask SendRawDataAsync(
        byte[] data,
        CancellationToken cancellationToken)
    {
        return OutputHub.SendAsync(Endpoint, data, cancellationToken);
    }

    public ValueTask SendRawDataAsync(
        byte[] data,
        IOutputDeviceLocker deviceLocker,
        CancellationToken cancellationToken)
    {
        return OutputHub.SendAsync(Endpoint, data, deviceLocker, cancellationToken);
    }

    public async ValueTask<byte[]> SendRawRequestAsync(byte[] request, Func<byte[], bool> expectingDataPredicate, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
    {
        // This filter lets every incoming message through, so expectingDataPredicate alone decides
        // which message completes the request.
        var messageFilter = new ReturnAllMessageFilter();
        var messageHandler = new PredicateMessageHandler(messageFilter, expectingDataPredicate);
        // The handler is registered before the request is sent, so a reply that arrives while the
        // send is still in progress is still caught.
        OutputHub.AddIncomedMessageHandler(Endpoint, messageFilter, messageHandler);

        await OutputHub
            .SendAsync(Endpoint, request, deviceLocker, cancellationToken)
            .ConfigureAwait(false);

        // This polls every 37 ms until the handler reports a message or the token is cancelled,
        // then returns that message.
        while (!messageHandler.MessageReady)
        {
            // Cancellation is checked only between delays, and DelayAsync is not given the token,
            // so a cancel can take up to one 37 ms interval to be seen.
            cancellationToken.ThrowIfCancellationRequested();
            await TimingProvider.DelayAsync(37).ConfigureAwait(false);
        }
        var message = messageHandler.Message;
        return message;
    }

    public async ValueTask<byte[]> SendRawRequestAsync(byte[] request, IMessageFilter messageFilter, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
    {
        // Here the caller's messageFilter decides which messages reach the handler, because this
        // handler takes no predicate of its own.
        var messageHandler  = new ReturnAllMessageHandler();
        OutputHub.AddIncomedMessageHandler(Endpoint, messageFilter, messageHandler);

        await OutputHub
            .SendAsync(Endpoint, request, deviceLocker, cancellationToken)
            .ConfigureAwait(false);

        // If the token is never cancelled and no matching message arrives, this loop keeps waiting
        // with no limit.
        while (!messageHandler.MessageReady)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await TimingProvider.DelayAsync(37).ConfigureAwait(false);
        }
        var message = messageHandler.Message;
        return message;
    }
}
