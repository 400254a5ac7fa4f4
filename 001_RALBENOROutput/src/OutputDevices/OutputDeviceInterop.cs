using System.Collections.Concurrent;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageFilters;
using DORMEREL.Devices.MessageHandlers;
using RALBENOR.Output.OutputDevices;

namespace RALBENOR.Output.OutputDevices;

/// <summary>
/// Provides interop capabilities to an <see cref="IOutputDevice"/>.
/// </summary>
public sealed class OutputDeviceInterop : IOutputDeviceInterop
{
    /// <summary>
    /// The absolute time (in seconds) after which an output device async operation should be cancelled.
    /// </summary>
    private readonly TimeSpan DeviceResponseTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Sentinel value that controls the <see cref="Dispose"/> flow.
    /// </summary>
    /// <remarks>
    /// The motivation regarding the choice of having such a value is because this class is quite trivial.
    /// Therefore, putting some auxiliary mechanism to detect whether it has been disposed a priori is redundant,
    /// unless some call is explicitly made from code, otherwise there is no use case or specific case to handle for
    /// dispose check.
    /// </remarks>
    private bool _isDisposed;

    /// <summary>
    /// Gets a value of type <see cref="IOutputHub"/>.
    /// </summary>
    private IOutputHub OutputHub { get; }

    /// <summary>
    /// Gets a value of type <see cref="IDeviceEndpointDescription"/>.
    /// </summary>
    public IDeviceEndpointDescription EndpointDescription { get; }
    
    /// <summary>
    /// Gets a value of type <see cref="TimeSpan"/>
    /// </summary>
    private TimeSpan DeviceResponseTimeoutInterval => DeviceResponseTimeout;

    /// <summary>
    /// Initializes a new instance of <see cref="OutputDeviceInterop"/>.
    /// </summary>
    public OutputDeviceInterop(IOutputHub outputHub, IDeviceEndpointDescription endpointDescription)
        : this(outputHub, endpointDescription, TimeSpan.FromSeconds(4))
    {
    }

    /// <summary>
    /// Initializes a new instance of <see cref="OutputDeviceInterop"/>.
    /// </summary>
    /// <param name="deviceResponseTimeout">
    /// The absolute time (in seconds) after which an output device async operation should be cancelled.
    /// </param>
    public OutputDeviceInterop(IOutputHub outputHub, IDeviceEndpointDescription endpointDescription,
        TimeSpan deviceResponseTimeout)
    {
        // The field initializer runs first, so the four second default is replaced by whatever
        // timeout the caller passes here.
        this.OutputHub = outputHub;
        this.EndpointDescription = endpointDescription;
        DeviceResponseTimeout = deviceResponseTimeout;
    }

    /// <summary>
    /// Sends a request asynchronously with no automatic lock.
    /// </summary>
    public Task<TResponse> SendRequestAsync<TResponse>(byte[] request, IMessageFilter messageFilter,
        IMessageDeviceHandler<TResponse> messageHandler, CancellationToken cancellationToken)
    {
        // A null locker means the hub receives no lock context for this request.
        return SendRequestAsync(request, messageFilter, messageHandler, null, cancellationToken);
    }

    /// <summary>
    /// Sends the given data.
    /// </summary>
    public ValueTask SendDataAsync(Serializers.IMessageSerializer serializer, CancellationToken cancellationToken)
    {
        // The serializer builds the payload once per call, so every send carries a freshly created
        // byte array.
        var data = serializer.Create();
        return OutputHub.SendAsync(
            this.EndpointDescription,
            data,
            cancellationToken);
    }
    
    /// <summary>
    /// Attempts to coalesce the highest-level, latest value for this output.
    /// </summary>
    public ValueTask<bool> TrySendFrameAsync(Serializers.IMessageSerializer serializer, CancellationToken cancellationToken)
    {
        // The boolean result comes straight from the hub, so whether a frame was taken is decided
        // there and not here.
        var data = serializer.Create();
        return OutputHub.TrySendFrameAsync(this.EndpointDescription, data, cancellationToken);
    }

    /// <summary>
    /// Sends the given data with a lock context guarantee.
    /// </summary>
    public ValueTask SendDataAsync(Serializers.IMessageSerializer serializer, IOutputDeviceLocker locker,
        CancellationToken cancellationToken)
    {
        var data = serializer.Create();
        return OutputHub
            .SendAsync(
                this.EndpointDescription,
                data,
                locker,
                cancellationToken
            );
    }

    /// <summary>
    /// Sends a request asynchronously with a lock context guarantee.
    /// </summary>
    public async Task<TResponse> SendRequestAsync<TResponse>(byte[] request, IMessageFilter messageFilter,
        IMessageDeviceHandler<TResponse> messageHandler, IOutputDeviceLocker? locker, CancellationToken cancellationToken)
    {
        return await SendRequestAsync(
            request,
            messageFilter,
            messageHandler,
            locker,
            this.DeviceResponseTimeoutInterval,
            cancellationToken
        ).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Sends a request asynchronously with a lock context guarantee.
    /// </summary>
    public async Task<TResponse> SendRequestAsync<TResponse>(byte[] request,
        IMessageFilter? messageFilter,
        IMessageDeviceHandler<TResponse> messageHandler, IOutputDeviceLocker? locker, TimeSpan deviceResponseTimeout,
        CancellationToken cancellationToken)
    {
        // The wrapper completes a task once the wrapped handler reports its message ready, which
        // lets this method await the reply.
        var messageTask = new AwaitableMessageHandler(messageHandler);

        // With no filter given, the handler's own filter is used, so the same filter instance is
        // later passed to RemoveHandler.
        messageFilter ??= messageTask.Filter;

        // The handler is registered before the request is sent, so a reply that arrives right
        // after sending is not missed.
        AddHandler(messageFilter, messageTask);
        
        try
        {
            // cancel the async operation after the timeout in case the device doesn't respond
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source ends the wait when either the caller cancels or the timeout
            // elapses, whichever comes first; both the send and the reply wait share this
            // deadline.
            linked.CancelAfter(deviceResponseTimeout);

            // The send and the reply wait draw on one budget, so a slow send leaves less time for
            // the reply.
            await OutputHub.SendAsync(this.EndpointDescription, request, locker, linked.Token).ConfigureAwait(false);
            
            // On timeout or cancellation this throws OperationCanceledException, and the finally
            // block still unregisters the handler.
            await messageTask.Task.WaitAsync(linked.Token).ConfigureAwait(false);

            // The response is read only after the handler reported MessageReady, so it holds the
            // data filled in by HandleMessage.
            return messageHandler.GetLastMessage();
        }
        finally
        {
            // The handler is removed on every path, so a completed or abandoned request never
            // keeps receiving messages.
            RemoveHandler(messageFilter, messageTask);
        }
    }
    
    /// <summary>
    /// Sends a request asynchronously with no automatic lock.
    /// </summary>
    public Task<TResponse> SendRequestAsync<TResponse>(Serializers.IMessageSerializer requestSerializer, 
        IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler, 
        CancellationToken cancellationToken)
    {
        var bytes = requestSerializer.Create();
        return SendRequestAsync(bytes, messageFilter, messageHandler, cancellationToken);
    }

    /// <summary>
    /// Sends a request asynchronously with a lock context guarantee.
    /// </summary>
    public Task<TResponse> SendRequestAsync<TResponse>(Serializers.IMessageSerializer requestSerializer, 
        IMessageFilter messageFilter, IMessageDeviceHandler<TResponse> messageHandler,
        IOutputDeviceLocker locker, CancellationToken cancellationToken)
    {
        var bytes = requestSerializer.Create();
        return SendRequestAsync(bytes, messageFilter, messageHandler, locker, cancellationToken);
    }

    /// <summary>
    /// Sends a request asynchronously with no automatic lock.
    /// </summary>
    public Task<TResponse> SendRequestAsync<TResponse>(Serializers.IMessageSerializer requestSerializer, 
        IMessageDeviceHandler<TResponse> messageHandler,
        CancellationToken cancellationToken)
    {
        return SendRequestAsync(requestSerializer, messageHandler.Filter, messageHandler, cancellationToken);
    }

    /// <summary>
    /// Sends a request asynchronously with a lock context guarantee.
    /// </summary>
    public Task<TResponse> SendRequestAsync<TResponse>(Serializers.IMessageSerializer requestSerializer, 
        IMessageDeviceHandler<TResponse> messageHandler,
        IOutputDeviceLocker locker, CancellationToken cancellationToken)
    {
        return SendRequestAsync(requestSerializer, messageHandler.Filter, messageHandler,
            locker, cancellationToken);
    }

    /// <summary>
    /// Locks the device for the caller.
    /// </summary>
    public ValueTask<IOutputDeviceLocker> LockAsync(CancellationToken cancellationToken)
    {
        // The returned locker must be given back through Unlock, or the device stays held for
        // other callers.
        return OutputHub.LockAsync(this.EndpointDescription, cancellationToken);
    }

    /// <summary>
    /// Unlocks the device for the caller.
    /// </summary>
    public void Unlock(IOutputDeviceLocker locker)
    {
       OutputHub.Unlock(this.EndpointDescription, locker);
    }

    /// <summary>
    /// Reconnects the device asynchronously.
    /// </summary>
    public Task ReconnectAsync(CancellationToken cancellationToken)
    {
        return OutputHub.ReconnectAsync(this.EndpointDescription, cancellationToken);
    }

    /// <summary>
    /// Reconnects the device asynchronously.
    /// </summary>
    public Task ReconnectAsync(IOutputDeviceLocker? locker, CancellationToken cancellationToken)
    {
        return OutputHub.ReconnectAsync(this.EndpointDescription, locker, cancellationToken);
    }

    /// <summary>
    /// Adds an observer if an incomed message matches the defined filter.
    /// </summary>
    public void AddHandler(IMessageFilter filter, IMessageHandler handler)
    {
        // Handlers are registered per endpoint, so only messages from this device reach them.
        OutputHub.AddIncomedMessageHandler(
            this.EndpointDescription,
            filter,
            handler
        );
    }

    /// <summary>
    /// Removes a previously added observer.
    /// </summary>
    public void RemoveHandler(IMessageFilter filter, IMessageHandler handler)
    {
        // The filter must be the same one used when adding, or the hub may not find the
        // registration.
        OutputHub.RemoveIncomedMessageHandler(
            this.EndpointDescription,
            filter,
            handler
        );
    }

    /// <summary>
    /// Checks whether the device is connected.
    /// </summary>
    public bool CheckConnected()
    {
        return OutputHub.CheckConnected(EndpointDescription);
    }

    /// <summary>
    /// When disposing, this method releases any underlying disposable and native resources.
    /// </summary>
    /// <param name="disposing">A value indicating whether the flow was due to a dispose call.</param>
    private void Dispose(bool disposing)
    {
        // A second Dispose call, or the finalizer after a Dispose call, does nothing.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
    }

    ~OutputDeviceInterop()
    {
        this.Dispose(false);
    }

    /// <summary>
    /// Releases the underlying, native resources.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        // Suppressing finalization after an explicit dispose keeps the finalizer from running for
        // this instance.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Represents an inner implementation of <see cref="IMessageHandler"/>.
    /// </summary>
    private sealed class AwaitableMessageHandler : IMessageHandler
    {
        private readonly IMessageHandler messageHandler;
        /// <summary>
        /// Asynchronous continuations keep the awaiting request from resuming inline on the thread
        /// that delivers the incoming message.
        /// </summary>
        private readonly TaskCompletionSource tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public AwaitableMessageHandler(IMessageHandler messageHandler)
        {
            this.messageHandler = messageHandler;
        }
        
        public Task Task => tcs.Task;
        
        public IMessageFilter Filter => messageHandler.Filter;
        
        public bool MessageReady 
        {
            get => messageHandler.MessageReady;
            set => messageHandler.MessageReady = value;
        }

        public void HandleMessage(byte[] buffer)
        {
            messageHandler.HandleMessage(buffer);

            // Partial messages leave the task pending; it completes only once the inner handler
            // reports a full message.
            if (messageHandler.MessageReady)
            {
                // TrySetResult ignores later ready messages, since the task can only complete
                // once.
                tcs.TrySetResult();
            }
        }
    }
}
