namespace RALBENOR.Output.Usb;

/// <summary>
/// Tracks attached USB devices by registry entry ID and forwards attach/detach events
/// to a single callback. All calls are serialized under one lock; after <see cref="Close"/>
/// no further events are forwarded.
/// </summary>
internal sealed class UsbDeviceTracker
{
    private readonly Action<UsbDeviceEvent> _onDeviceEvent;
    private bool _closed;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by registry entry ID, so a later Attach under the same ID replaces the stored event
    /// without raising a detach.
    /// </summary>
    private readonly Dictionary<ulong, UsbDeviceEvent> _attached = new();

    public UsbDeviceTracker(Action<UsbDeviceEvent> onDeviceEvent)
    {
        _onDeviceEvent = onDeviceEvent ?? throw new ArgumentNullException(nameof(onDeviceEvent));
    }

    /// <summary>
    /// Records the device as attached under <paramref name="entryId"/> and raises an attach event.
    /// </summary>
    public void Attach(ulong entryId, UsbDeviceEvent evt)
    {
        lock (_gate)
        {
            if (_closed) return;
            // EventType is forced to Attached, whatever the incoming event says.
            var attached = evt with { EventType = UsbDeviceEventType.Attached };
            _attached[entryId] = attached;
            // The callback runs while the lock is held, so it must not call back into this tracker
            // from another thread, or it will block.
            _onDeviceEvent(attached);
        }
    }

    /// <summary>
    /// Raises a detach event for the device recorded under <paramref name="entryId"/>,
    /// or for the device returned by <paramref name="fallback"/> when none was recorded.
    /// </summary>
    public void Detach(ulong entryId, Func<UsbDeviceEvent?> fallback)
    {
        lock (_gate)
        {
            if (_closed) return;
            // The fallback runs only when the entry ID was never recorded; if it returns null, no
            // event is raised.
            var known = _attached.Remove(entryId, out var removed) ? removed : fallback();
            if (known != null)
            {
                _onDeviceEvent(known with { EventType = UsbDeviceEventType.Detached });
            }
        }
    }

    /// <summary>
    /// Runs an enumeration under the lock; each device it reports is recorded as attached.
    /// </summary>
    public void Seed(Action<Action<ulong, UsbDeviceEvent>> enumerate)
    {
        lock (_gate)
        {
            if (_closed) return;
            // Devices enumerated here are recorded under the same lock, so no attach or detach can
            // slip in between them.
            enumerate(AttachLocked);
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            // After this, Attach, Detach and Seed all return without raising any event; the
            // tracker cannot be reopened.
            _closed = true;
            _attached.Clear();
        }
    }

    /// <summary>
    /// Must be called only with _gate held; Seed is its only caller.
    /// </summary>
    private void AttachLocked(ulong entryId, UsbDeviceEvent evt)
    {
        var attached = evt with { EventType = UsbDeviceEventType.Attached };
        _attached[entryId] = attached;
        _onDeviceEvent(attached);
    }
}
