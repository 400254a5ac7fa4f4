/*
 * Watches for USB host devices being attached and detached on macOS by registering IOKit matching
 * notifications on a background thread that runs a CoreFoundation run loop. Start launches that
 * thread, which creates the notification port, registers first-match and terminated notifications,
 * drains each initial iterator and then blocks in the run loop. Each matched service becomes a
 * UsbDeviceEvent by walking up the registry parents until a node with a USB device address
 * supplies the IDs and strings. Events pass through a UsbDeviceBroadcastReplay keyed by registry
 * entry ID, which calls Notify to raise DeviceEvent. Refresh replays a fresh snapshot of present
 * devices, and Dispose stops the loop, joins the thread and releases the native objects.
 */
using System.Runtime.Versioning;
using RALBENOR.Output.Transport.Platform;

namespace RALBENOR.Output.Usb.Platform;

[SupportedOSPlatform("macos")]
public sealed class MacOsUsbDeviceWatcher : IUsbDeviceWatcher
{
    private Thread? _runLoopThread;
    private IntPtr _runLoop;
    private IntPtr _port;
    private uint _addedIterator;
    private uint _removedIterator;
    /// <summary>
    /// Set on every exit path of RunLoop, including failures and exceptions, so Start is not held
    /// for the full timeout when setup fails early.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    private volatile bool _disposed;
    private readonly UsbDeviceBroadcastReplay _replay;
    /// <summary>
    /// The delegates are held in fields so they stay reachable while native code can still invoke
    /// them. They are cleared only at the end of Dispose, after the run loop has been stopped.
    /// </summary>
    private MacNativeMethods.IOServiceMatchingCallback? _addedCallback;
    private MacNativeMethods.IOServiceMatchingCallback? _removedCallback;

    public event Action<UsbDeviceEvent>? DeviceEvent;

    public MacOsUsbDeviceWatcher()
    {
        // The replay helper forwards its broadcasts to Notify, which raises DeviceEvent.
        _replay = new UsbDeviceBroadcastReplay(Notify);
    }

    public void Start()
    {
        // These must be assigned before the thread starts, because RunLoop passes them with the
        // null-forgiving operator.
        _addedCallback = OnAdded;
        _removedCallback = OnRemoved;
        _runLoopThread = new Thread(RunLoop)
        {
            IsBackground = true,
            Name = "DMX Master USB hotplug"
        };
        _runLoopThread.Start();
        // Wait briefly for the notification port to be ready before returning
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    public void Refresh()
    {
        RebroadcastPresent();
    }

    private void RebroadcastPresent()
    {
        // The static lambda captures no instance state. It enumerates the services present now and
        // appends each one under its registry ID. A service is skipped when BuildEvent returns
        // null or the ID lookup fails.
        _replay.Replay(static (appendSnapshot) =>
        {
            var matching = MacNativeMethods.IOServiceMatching(MacNativeMethods.kIOUSBHostDeviceClassName);
            if (matching == IntPtr.Zero)
                return;
            uint iter;
            var kr = MacNativeMethods.IOServiceGetMatchingServices(MacNativeMethods.kIOMasterPortDefault, matching, out iter);
            if (kr != MacNativeMethods.kIOReturnSuccess)
                return;
            try
            {
                uint service;
                while ((service = MacNativeMethods.IOIteratorNext(iter)) != 0)
                {
                    try
                    {
                        var evt = BuildEvent(service);
                        if (evt != null && TryGetRegistryId(service, out var id))
                            appendSnapshot(id, evt);
                    }
                    finally
                    {
                        // Each service is released in finally, so an exception in BuildEvent does
                        // not leak the reference.
                        MacNativeMethods.IOObjectRelease(service);
                    }
                }
            }
            finally
            {
                MacNativeMethods.IOObjectRelease(iter);
            }
        });
    }

    /// <summary>
    /// Succeeds only when IOKit reports success. On failure the caller must not use id.
    /// </summary>
    private static bool TryGetRegistryId(uint service, out ulong id)
    {
        return MacNativeMethods.IORegistryEntryGetRegistryEntryID(service, out id) == MacNativeMethods.kIOReturnSuccess;
    }

    private void RunLoop()
    {
        try
        {
            // The current thread's run loop is stored so that Dispose, running on another thread,
            // can stop it.
            _runLoop = MacNativeMethods.CFRunLoopGetCurrent();
            _port = MacNativeMethods.IONotificationPortCreate(MacNativeMethods.kIOMasterPortDefault);
            if (_port == IntPtr.Zero)
            {
                _ready.Set();
                return;
            }

            var src = MacNativeMethods.IONotificationPortGetRunLoopSource(_port);
            var mode = MacNativeMethods.GetRunLoopDefaultMode();
            if (mode == IntPtr.Zero)
            {
                MacNativeMethods.IONotificationPortDestroy(_port);
                _port = IntPtr.Zero;
                _ready.Set();
                return;
            }
            // The port's source is attached before any notifications are registered, so callbacks
            // are delivered on this thread's loop.
            MacNativeMethods.CFRunLoopAddSource(_runLoop, src, mode);

            var matchedKey = MacNativeMethods.IOServiceMatching(MacNativeMethods.kIOUSBHostDeviceClassName);
            var kr = MacNativeMethods.IOServiceAddMatchingNotification(
                _port, MacNativeMethods.kIOFirstMatchNotification, matchedKey,
                _addedCallback!, IntPtr.Zero, out _addedIterator);
            if (kr != MacNativeMethods.kIOReturnSuccess)
            {
                MacNativeMethods.IONotificationPortDestroy(_port);
                _port = IntPtr.Zero;
                _ready.Set();
                return;
            }

            // Draining the first-match iterator reports the devices already present and arms the
            // notification. Without this step IOKit delivers no later attach callbacks.
            DrainIterator(_addedIterator, UsbDeviceEventType.Attached);

            var terminatedKey = MacNativeMethods.IOServiceMatching(MacNativeMethods.kIOUSBHostDeviceClassName);
            kr = MacNativeMethods.IOServiceAddMatchingNotification(
                _port, MacNativeMethods.kIOTerminatedNotification, terminatedKey,
                _removedCallback!, IntPtr.Zero, out _removedIterator);
            // A failure to register removal notifications is not fatal, and attach watching
            // continues.
            if (kr == MacNativeMethods.kIOReturnSuccess)
                DrainIterator(_removedIterator, UsbDeviceEventType.Detached);

            _ready.Set();
            // Blocks until Dispose calls CFRunLoopStop.
            MacNativeMethods.CFRunLoopRun();
        }
        catch (Exception)
        {
            _ready.Set();
        }
    }

    /// <summary>
    /// Called on the run-loop thread with an iterator that holds the newly matched services.
    /// </summary>
    private void OnAdded(IntPtr refcon, uint iterator)
    {
        if (_disposed) return;
        DrainIterator(iterator, UsbDeviceEventType.Attached);
    }

    private void OnRemoved(IntPtr refcon, uint iterator)
    {
        if (_disposed) return;
        DrainIterator(iterator, UsbDeviceEventType.Detached);
    }

    private void DrainIterator(uint iterator, UsbDeviceEventType type)
    {
        uint service;
        while ((service = MacNativeMethods.IOIteratorNext(iterator)) != 0)
        {
            try
            {
                // Services without a registry ID are skipped but still released by finally.
                if (!TryGetRegistryId(service, out var id))
                    continue;
                if (type == UsbDeviceEventType.Attached)
                {
                    var evt = BuildEvent(service);
                    if (evt != null) _replay.Publish(id, evt);
                }
                else
                {
                    // The service handle is copied into a local so the lazy builder captures this
                    // iteration's value.
                    var removed = service;
                    _replay.PublishRemove(id, () => BuildEvent(removed));
                }
            }
            finally
            {
                MacNativeMethods.IOObjectRelease(service);
            }
        }
    }

    private static UsbDeviceEvent? BuildEvent(uint service)
    {
        var name = MacNativeMethods.IORegistryEntryCFPropertyString(service, MacNativeMethods.kIOClassNameProperty) ?? "";
        ushort vid = 0, pid = 0;
        var manufacturer = "";
        var product = "";
        ulong usbSessionId = 0;
        // The starting service is retained so the loop can release every node it visits the same
        // way, leaving the caller's own reference intact.
        var cur = service;
        MacNativeMethods.IOObjectRetain(cur);
        while (true)
        {
            // The session ID is filled at most once, from the first node met while walking upward
            // that has a nonzero session property and the host device class. It stores that node's
            // registry entry ID, not the property's value.
            if (usbSessionId == 0 &&
                MacNativeMethods.IORegistryEntryCFPropertyUInt32(cur, MacNativeMethods.kUsbSessionIdProperty) != 0 &&
                MacNativeMethods.IORegistryEntryCFPropertyUInt16(cur, MacNativeMethods.kUSBDeviceClass) == MacNativeMethods.kUSBHostDeviceClass)
                MacNativeMethods.IORegistryEntryGetRegistryEntryID(cur, out usbSessionId);

            // The first node with a nonzero device address supplies vendor, product and strings,
            // and the walk ends there.
            if (MacNativeMethods.IORegistryEntryCFPropertyUInt32(cur, MacNativeMethods.kUSBDeviceAddress) != 0)
            {
                vid = MacNativeMethods.IORegistryEntryCFPropertyUInt16(cur, MacNativeMethods.kUSBVendorID);
                pid = MacNativeMethods.IORegistryEntryCFPropertyUInt16(cur, MacNativeMethods.kUSBProductID);
                manufacturer = MacNativeMethods.IORegistryEntryCFPropertyString(cur, MacNativeMethods.kUSBVendorString) ?? "";
                product = MacNativeMethods.IORegistryEntryCFPropertyString(cur, MacNativeMethods.kUSBProductString) ?? "";
                MacNativeMethods.IOObjectRelease(cur);
                break;
            }
            var rc = MacNativeMethods.IORegistryEntryGetParentEntry(cur, MacNativeMethods.kIOServicePlane, out var parent);
            MacNativeMethods.IOObjectRelease(cur);
            // If there is no parent or the lookup fails, the walk ends and the IDs and strings
            // keep their defaults of zero and empty.
            if (rc != MacNativeMethods.kIOReturnSuccess || parent == 0) break;
            cur = parent;
        }
        // A service with no class name produces no event.
        if (string.IsNullOrEmpty(name)) return null;
        var path = BuildIdentityPath(vid, usbSessionId, name);
        return new UsbDeviceEvent(vid, pid, manufacturer, product, name, UsbDeviceEventType.Attached, path);
    }

    /// <summary>
    /// Identity key for a device: the host-link path for the product's own devices when a
    /// registry entry ID was found and the host link is available, otherwise the service name.
    /// </summary>
    private static string BuildIdentityPath(ushort vendorId, ulong usbSessionId, string serviceName)
    {
        // For example, a device with a different vendor ID always gets the service name. A
        // matching vendor ID with a session ID of 0 also falls back to the service name.
        if (vendorId != RalbenorUsbIdentity.VendorId)
            return serviceName;
        if (usbSessionId != 0 && NativeUsbHostLink.IsAvailable)
            return UsbHostPath.For(usbSessionId);
        return serviceName;
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        // The flag is set first so callbacks still running on the loop thread return early.
        _disposed = true;
        _replay.Dispose();
        // This stays zero if the thread never reached CFRunLoopGetCurrent, in which case there is
        // no loop to stop.
        if (_runLoop != IntPtr.Zero)
            MacNativeMethods.CFRunLoopStop(_runLoop);
        _runLoopThread?.Join(TimeSpan.FromSeconds(5));
        // Iterators and the port are released only after the join, once the loop thread has
        // stopped using them.
        if (_addedIterator != 0) MacNativeMethods.IOObjectRelease(_addedIterator);
        if (_removedIterator != 0) MacNativeMethods.IOObjectRelease(_removedIterator);
        if (_port != IntPtr.Zero) MacNativeMethods.IONotificationPortDestroy(_port);
        _ready.Dispose();
        _addedCallback = null;
        _removedCallback = null;
    }

    /// <summary>
    /// Runs on whichever thread the replay helper publishes from, either the run-loop thread or the
    /// caller of Refresh.
    /// </summary>
    private void Notify(UsbDeviceEvent evt) => DeviceEvent?.Invoke(evt);
}
