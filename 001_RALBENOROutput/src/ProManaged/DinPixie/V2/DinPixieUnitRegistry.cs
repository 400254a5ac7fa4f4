/*
 * Keeps one DinPixieUnit for each DinPixie device address, reconciled from device registry
 * snapshots. AttachDeviceRegistry subscribes to SnapshotChanged and runs one reconcile at once.
 * Each snapshot taken outside a scan creates units for new addresses, starting a background
 * connect and universe-count tracking, and removes units whose addresses vanished, chaining their
 * disposal onto a shared teardown task. Serial numbers are mirrored per address so lookups work in
 * both directions. A unit's kind decides the universe-count override sent to the registry, and
 * UnitChanged fires per added or removed address after the pass.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Devices;
using RALBENOR.Output.DeviceRegistry;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed class DinPixieUnitRegistry : IDinPixieUnitRegistry
{
    private static readonly Lazy<DinPixieUnitRegistry> LazyInstance =
        new(() => new DinPixieUnitRegistry(DeviceContainer.Instance, SerilogLogger.Instance));

    public static DinPixieUnitRegistry Instance => LazyInstance.Value;

    /// <summary>
    /// Override value sent to the device registry while a unit's kind is still Unknown.
    /// </summary>
    public const ushort V2UniverseCount = 8;

    private readonly DeviceContainer _container;
    private readonly IRalbenorLogger _logger;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, DinPixieUnit> _unitsByAddress = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _serialsByAddress = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps each bound unit's Changed handler so it can be unsubscribed later, plus the last
    /// override sent. A null box means nothing was sent yet, and a box holding null means the
    /// override was cleared.
    /// </summary>
    private readonly ConcurrentDictionary<DinPixieUnit, (EventHandler Handler, StrongBox<ushort?> LastAppliedUniverseCount)> _changeHandlersByUnit = new();
    /// <summary>
    /// Serializes override writes between Changed callbacks and unbinding, separately from the
    /// registry-attach lock.
    /// </summary>
    private readonly object _universeCountGate = new();

    /// <summary>
    /// Grows as removed units are disposed; WaitForPendingTeardownAsync hands it out to callers.
    /// </summary>
    private Task _pendingTeardown = Task.CompletedTask;
    private IDeviceRegistry? _deviceRegistry;
    public event EventHandler<string>? UnitChanged;

    internal DinPixieUnitRegistry(DeviceContainer container, IRalbenorLogger logger)
    {
        _container = container ?? throw new ArgumentNullException(nameof(container));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void AttachDeviceRegistry(IDeviceRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry, nameof(registry));

        lock (_gate)
        {
            // Attaching the same registry twice returns early, so it neither subscribes twice nor
            // reconciles again.
            if (ReferenceEquals(_deviceRegistry, registry))
                return;

            if (_deviceRegistry != null)
                _deviceRegistry.SnapshotChanged -= OnSnapshotChanged;

            _deviceRegistry = registry;
            registry.SnapshotChanged += OnSnapshotChanged;
        }

        // Drive the initial reconcile once; ongoing changes come through the event.
        OnSnapshotChanged(registry.Snapshot);
    }

    public IDinPixieUnit? TryGetUnit(string address)
        => _unitsByAddress.TryGetValue(address, out var u) ? u : null;

    public string? TryGetSerial(string address)
        => _serialsByAddress.TryGetValue(address, out var s) ? s : null;

    /// <summary>
    /// Linear scan over the serial map; if two addresses share a serial, whichever the enumeration
    /// meets first wins.
    /// </summary>
    public string? TryGetAddress(string usbSerial)
    {
        if (string.IsNullOrEmpty(usbSerial))
            return null;

        foreach (var (address, serial) in _serialsByAddress)
        {
            if (string.Equals(serial, usbSerial, StringComparison.OrdinalIgnoreCase))
                return address;
        }

        return null;
    }

    /// <summary>
    /// Returns the chain as it stands under the lock; teardowns queued after this call are not
    /// included.
    /// </summary>
    public Task WaitForPendingTeardownAsync()
    {
        lock (_gate)
        {
            return _pendingTeardown;
        }
    }

    private void OnSnapshotChanged(DeviceSnapshot snapshot)
    {
        // Mid-scan snapshots may list only part of the devices, so acting on them could remove
        // units that are still present.
        if (snapshot.IsScanning)
            return;

        var changedAddresses = new List<string>();
        var seen = ImmutableHashSet.CreateBuilder<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var device in snapshot.Devices)
        {
            // Devices in the Unknown connection state are not marked as seen, so an existing unit
            // for them is removed as stale below.
            if (device.DeviceType != DeviceType.DinPixie || device.ConnectionState == ConnectionState.Unknown)
                continue;

            if (string.IsNullOrEmpty(device.Address))
                continue;

            seen.Add(device.Address);

            // The serial is refreshed on every pass, including addresses that already have a unit.
            if (string.IsNullOrEmpty(device.SerialNumber))
                _serialsByAddress.TryRemove(device.Address, out _);
            else
                _serialsByAddress[device.Address] = device.SerialNumber;

            if (_unitsByAddress.ContainsKey(device.Address))
                continue;

            // Build an IDeviceEndpointDescription on demand so the existing
            // DeviceContainer factory methods can run unchanged.
            DORMEREL.Devices.IDeviceEndpointDescription endpoint = new EndpointDescription(device.Address);
            var locker = _container.GetOutputDeviceLocker(device.Address);
            var unit = new DinPixieUnit(
                device.Address,
                () => _container.GetConnectedDevice(endpoint, _logger),
                locker,
                _logger);

            // TryAdd settles a race between concurrent reconciles; the loser disposes its unused
            // unit without binding or connecting it.
            if (_unitsByAddress.TryAdd(device.Address, unit))
            {
                _logger.LogInfo($"[DinPixie] Unit created at: {device.Address} serial: {device.SerialNumber}");
                BindUniverseCount(unit, device.Address);
                // The connect is not awaited, so a failure is only logged and the unit stays
                // registered.
                _ = ConnectFireAndForgetAsync(unit, device.Address);
                changedAddresses.Add(device.Address);
            }
            else
            {
                _ = unit.DisposeAsync().AsTask();
            }
        }

        // Example: with units at A and B and a snapshot listing A and C, C is created above and B
        // is removed here.
        var stale = _unitsByAddress.Keys.Where(a => !seen.Contains(a)).ToList();
        foreach (var address in stale)
        {
            if (!_unitsByAddress.TryRemove(address, out var unit))
                continue;

            _logger.LogInfo($"[DinPixie] Unit removed at: {address}");
            _serialsByAddress.TryRemove(address, out _);
            UnbindUniverseCount(unit, address);
            // Disposal starts right away; the queue only tracks when it finishes.
            QueueTeardownAfterPendingUsbRelease(unit.DisposeAsync());
            changedAddresses.Add(address);
        }

        // Notifications run after every change is applied, so subscribers see the final maps.
        foreach (var address in changedAddresses)
            NotifyUnitChanged(address);
    }

    private void BindUniverseCount(DinPixieUnit unit, string address)
    {
        EventHandler handler = (_, _) => ApplyUniverseCount(unit, address);
        // Starting with no box forces the first ApplyUniverseCount to push a value.
        _changeHandlersByUnit[unit] = (handler, LastAppliedUniverseCount: null);
        unit.Changed += handler;
        // Applies once now rather than waiting for the first Changed event.
        ApplyUniverseCount(unit, address);
    }

    private void ApplyUniverseCount(DinPixieUnit unit, string address)
    {
        ushort? universeCount;
        // Unknown pushes 8, Old and New push null to clear the override, and any other kind leaves
        // it untouched.
        switch (unit.Snapshot.Kind)
        {
            case DinPixieUnitKind.Unknown:
                universeCount = V2UniverseCount;
                break;
            case DinPixieUnitKind.Old:
            case DinPixieUnitKind.New:
                universeCount = null;
                break;
            default:
                return;
        }

        lock (_universeCountGate)
        {
            // Skips units already unbound, for example a late Changed after removal. Also skips a
            // repeat value: Unknown, then Unknown again, sends 8 once.
            if (!_changeHandlersByUnit.TryGetValue(unit, out var state) ||
                (state.LastAppliedUniverseCount is not null && state.LastAppliedUniverseCount.Value == universeCount))
                return;

            _changeHandlersByUnit[unit] = (state.Handler, new StrongBox<ushort?>(universeCount));
            _deviceRegistry?.SetUniverseCountOverride(address, universeCount);
        }
    }

    private void UnbindUniverseCount(DinPixieUnit unit, string address)
    {
        lock (_universeCountGate)
        {
            if (!_changeHandlersByUnit.TryRemove(unit, out var state))
                return;

            unit.Changed -= state.Handler;
            // Clears the registry override only if the last value sent was a count; an unsent or
            // already cleared override needs no call.
            if (state.LastAppliedUniverseCount?.Value is not null)
                _deviceRegistry?.SetUniverseCountOverride(address, null);
        }
    }

    private void NotifyUnitChanged(string address)
    {
        var handler = UnitChanged;
        if (handler is null)
            return;

        // Each subscriber is invoked separately, so one that throws does not stop the rest.
        foreach (var subscriber in handler.GetInvocationList())
        {
            try
            {
                ((EventHandler<string>)subscriber)(this, address);
            }
            catch (Exception ex)
            {
                // A bad subscriber must not tear down the scan path.
                _logger.LogException(ex);
            }
        }
    }

    private async Task ConnectFireAndForgetAsync(DinPixieUnit unit, string address)
    {
        try
        {
            await unit.ConnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            _logger.LogInfo($"[DinPixie] Connect failed for {address}: {ex.Message}");
        }
    }

    private void QueueTeardownAfterPendingUsbRelease(ValueTask disposeTask)
    {
        var teardown = DisposeWhenPendingUsbReleaseReturnsAsync(disposeTask);
        lock (_gate)
        {
            // A chain that finished successfully is replaced outright; otherwise WhenAll makes
            // waiters wait for both the old and the new teardown.
            _pendingTeardown = _pendingTeardown.IsCompletedSuccessfully
                ? teardown
                : Task.WhenAll(_pendingTeardown, teardown);
        }
    }

    private async Task DisposeWhenPendingUsbReleaseReturnsAsync(ValueTask disposeTask)
    {
        try
        {
            // Dispose errors are logged and swallowed, so this task completes normally.
            await disposeTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }
}
