using RALBENOR.Data;
using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// Records, per serial, the firmware generation the unit last reported, for the guard that reads
/// it before arming the controls.
/// </summary>
/// <remarks>
/// A unit's serial may arrive after its arrival announcement, so the recorder subscribes to each
/// discovered unit's <see cref="IDinPixieUnit.Changed"/>. A fact is written only when it would
/// change the stored row.
/// </remarks>
public sealed class DinPixieFirmwareHistoryRecorder : IDisposable
{
    private readonly IDinPixieUnitRegistry _registry;
    private readonly IDinPixieFirmwareHistory _history;
    private readonly object _subscriptionLock = new();

    // One subscription per discovered unit, keyed by address.
    private readonly Dictionary<string, (IDinPixieUnit Unit, EventHandler Handler)> _subscribed =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    /// <summary>Initializes a new instance of the <see cref="DinPixieFirmwareHistoryRecorder"/> class.</summary>
    /// <param name="registry">Unit discovery.</param>
    /// <param name="history">Where the facts go.</param>
    public DinPixieFirmwareHistoryRecorder(
        IDinPixieUnitRegistry registry,
        IDinPixieFirmwareHistory history)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _history = history ?? throw new ArgumentNullException(nameof(history));

        _registry.UnitChanged += OnUnitChanged;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        _registry.UnitChanged -= OnUnitChanged;
        lock (_subscriptionLock)
        {
            _disposed = true;
            foreach (var (unit, handler) in _subscribed.Values)
            {
                unit.Changed -= handler;
            }

            _subscribed.Clear();
        }
    }

    private void OnUnitChanged(object? _, string address)
    {
        // The lookup runs outside the lock so the registry call never runs while the subscription
        // lock is held.
        var unit = _registry.TryGetUnit(address);

        lock (_subscriptionLock)
        {
            if (_disposed)
            {
                return;
            }

            if (_subscribed.TryGetValue(address, out var existing))
            {
                // The same unit instance re-announced keeps its existing subscription and records
                // nothing further.
                if (ReferenceEquals(existing.Unit, unit))
                {
                    return;
                }

                // A replaced or vanished unit loses its old handler before any new one is
                // attached, so only one handler per address is ever live.
                existing.Unit.Changed -= existing.Handler;
                _subscribed.Remove(address);
            }

            if (unit is null)
            {
                return;
            }

            // The handler captures this exact unit instance, which Record later compares against
            // the live entry to drop events from a superseded unit.
            var handler = new EventHandler((_, _) => Record(address, unit));
            _subscribed[address] = (unit, handler);
            unit.Changed += handler;
        }

        // First fact: the unit may already have answered before the subscription arrived.
        Record(address, unit);
    }

    private void Record(string address, IDinPixieUnit unit)
    {
        var snapshot = unit.Snapshot;

        // Only a unit that answered as one of the two known kinds has a generation to record.
        if (snapshot.LastAnsweredKind is not (DinPixieUnitKind.SerialBearing or DinPixieUnitKind.LegacyV1))
        {
            return;
        }

        var isSerialBearing = snapshot.LastAnsweredKind == DinPixieUnitKind.SerialBearing;
        var firmware = snapshot.Firmware;

        // Without a version, only the serial-bearing kind says anything about the generation.
        if (firmware is null && !isSerialBearing)
        {
            return;
        }

        // A serial-bearing unit without a version read yet is recorded as v2.
        var seen = firmware is { } version
            ? new DinPixieFirmwareSeen
            {
                IsV2 = isSerialBearing,
                Major = version.Major,
                Minor = version.Minor,
                Beta = (int)snapshot.FirmwareBeta.GetValueOrDefault()
            }
            : new DinPixieFirmwareSeen { IsV2 = true };

        lock (_subscriptionLock)
        {
            // Rechecked under the lock because a handler event can still arrive after Dispose or
            // after the address was rebound to another unit.
            if (_disposed || !(_subscribed.TryGetValue(address, out var live) && ReferenceEquals(live.Unit, unit)))
            {
                return;
            }

            var serialOut = _registry.TryGetSerial(address);
            // A fact not yet bound to a serial has no record to name.
            if (string.IsNullOrEmpty(serialOut))
            {
                return;
            }

            // Skip a fact that would not change the row; a reading without a version never
            // overwrites a stored v2.
            var last = _history.LastSeen(serialOut);
            // Equality here is the record's value equality over all fields, so a change of minor
            // or beta alone is written.
            if (last is not null && (last == seen || (firmware is null && last.IsV2)))
            {
                return;
            }

            // The read of the last fact and the write happen under the same lock, so two events
            // for one serial cannot both pass the comparison.
            _history.Record(serialOut, seen);
        }
    }
}
