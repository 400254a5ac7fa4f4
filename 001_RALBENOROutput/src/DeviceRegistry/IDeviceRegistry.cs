using System;
using System.Collections.Generic;
using RALBENOR.Data;
using RALBENOR.Data.Models.Devices;

namespace RALBENOR.Output.DeviceRegistry;

/// <summary>
/// Publishes immutable snapshots; readers should keep working from a single snapshot instead of
/// reading the registry field by field.
/// </summary>
public interface IDeviceRegistry
{
    /// <summary>Current immutable snapshot of the registry.</summary>
    DeviceSnapshot Snapshot { get; }

    /// <summary>Fires when Snapshot is replaced. Consumers re-read Snapshot to render.</summary>
    event Action<DeviceSnapshot> SnapshotChanged;

    /// <summary>True while a scan session is active (between BeginScan and EndScan).</summary>
    bool IsScanning { get; }

    // ── Configuration flow ──

    /// <summary>
    /// Seed known-absent entries from the persisted config list. Pre-populates
    /// the registry with devices the user wants tracked, so hot-plug removals
    /// are detectable from the first arrival event. Call once on startup after
    /// NIC list is known.
    /// </summary>
    void LoadSavedPreferences( IEnumerable<OutputConfig> configs );

    /// <summary>
    /// Adds single-IP broadcast entries to known-absent for each provided NIC,
    /// in case the NIC list wasn't available when LoadSavedPreferences ran.
    /// </summary>
    void SeedNicBroadcasts( IEnumerable<( string id, string ip, string broadcast )> nics );

    // ── Scan flow ──

    /// <summary>
    /// Marks a scan session as active. Cycles all entries to Scanning state and
    /// clears identity evidence from the previous cycle. Known-absent entries
    /// remain known-absent (persistent across scans).
    /// </summary>
    void BeginScan();

    /// <summary>
    /// Submits one piece of identity evidence describing a discovered device.
    /// The registry fuses it into the entry's accumulated evidence and triggers
    /// re-classification if the stable key changed. Safe to call from any thread.
    /// </summary>
    void SubmitEvidence( DeviceEvidence evidence );

    /// <summary>
    /// Ends the scan session: unresponded entries become NotFound, known-absent
    /// entries remain NotFound. Publishes a fresh snapshot.
    /// </summary>
    void EndScan();

    // ── Runtime state ──

    /// <summary>
    /// User flipped a port off. Marks the entry as KnownAbsent and publishes.
    /// Works for connected devices; also builds the persistent absent-config list.
    /// </summary>
    void RemoveDevice( string deviceId );

    /// <summary>User overrode the derived universe count for display.</summary>
    void SetUniverseCountOverride( string address, ushort? universeCount );
}
