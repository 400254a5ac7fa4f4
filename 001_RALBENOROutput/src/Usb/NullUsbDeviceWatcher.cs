namespace RALBENOR.Output.Usb;

/// <summary>
/// No-op <see cref="IUsbDeviceWatcher"/> for headless mode and test fixtures.
/// Holds the <see cref="DeviceEvent"/> handler set but never fires it and never starts a watcher
/// thread — useful when a host is constructed without OS-level USB attach enumeration, or in
/// tests that need an <see cref="IUsbDeviceWatcher"/> dependency without a real subscriber thread.
///
/// Add/Remove uses Interlocked.CompareExchange so concurrent subscriber attaches never lose a
/// handler — the multicast must equal the union of all handlers subscribed across all threads,
/// even though Invoke is a no-op.
/// </summary>
public sealed class NullUsbDeviceWatcher : IUsbDeviceWatcher
{
    private Action<UsbDeviceEvent>? _handler;

    public event Action<UsbDeviceEvent>? DeviceEvent
    {
        add
        {
            // The handler is read once before the loop; after a lost race the loop retries with
            // the value CompareExchange returned.
            var initial = _handler;
            while (true)
            {
                var current = initial;
                var combined = (Action<UsbDeviceEvent>?)Delegate.Combine(current, value);
                // The swap succeeds only if no other thread changed _handler since it was read, so
                // a handler added at the same moment is never overwritten.
                var observed = Interlocked.CompareExchange(ref _handler, combined, current);
                if (ReferenceEquals(observed, current)) break;
                initial = observed;
            }
        }
        remove
        {
            var initial = _handler;
            while (true)
            {
                var current = initial;
                // Delegate.Remove takes off the last matching occurrence; removing a handler that
                // was never added leaves the list unchanged.
                var combined = (Action<UsbDeviceEvent>?)Delegate.Remove(current, value);
                var observed = Interlocked.CompareExchange(ref _handler, combined, current);
                if (ReferenceEquals(observed, current)) break;
                initial = observed;
            }
        }
    }

    /// <summary>
    /// Never fires DeviceEvent, so subscribers only take up the handler list.
    /// </summary>
    public void Start() { }

    public void Refresh() { }

    public void Dispose() { }
}
