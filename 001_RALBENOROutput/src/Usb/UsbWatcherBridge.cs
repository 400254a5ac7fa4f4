namespace RALBENOR.Output.Usb;

/// <summary>
/// Bridges <see cref="IUsbDeviceWatcher"/> events into the <see cref="OutputDevices.DeviceRegistry"/>
/// by classifying each attach event and submitting evidence. Detach events remove only devices
/// with a synthetic serial number; other devices persist across reconnect.
///
/// Subscribes on construction; unsubscribes on Dispose. Per-handler exceptions are caught
/// and logged so a bad event never tears down the watcher's dispatch loop.
/// </summary>
public sealed class UsbWatcherBridge : IDisposable
{
    private readonly IUsbDeviceWatcher _watcher;
    private readonly DeviceRegistry.IDeviceRegistry _registry;
    private readonly Data.Logger.IRalbenorLogger? _logger;

    public UsbWatcherBridge(
        IUsbDeviceWatcher watcher,
        DeviceRegistry.IDeviceRegistry registry,
        Data.Logger.IRalbenorLogger? logger = null)
    {
        _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _logger = logger;
        // Subscribing in the constructor means events can arrive before the constructor returns,
        // which is why every field is set first.
        _watcher.DeviceEvent += OnDeviceEvent;
    }

    private void OnDeviceEvent(UsbDeviceEvent evt)
    {
        // The event is logged before the try block, so a failing event still leaves a trace.
        _logger?.LogInfo($"[UsbWatcherBridge] recv {evt.EventType} sn={evt.SerialNumber} " +
            $"vid={evt.VendorId:X4} pid={evt.ProductId:X4} port={evt.PortName}");

        try
        {
            if (evt.EventType == UsbDeviceEventType.Detached)
            {
                HandleDetached(evt);
                return;
            }

            var classified = UsbDeviceClassifier.Classify(evt);
            if (classified == null)
            {
                // Non-DMX device (or a known VID with an unmapped product name).
                return;
            }

            SubmitClassified(evt, classified.Value);
        }
        catch (Exception ex)
        {
            // Swallowed here so an exception never reaches the watcher's dispatch.
            _logger?.LogException(ex);
        }
    }

    private void SubmitClassified(UsbDeviceEvent evt, Data.DeviceType deviceType)
    {
        var evidence = new Data.Models.Devices.DeviceEvidence(
            PortName: evt.PortName,
            string.Empty,
            DeviceName: evt.ProductName,
            DiscoveredType: deviceType,
            Method: Data.OutputMethod.Usb,
            Source: Data.Models.Devices.DiscoverySource.Usb,
            UniverseCount: ResolveUniverseCount(deviceType),
            Subdevices: [],
            SerialNumber: evt.SerialNumber,
            RalbenorInputId: "",
            IsRalbenorInput: deviceType == Data.DeviceType.RALBENOR_INPUT,
            ManufacturerName: "",
            DevicePath: evt.DevicePath);

        _registry.SubmitEvidence(evidence);
    }

    private void HandleDetached(UsbDeviceEvent evt)
    {
        // Only devices registered under a synthetic serial are dropped on detach;
        // all other devices persist across disconnect.
        if (string.IsNullOrEmpty(evt.SerialNumber)) return;
        // Only serials carrying the synthetic prefix are removed, and the registry key is the
        // canonical prefix prepended to the raw serial.
        if (!evt.SerialNumber.StartsWith(SerialMarkers.SyntheticSnPrefix, StringComparison.OrdinalIgnoreCase)) return;
        _registry.RemoveDevice(SerialMarkers.SyntheticCanonicalPrefix + evt.SerialNumber);
    }

    private static ushort ResolveUniverseCount(Data.DeviceType deviceType)
        => OutputDevices.DeviceUniverseCapabilities.GetUniverseCount(deviceType);

    public void Dispose()
    {
        // Unsubscribing does not stop a handler that is already running; an event in flight can
        // still reach the registry.
        _watcher.DeviceEvent -= OnDeviceEvent;
    }
}
