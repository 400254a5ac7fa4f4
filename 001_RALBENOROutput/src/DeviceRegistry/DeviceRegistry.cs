/*
 * Keeps one dictionary of known output devices keyed by registry id and merges into it saved
 * configs, per-interface broadcast targets and device reports from scans. Each public mutator
 * changes the dictionary under one lock and then calls Publish, which builds an id-ordered
 * DeviceSnapshot, stores it in Snapshot and raises SnapshotChanged after the lock is released. A
 * scan runs as BeginScan, any number of SubmitEvidence calls, then EndScan; the ids seen in
 * between decide which discovered devices are marked Disconnected. Universe-count overrides are
 * kept by address and take precedence over the counts that reports give.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;

namespace RALBENOR.Output.DeviceRegistry;

/// <summary>
/// The one list of known output devices: saved ones, NIC broadcast targets and whatever a scan or a
/// gateway reports. Every change publishes a new <see cref="DeviceSnapshot"/>.
/// </summary>
/// <remarks>
/// A scan marks the devices it hears from; at its end, discovered devices that were not heard from
/// go Disconnected (saved, gateway and permanent entries keep their state until told otherwise).
/// </remarks>
public sealed class DeviceRegistry : IDeviceRegistry
{
    private readonly ITimingProvider _timingProvider;
    private readonly object _gate = new();
    private readonly Dictionary<string, ResolvedDevice> _devices = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by address, ignoring case, so "Node-A" and "node-a" share one override.
    /// </summary>
    private readonly Dictionary<string, ushort> _universeCountOverrides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cleared only by BeginScan; SubmitEvidence adds to it even when no scan is running.
    /// </summary>
    private readonly HashSet<string> _seenThisScan = new(StringComparer.Ordinal);
    private DateTimeOffset _scannedAt = DateTimeOffset.MinValue;
    private bool _isScanning;

    public DeviceRegistry(ITimingProvider timingProvider)
    {
        _timingProvider = timingProvider ?? throw new ArgumentNullException(nameof(timingProvider));
    }

    public DeviceSnapshot Snapshot { get; private set; } = DeviceSnapshot.Empty;

    public event Action<DeviceSnapshot>? SnapshotChanged;

    public bool IsScanning
    {
        get { lock (_gate) return _isScanning; }
    }

    /// <summary>Adds the saved configs as known devices (not connected until evidence says so).</summary>
    public void LoadSavedPreferences(IEnumerable<OutputConfig> configs)
    {
        lock (_gate)
        {
            foreach (var config in configs)
            {
                var id = DeviceIdHelper.ComputeDeviceId(config.SerialNumber, config.MacAddress, config.Address, config.Type, config.Method);
                // An existing entry takes only IsEnabled and the bindings from the config, so
                // state learned from evidence survives a reload. A new entry starts Disconnected
                // until evidence arrives.
                _devices[id] = _devices.TryGetValue(id, out var known)
                    ? known with { IsEnabled = config.IsEnabled, UniverseBindings = [.. config.UniverseBindings] }
                    : new ResolvedDevice(id, config.Name ?? string.Empty, config.Address ?? string.Empty, config.MacAddress ?? string.Empty,
                        config.NetworkMask ?? string.Empty, config.SerialNumber ?? string.Empty, config.Type, config.Method, config.UniverseCount,
                        [.. config.OutputUniverseNumbers], [], DeviceConnectionState.Disconnected, config.IsEnabled, [.. config.UniverseBindings],
                        config.IsConfigurable);
            }
        }

        Publish();
    }

    /// <summary>
    /// Adds one permanent broadcast target per host network interface; each tuple is the interface's
    /// broadcast address, network mask and MAC address, in that order.
    /// </summary>
    public void SeedNicBroadcasts(IEnumerable<(string id, string ip, string broadcast)> nics)
    {
        lock (_gate)
        {
            // The elements are deconstructed by position: the first becomes the address and name,
            // the second the mask, and the third the MAC the id is built from.
            foreach (var (broadcast, mask, mac) in nics)
            {
                var id = DeviceIdHelper.NicBroadcastDeviceId(mac);
                // Only the enabled flag and bindings of a previous entry with this id carry over;
                // every other field is replaced by the interface data.
                var enabled = _devices.TryGetValue(id, out var known) && known.IsEnabled;
                _devices[id] = new ResolvedDevice(id, broadcast, broadcast, mac, mask, string.Empty, DeviceType.UNKNOWN, OutputMethod.NONE,
                    0, [], [DiscoverySource.BuiltIn], DeviceConnectionState.Permanent, enabled, known?.UniverseBindings ?? []);
            }
        }

        Publish();
    }

    public void BeginScan()
    {
        lock (_gate)
        {
            _isScanning = true;
            _seenThisScan.Clear();
        }

        Publish();
    }

    /// <summary>Merges one report about a device: it is connected, with what it says about itself.</summary>
    public void SubmitEvidence(DeviceEvidence evidence)
    {
        // The id is computed before taking the lock because it depends only on the evidence.
        var id = DeviceIdResolver.ComputeDeviceId(evidence);
        lock (_gate)
        {
            _seenThisScan.Add(id);
            // A pinned count wins; for example, with an override of 4 for the address, a report of
            // 8 universes is stored as 4.
            var universeCount = _universeCountOverrides.TryGetValue(evidence.RawAddress, out var overridden) ? overridden : evidence.UniverseCount;
            // Empty strings in the evidence keep the known name, MAC, mask, serial and path, and a
            // Permanent entry stays Permanent. Address, universe numbers, IsConfigurable and
            // parent id are always overwritten. A device never seen before starts Connected,
            // disabled and without bindings.
            _devices[id] = _devices.TryGetValue(id, out var known)
                ? known with
                {
                    DisplayName = evidence.RawName.Length > 0 ? evidence.RawName : known.DisplayName,
                    Address = evidence.RawAddress,
                    MacAddress = evidence.RawMacAddress.Length > 0 ? evidence.RawMacAddress : known.MacAddress,
                    NetworkMask = evidence.NetworkMask.Length > 0 ? evidence.NetworkMask : known.NetworkMask,
                    SerialNumber = evidence.SerialNumber.Length > 0 ? evidence.SerialNumber : known.SerialNumber,
                    UniverseCount = universeCount,
                    OutputUniverseNumbers = evidence.OutputUniverseNumbers,
                    DiscoveredVia = known.DiscoveredVia.Contains(evidence.Source) ? known.DiscoveredVia : known.DiscoveredVia.Add(evidence.Source),
                    ConnectionState = known.ConnectionState == DeviceConnectionState.Permanent ? known.ConnectionState : DeviceConnectionState.Connected,
                    IsConfigurable = evidence.IsConfigurable,
                    ParentDeviceId = evidence.ParentDeviceId,
                    DevicePath = evidence.DevicePath.Length > 0 ? evidence.DevicePath : known.DevicePath,
                }
                : new ResolvedDevice(id, evidence.RawName, evidence.RawAddress, evidence.RawMacAddress, evidence.NetworkMask, evidence.SerialNumber,
                    evidence.Type, evidence.OutputMethod, universeCount, evidence.OutputUniverseNumbers, [evidence.Source],
                    DeviceConnectionState.Connected, false, [], evidence.IsConfigurable, evidence.ParentDeviceId, evidence.DevicePath);
        }

        Publish();
    }

    /// <summary>Ends the scan: scan-found devices that did not answer this time are disconnected.</summary>
    public void EndScan()
    {
        lock (_gate)
        {
            // The loop iterates over a copy because it assigns into the dictionary it reads from.
            foreach (var device in _devices.Values.ToList())
            {
                // Only Connected, unseen, top-level devices found via Art-Net or ESP are
                // disconnected. A gateway child (non-empty parent id), a saved-only entry or a
                // Permanent entry is skipped.
                if (device.ConnectionState != DeviceConnectionState.Connected || _seenThisScan.Contains(device.DeviceId)
                    || device.ParentDeviceId.Length > 0 || !device.DiscoveredVia.Any(s => s is DiscoverySource.ArtNet or DiscoverySource.Esp))
                    continue;

                _devices[device.DeviceId] = device with { ConnectionState = DeviceConnectionState.Disconnected };
            }

            _isScanning = false;
            _scannedAt = _timingProvider.GetNowUtc();
        }

        Publish();
    }

    public void RemoveDevice(string deviceId)
    {
        bool removed;
        // Publish runs only when an entry was actually removed, so an unknown id raises no event.
        lock (_gate) removed = _devices.Remove(deviceId);
        if (removed) Publish();
    }

    /// <summary>Pins (or, with null, releases) the universe count of the device at an address.</summary>
    public void SetUniverseCountOverride(string address, ushort? universeCount)
    {
        lock (_gate)
        {
            if (universeCount is { } count)
                _universeCountOverrides[address] = count;
            else
                _universeCountOverrides.Remove(address);

            // Releasing an override only removes it; devices keep their pinned count until new
            // evidence brings a reported one.
            if (universeCount is { } pinned)
            {
                foreach (var device in _devices.Values.Where(d => string.Equals(d.Address, address, StringComparison.OrdinalIgnoreCase)).ToList())
                    _devices[device.DeviceId] = device with { UniverseCount = pinned };
            }
        }

        Publish();
    }

    private void Publish()
    {
        DeviceSnapshot snapshot;
        lock (_gate)
        {
            // Entries are sorted by ordinal id, so snapshots list the same devices in the same
            // order.
            snapshot = new DeviceSnapshot([.. _devices.Values.OrderBy(d => d.DeviceId, StringComparer.Ordinal)], _scannedAt, _isScanning);
            Snapshot = snapshot;
        }

        // The event is raised after the lock is released, so handlers run without holding the
        // gate.
        SnapshotChanged?.Invoke(snapshot);
    }
}
