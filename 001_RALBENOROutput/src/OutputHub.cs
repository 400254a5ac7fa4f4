/*
 * Routes outgoing byte messages to connected output devices and passes incoming device messages to
 * registered handlers. Every write goes through the lock hub: a caller whose token already grants
 * access writes directly, SendAsync otherwise waits for a lock and releases it afterwards, and
 * TrySendFrameAsync gives up when the lock is taken. Each write looks up the device in the device
 * container, connects it if needed, and tries once more if the device was disposed. Incoming
 * handlers are kept per message buffer and per filter, and registering one subscribes to that
 * buffer's DataAvailable event, which drains matching messages into the handlers. The hub also
 * builds endpoint descriptions from output configuration and forwards reconnect and connection
 * checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Utils;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;

namespace RALBENOR.Output;

/// <summary>
/// Every constructor parameter is optional, and a null argument falls back to a default instance.
/// </summary>
public class OutputHub(
    IDeviceContainer deviceContainer = null,
    IOutputDeviceClassificator outputDeviceClassificator = null,
    ILockHub lockHub = null
) : RalbenorTimerBackgroundWorker("devices hub"), IOutputHub
{

    private readonly IOutputDeviceClassificator outputDeviceClassificator = outputDeviceClassificator ?? new OutputDeviceClassificator();
    private readonly IDeviceContainer deviceContainer = deviceContainer ?? DeviceContainer.Instance;
    /// <summary>
    /// The default lock hub uses the same container choice as the deviceContainer field, so locks
    /// and devices refer to one container.
    /// </summary>
    private readonly ILockHub lockHub = lockHub ?? new LockHub(deviceContainer ?? DeviceContainer.Instance);

    private IDeviceContainer Devices => deviceContainer;
    private ILockHub Locks => lockHub;
    private IOutputDeviceClassificator Classificator => outputDeviceClassificator;

    /// <summary>
    /// Sends a message to an output device
    /// </summary>
    public ValueTask SendAsync(IDeviceEndpointDescription endpoint, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
        => SendAsync(endpoint, data, null, cancellationToken);

    /// <summary>
    /// When the token already grants access, the send runs without locking. Otherwise the method
    /// waits for a lock and releases it in the finally block, even when the send throws or is
    /// cancelled.
    /// </summary>
    public async ValueTask SendAsync(IDeviceEndpointDescription endpoint, ReadOnlyMemory<byte> data, IOutputDeviceLocker lockToken, CancellationToken cancellationToken)
    {
        if (Locks.CanWorkWithDevice(endpoint, lockToken))
        {
            await SendInternalAsync(endpoint, data, cancellationToken).ConfigureAwait(false);
            return;
        }

        IOutputDeviceLocker outputDeviceLocker = await Locks.LockAsync(endpoint, cancellationToken).ConfigureAwait(false);
        try
        {
            await SendInternalAsync(endpoint, data, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Unlock(endpoint, outputDeviceLocker);
        }
    }

    /// <summary>
    /// Does not wait for the lock. TryLock returns null while another holder has the lock, and the
    /// method then returns false without sending. If the send throws, the exception propagates and
    /// the locked state is not cleared, but the lock is still released.
    /// </summary>
    public async ValueTask<bool> TrySendFrameAsync(IDeviceEndpointDescription endpoint, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        Guard.IsNotNull(endpoint);
        IOutputDeviceLocker locker = Locks.TryLock(endpoint);
        if (locker == null)
        {
            MarkEndpointLocked(endpoint);
            return false;
        }

        try
        {
            await SendInternalAsync(endpoint, data, cancellationToken).ConfigureAwait(false);
            MarkEndpointUnlocked(endpoint);
            return true;
        }
        finally
        {
            Unlock(endpoint, locker);
        }
    }

    /// <summary>
    /// Per endpoint, records whether the last TrySendFrameAsync attempt found the lock taken.
    /// Breadcrumbs are dropped only when this state changes, not on every attempt.
    /// </summary>
    private readonly ConcurrentDictionary<IDeviceEndpointDescription, bool> endpointLockedStates = new();

    private void MarkEndpointLocked(IDeviceEndpointDescription endpoint)
    {
        // Only the first failure in a run drops a breadcrumb. For example, three failed attempts
        // in a row produce one breadcrumb.
        if (endpointLockedStates.TryGetValue(endpoint, out var isLocked) && isLocked)
        {
            return;
        }

        endpointLockedStates[endpoint] = true;
        RALBENOR.Utils.Analytics.Breadcrumbs.Drop(BreadcrumbCategories.OutputHub, "Device endpoint unlocked", endpoint.Endpoint);
    }
    private void MarkEndpointUnlocked(IDeviceEndpointDescription endpoint)
    {
        // An endpoint that was never marked, or is already false, is skipped. A successful send
        // therefore drops a breadcrumb only right after a locked period.
        if (!endpointLockedStates.TryGetValue(endpoint, out var isLocked) || !isLocked)
        {
            return;
        }

        endpointLockedStates[endpoint] = false;
        RALBENOR.Utils.Analytics.Breadcrumbs.Drop(BreadcrumbCategories.OutputHub, "Device endpoint unlockeddddd", endpoint.Endpoint);
    }

    private async ValueTask SendInternalAsync(IDeviceEndpointDescription endpoint, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        // The payload is copied and formatted only when interop logging is on.
        // BitConverter.ToString renders it as hyphen-separated hex pairs, such as 01-FF.
        if (Logger.LogDeviceInteropEnabled)
        {
            var bytes = BitConverter.ToString(data.ToArray());
            Logger.LogInfo($"Sending message to endpoint: {endpoint}, bytes: {bytes}");
        }

        // Only an ObjectDisposedException from the first attempt causes a second attempt, and the
        // second attempt looks up the device again. Any other exception, or any exception from the
        // second attempt, reaches the caller.
        var retry = 0;
        try
        {
            await SendToDeviceAsync(endpoint, data, cancellationToken).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            retry = 1;
        }

        if (retry != 1)
        {
            return;
        }
        await SendToDeviceAsync(endpoint, data, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask SendToDeviceAsync(IDeviceEndpointDescription endpoint, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        // The device is fetched from the container on every send rather than cached, and the hub's
        // Logger is passed along.
        IConnectedDevice device = GetConnectedDevice(endpoint);
        if (!device.IsConnected)
        {
            await device.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        await device.SendAsync(data, cancellationToken).ConfigureAwait(false);
    }

    private IConnectedDevice GetConnectedDevice(IDeviceEndpointDescription endpoint) => Devices.GetConnectedDevice(endpoint, Logger);

    /// <summary>
    /// Virtual so that derived hubs can change how locks are taken and released. Both SendAsync and
    /// ReconnectAsync release their locks through Unlock.
    /// </summary>
    public virtual ValueTask<IOutputDeviceLocker> LockAsync(IDeviceEndpointDescription endpoint, CancellationToken cancellationToken)
     => Locks.LockAsync(endpoint, cancellationToken);

    public virtual void Unlock(IDeviceEndpointDescription endpoint, IOutputDeviceLocker lockToken)
        => Locks.Unlock(endpoint, lockToken);

    /// <summary>
    /// Maps buffer to filter to handlers. A bag allows duplicates, so a handler added twice for one
    /// filter runs twice per message.
    /// </summary>
    private readonly ConcurrentDictionary<IMessageBuffer, ConcurrentDictionary<IMessageFilter, ConcurrentBag<DORMEREL.Devices.MessageHandlers.IMessageHandler>>> incomedMessageHandlers = new();
    /// <summary>
    /// Keeps the exact delegate attached to each buffer, so that the same instance can be detached
    /// later.
    /// </summary>
    private readonly ConcurrentDictionary<IMessageBuffer, Action> dataAvailableSubscriptions = new();

    /// <summary>
    /// A buffer that already has an entry keeps its existing subscription, so adding more handlers
    /// to the same buffer does not attach another event handler.
    /// </summary>
    private void SubscribeToBuffer(IMessageBuffer messageBuffer) => dataAvailableSubscriptions.GetOrAdd(messageBuffer, CreateDataAvailableHandler);

    private void UnsubscribeFromBuffer(IMessageBuffer messageBuffer)
    {
        if (dataAvailableSubscriptions.TryRemove(messageBuffer, out var handler))
        {
            messageBuffer.DataAvailable -= handler;
        }
    }
    /// <summary>
    /// The handler is attached here, inside the GetOrAdd factory, before the dictionary stores it.
    /// </summary>
    private Action CreateDataAvailableHandler(IMessageBuffer messageBuffer)
    {
        var handler = () => OnDataAvailable(messageBuffer);
        messageBuffer.DataAvailable += handler;
        return handler;
    }

    /// <summary>
    /// A buffer with no registered handlers is ignored. Exceptions from filters or handlers are
    /// logged and recorded as breadcrumbs, so they do not reach the code that raised DataAvailable.
    /// </summary>
    private void OnDataAvailable(IMessageBuffer messageBuffer)
    {
        try
        {
            if (incomedMessageHandlers.TryGetValue(messageBuffer, out var handlersByFilter))
            {
                ProcessIncomedMessages(messageBuffer, handlersByFilter);
            }
        }
        catch (Exception e)
        {
            Logger.LogException(e);
            RALBENOR.Utils.Analytics.Breadcrumbs.Drop(BreadcrumbCategories.OutputHub, "Incomed message handling failed", e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// A new buffer gets a fresh filter map, and an existing buffer gets the handler added to its
    /// current map. The buffer is then subscribed, and stale subscriptions are swept.
    /// </summary>
    public void AddIncomedMessageHandler(IMessageBuffer messageBuffer, IMessageFilter messageFilter, DORMEREL.Devices.MessageHandlers.IMessageHandler messageHandler)
    {
        incomedMessageHandlers.AddOrUpdate(messageBuffer,
            buffer =>
            {
                var handlersByFilter = new ConcurrentDictionary<IMessageFilter, ConcurrentBag<DORMEREL.Devices.MessageHandlers.IMessageHandler>>();
                AddHandler(messageFilter, messageHandler, handlersByFilter);
                return handlersByFilter;
            },
            (buffer, handlersByFilter) =>
            {
                AddHandler(messageFilter, messageHandler, handlersByFilter);
                return handlersByFilter;
            });

        SubscribeToBuffer(messageBuffer);
        // Detaches any buffer subscription whose buffer no longer has an entry in
        // incomedMessageHandlers.
        RemoveUnusedSubscriptions();
    }

    private void RemoveUnusedSubscriptions()
    {
        foreach (var messageBuffer in dataAvailableSubscriptions.Keys)
        {
            if (!incomedMessageHandlers.ContainsKey(messageBuffer))
            {
                UnsubscribeFromBuffer(messageBuffer);
            }
        }
    }

    /// <summary>
    /// The prepared bag is stored only when the filter is new. Otherwise the handler is appended to
    /// the bag already stored for that filter.
    /// </summary>
    private static void AddHandler(IMessageFilter messageFilter, DORMEREL.Devices.MessageHandlers.IMessageHandler handler, ConcurrentDictionary<IMessageFilter, ConcurrentBag<DORMEREL.Devices.MessageHandlers.IMessageHandler>> handlersByFilter)
    {
        handlersByFilter.AddOrUpdate(messageFilter,
            new ConcurrentBag<DORMEREL.Devices.MessageHandlers.IMessageHandler>() { handler },
            (filter, handlers) =>
            {
                handlers.Add(handler);
                return handlers;
            });
    }

    /// <inheritdoc />
    public override void WorkStep()
    {
    }

    /// <summary>
    /// For each filter, pulls messages until the buffer returns null or an empty array. Each
    /// message is logged once and then passed to every handler of that filter.
    /// </summary>
    private void ProcessIncomedMessages(IMessageBuffer messageBuffer, ConcurrentDictionary<IMessageFilter, ConcurrentBag<DORMEREL.Devices.MessageHandlers.IMessageHandler>> handlersByFilter)
    {
        foreach (var entry in handlersByFilter)
        {
            IMessageFilter filter = entry.Key;
            while (true)
            {
                var message = messageBuffer.GetNextMessage(filter);
                if (message == null || message.Length <= 0)
                {
                    break;
                }

                Logger.LogDeviceInterop("Incomed Message", message);
                foreach (DORMEREL.Devices.MessageHandlers.IMessageHandler handler in entry.Value)
                {
                    HandleMessage(message, handler);
                }
            }
        }
    }

    /// <summary>
    /// Null and empty messages are skipped, so callers can pass the raw result of GetNextMessage.
    /// </summary>
    private static void HandleMessage(byte[] message, DORMEREL.Devices.MessageHandlers.IMessageHandler handler)
    {
        if (message != null)
        {
            if (message.Length > 0)
            {
                handler.HandleMessage(message);
            }
        }
    }

    /// <summary>
    /// After registering, takes at most one message already waiting for this filter and hands it to
    /// this handler only.
    /// </summary>
    public void AddIncomedMessageHandler(IDeviceEndpointDescription endpoint, IMessageFilter messageFilter, DORMEREL.Devices.MessageHandlers.IMessageHandler handler)
    {
        Guard.IsNotNull(endpoint);
        Guard.IsNotNull(messageFilter);
        Guard.IsNotNull(handler);
        var device = GetConnectedDevice(endpoint);
        AddIncomedMessageHandler(device.IncomedMessages, messageFilter, handler);
        HandleMessage(device.IncomedMessages.GetNextMessage(messageFilter), handler);
    }

    public void RemoveIncomedMessageHandler(IDeviceEndpointDescription endpoint, IMessageFilter messageFilter, DORMEREL.Devices.MessageHandlers.IMessageHandler handler)
    {
        Guard.IsNotNull(endpoint);
        Guard.IsNotNull(messageFilter);
        Guard.IsNotNull(handler);
        var device = GetConnectedDevice(endpoint);
        IMessageBuffer buffer = device.IncomedMessages;
        if (incomedMessageHandlers.TryGetValue(buffer, out var handlersByFilter))
        {
            if (handlersByFilter.TryGetValue(messageFilter, out var handlers))
            {
                // Except is a set operation, so it removes every copy of the handler and also
                // collapses duplicates of the others. For example, {A, A, B} minus B becomes {A}.
                var remaining = new ConcurrentBag<DORMEREL.Devices.MessageHandlers.IMessageHandler>(handlers.Except(new[] { handler }));
                // The rebuilt bag replaces the stored one, whether or not another call changed the
                // entry in the meantime.
                handlersByFilter.AddOrUpdate(messageFilter, remaining, (filter, existing) => remaining);
                if (remaining.IsEmpty)
                {
                    handlersByFilter.TryRemove(messageFilter, out _);
                }
            }

            // When no filters remain, the buffer entry is dropped and its DataAvailable handler is
            // detached.
            if (handlersByFilter.IsEmpty)
            {
                incomedMessageHandlers.TryRemove(buffer, out _);
                UnsubscribeFromBuffer(buffer);
            }
        }
    }

    /// <summary>
    /// For FTDI devices, the leading characters are cut off the address, as many as the length of
    /// the FTDI device name. For example, with a four-character name, an address of nine characters
    /// keeps its last five. USB devices use the full address, and any other configuration throws
    /// NotSupportedException with the device name.
    /// </summary>
    public IDeviceEndpointDescription CreateDeviceEndpointDescription(OutputConfig config)
    {
        Guard.IsNotNull(config);
        if (Classificator.IsFtdiDevice(config))
        {
            var str = FtdiApplicationEnvironment.Instance.GetName(DeviceNames.FTDI).Length;
            var ftdiInfo = config.Address[str..];
            return new Ftd2xxNetDeviceEndpointDescription(ftdiInfo, config.Type);
        }
        if (Classificator.IsUsbDevice(config))
        {
            return new DeviceEndpointDescription(config.Address);
        }

        throw new NotSupportedException(config.DeviceName);
    }

    /// <inheritdoc />
    public Task ReconnectAsync(IDeviceEndpointDescription endpoint, CancellationToken cancellationToken) => Devices.ReconnectAsync(endpoint, Logger, cancellationToken);

    /// <summary>
    /// Takes a lock only when the given locker does not already grant access, and releases only a
    /// lock it took itself.
    /// </summary>
    public async Task ReconnectAsync(IDeviceEndpointDescription endpoint, IOutputDeviceLocker locker, CancellationToken cancellationToken)
    {
        var mustLock = !Locks.CanWorkWithDevice(endpoint, locker);
        IOutputDeviceLocker ownLocker = null;
        if (mustLock)
        {
            ownLocker = await Locks.LockAsync(endpoint, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            await Devices.ReconnectAsync(endpoint, Logger, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (mustLock)
            {
                Unlock(endpoint, ownLocker);
            }
        }
    }

    /// <inheritdoc />
    public bool CheckConnected(IDeviceEndpointDescription endpoint) => Devices.CheckConnected(endpoint, Logger);

    /// <summary>
    /// The explicit interface member exposes the base worker's Logger through IOutputHub.
    /// </summary>
    IRalbenorLogger IOutputHub.Logger => Logger;
}
