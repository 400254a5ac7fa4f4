/*
 * Adapts a connected device to the byte-stream transport interface. OpenAsync connects the device
 * and creates a lifetime token. Writes go straight to the device, and reads copy queued incoming
 * messages into the caller's buffer one slice at a time. The device's DataAvailable event wakes
 * any waiting read through a shared TaskCompletionSource guarded by _gate. CloseAsync cancels the
 * lifetime token so pending reads and writes end, and DisposeAsync unsubscribes from the event
 * before closing; writes, reads and ResetAsync throw unless the transport is open.
 */
using DORMEREL.Devices.MessageFilters;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.Transport;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed class DinPixieTransportAdapter : IDeviceTransport, IAsyncDisposable
{
    /// <summary>
    /// One filter instance is shared by all adapters and passed to every GetNextMessage call.
    /// </summary>
    private static readonly ReturnAllMessageFilter DataFilter = new();

    private readonly IConnectedDevice _device;
    private readonly IMessageBuffer _incomedMessages;
    private readonly object _gate = new();
    /// <summary>
    /// A waiting read creates this lazily and OnDataAvailable clears it, so each event completes
    /// one generation of waiters and the next read starts a fresh one.
    /// </summary>
    private TaskCompletionSource? _dataAvailable;
    private CancellationTokenSource? _lifetimeTokenSource;
    /// <summary>
    /// This holds the message currently being handed out, and _pendingOffset counts how much of it
    /// has been copied; an empty array means nothing is pending.
    /// </summary>
    private byte[] _pendingBuffer = Array.Empty<byte>();
    private int _pendingOffset;
    private bool _isOpen;
    private bool _disposed;

    public DinPixieTransportAdapter(IConnectedDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _incomedMessages = device.IncomedMessages;
        _incomedMessages.DataAvailable += OnDataAvailable;
    }

    public bool IsOpen
    {
        get
        {
            lock (_gate)
            {
                return _isOpen;
            }
        }
    }

    public string DevicePath { get; private set; } = string.Empty;

    public async ValueTask OpenAsync(string devicePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(devicePath);

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_isOpen)
            {
                throw new InvalidOperationException("The transport is already open.");
            }
        }

        await _device.ConnectAsync(cancellationToken).ConfigureAwait(false);

        // The state is checked again after the await because a dispose or another open may have
        // finished while the device was connecting.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_isOpen)
            {
                throw new InvalidOperationException("The transport is already open.");
            }

            DevicePath = devicePath;
            _lifetimeTokenSource = new CancellationTokenSource();
            _isOpen = true;
        }
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Linking with the lifetime token lets CloseAsync cancel a send still in progress.
        CancellationToken lifetime = GetLifetimeToken();
        using CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime);
        await _device.SendAsync(data, linkedTokenSource.Token).ConfigureAwait(false);
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        CancellationToken lifetime = GetLifetimeToken();
        using CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime);

        while (true)
        {
            if (_pendingOffset < _pendingBuffer.Length)
            {
                // Example: with 10 bytes pending at offset 4 and a 3-byte buffer, 3 bytes are
                // copied and the offset becomes 7; one call never returns bytes from two messages.
                int copyCount = Math.Min(buffer.Length, _pendingBuffer.Length - _pendingOffset);
                _pendingBuffer.AsMemory(_pendingOffset, copyCount).CopyTo(buffer);
                _pendingOffset += copyCount;
                return copyCount;
            }

            TaskCompletionSource dataAvailable;
            // The wait source is taken before polling the queue, so an event raised between the
            // poll and the await still completes this task and is not missed.
            lock (_gate)
            {
                _dataAvailable ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                dataAvailable = _dataAvailable;
            }

            byte[] nextMessage = _incomedMessages.GetNextMessage(DataFilter);
            // An empty message means the queue had nothing, so the loop waits for the event and
            // then polls again.
            if (nextMessage.Length > 0)
            {
                _pendingBuffer = nextMessage;
                _pendingOffset = 0;
                continue;
            }

            await dataAvailable.Task.WaitAsync(linkedTokenSource.Token).ConfigureAwait(false);
        }
    }

    public ValueTask ResetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // This only checks that the transport is open; no state is changed.
        _ = GetLifetimeToken();
        return ValueTask.CompletedTask;
    }

    public ValueTask CloseAsync()
    {
        CancellationTokenSource? lifetimeTokenSource;
        lock (_gate)
        {
            // The token source is swapped out under the lock, so a second close finds null and
            // cancels nothing.
            _isOpen = false;
            lifetimeTokenSource = _lifetimeTokenSource;
            _lifetimeTokenSource = null;
        }

        if (lifetimeTokenSource is not null)
        {
            lifetimeTokenSource.Cancel();
            lifetimeTokenSource.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // Unsubscribing first stops events from arriving during or after the close.
        _incomedMessages.DataAvailable -= OnDataAvailable;
        await CloseAsync().ConfigureAwait(false);
    }

    private void OnDataAvailable()
    {
        TaskCompletionSource? dataAvailable;
        lock (_gate)
        {
            dataAvailable = _dataAvailable;
            _dataAvailable = null;
        }

        // The task is completed outside the lock, and its continuations run asynchronously because
        // of the creation option set in ReadAsync.
        dataAvailable?.TrySetResult();
    }

    private CancellationToken GetLifetimeToken()
    {
        lock (_gate)
        {
            if (!_isOpen || _lifetimeTokenSource is null)
            {
                throw new InvalidOperationException("The transport has not been opened.");
            }

            return _lifetimeTokenSource.Token;
        }
    }
}
