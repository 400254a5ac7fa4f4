/*
 * Holds a device patch as immutable snapshots and funnels every write through one lock. On each
 * write, the new state is cleaned up: duplicate rows are collapsed, enabled devices with no
 * bindings are disabled, and Update and SetState also log bindings that point at missing devices.
 * When the binding, runtime or device lists change, the derived routing table and universe grid
 * are rebuilt. The new snapshot then replaces Current, and optionally Committed, gets mirrored
 * into two DynamicData caches, bumps Version and is pushed to StateChanged after the lock is
 * released. Readers use the volatile fields without locking, and IsDirty is simply whether Current
 * and Committed are different instances.
 */
using System.Threading;
using DynamicData;
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;

namespace RALBENOR.Services;

/// <summary>
/// Thread-safe store for the device patch state.
/// `Current` holds immediate mutations, while `Committed` advances on `Save()`.
/// `Discard()` replaces `Current` with `Committed`.
/// </summary>
public sealed class DevicePatchStore : IDevicePatchStore, IDisposable
{
    /// <summary>
    /// Volatile so that lock-free readers of Current and IsDirty see the latest reference that a
    /// writer stored under the lock.
    /// </summary>
    private volatile DevicePatchState _current = new();
    /// <summary>
    /// Set in the constructor to the same instance as _current, so a new store starts with IsDirty
    /// false.
    /// </summary>
    private volatile DevicePatchState _committed;
    /// <summary>
    /// Incremented only while holding _lock, and read through Volatile.Read, so a reader never sees
    /// a torn 64-bit value.
    /// </summary>
    private long _version;

    /// <summary>
    /// Seeded with the initial state, so a new subscriber receives the current snapshot at once,
    /// before any later change.
    /// </summary>
    private readonly BehaviorSubject<DevicePatchState> _stateChanged;
    private readonly Lock _lock = new();
    /// <summary>
    /// Keyed by DeviceId, so each device occupies one slot. UpdateCaches keeps the cache in line
    /// with the Devices list of the latest snapshot.
    /// </summary>
    private readonly SourceCache<DeviceConfigState, string> _deviceConfigsCache = new(d => d.DeviceId);
    /// <summary>
    /// Keyed by DeviceId, like the device cache, and mirrors the RuntimeStates list of the latest
    /// snapshot.
    /// </summary>
    private readonly SourceCache<DeviceRuntimeState, string> _runtimeStatesCache = new(s => s.DeviceId);
    /// <summary>
    /// Section 06.09.10.1 — DeviceId set tracking which orphan bindings we have
    /// already logged so a steady-state re-edit does not produce a flood of
    /// identical diagnostic rows.
    /// </summary>
    private readonly HashSet<string> _loggedOrphanDeviceIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Optional; every diagnostic call uses ?. so a store built without a logger skips logging.
    /// </summary>
    private readonly IRalbenorLogger? _logger;

    public DevicePatchStore(IRalbenorLogger? logger = null)
    {
        _logger = logger;
        _committed = _current;
        _stateChanged = new BehaviorSubject<DevicePatchState>(_current);
    }

    /// <summary>Immediate state.</summary>
    public DevicePatchState Current => _current;

    /// <summary>Snapshot last committed.</summary>
    public DevicePatchState Committed => _committed;

    /// <summary>
    /// Compares instances, not values: a Mutate with markClean false leaves the two references
    /// apart until Save, Discard or Checkpoint rejoins them.
    /// </summary>
    public bool IsDirty => !ReferenceEquals(_committed, _current);
    public IObservable<DevicePatchState> StateChanged => _stateChanged;
    /// <summary>
    /// Goes up by one on each published write, and also on Save and Discard, so a caller can spot
    /// any change by comparing two readings.
    /// </summary>
    public long Version => Volatile.Read(ref _version);

    public IObservable<IChangeSet<DeviceConfigState, string>> DeviceConfigs =>
        _deviceConfigsCache.Connect();

    public IObservable<IChangeSet<DeviceRuntimeState, string>> RuntimeStates =>
        _runtimeStatesCache.Connect();

    /// <summary>Apply a mutation, commit it and immediately publish.</summary>
    public void Update(Func<DevicePatchState, DevicePatchState> updater)
    {
        // The updater runs inside the lock, so it must not call back into a writing method of this
        // store.
        ArgumentNullException.ThrowIfNull(updater);

        DevicePatchState? published = null;

        lock (_lock)
        {
            var oldState = _current;
            var newState = updater(oldState);
            // Normalization comes before the reference checks below: if deduplication replaced a
            // list, routing is recomputed even when the updater itself left that list alone.
            newState = BackfillLegacyLists(newState);
            // Runs after deduplication so it sees one runtime row per DeviceId. It returns the
            // same instance when nothing needs disabling, which keeps the reference checks below
            // accurate.
            newState = EnforceRuntimeIntegrity(newState);
            LogOrphanBindingsIfAny(newState);

            // Routing and the universe grid depend only on these three lists. If all three are the
            // same instances as before, the previous derived data still holds and the costly
            // rebuild is skipped.
            if (!ReferenceEquals(oldState.Bindings, newState.Bindings) ||
                !ReferenceEquals(oldState.RuntimeStates, newState.RuntimeStates) ||
                !ReferenceEquals(oldState.Devices, newState.Devices))
            {
                newState = newState with
                {
                    Routing = ComputeRouting(newState),
                    UniverseCells = ComputeUniverseCells(newState),
                };
            }

            // If the updater returned the same instance and normalization changed nothing, the
            // store publishes nothing and leaves Version as it is.
            if (!ReferenceEquals(_current, newState))
            {
                _current = newState;
                // Update commits as well, so after it IsDirty is false; only Mutate with markClean
                // false leaves pending edits.
                _committed = newState;
                UpdateCaches(newState);
                published = newState;
                Volatile.Write(ref _version, _version + 1);
            }
        }

        if (published is not null)
        {
            // Raised after the lock is released, so subscriber code never runs while the store is
            // locked and cannot stall other writers.
            _stateChanged.OnNext(published);
        }
    }

    /// <summary>
    /// Replaces the entire patch state with the supplied snapshot.
    /// </summary>
    public void SetState(DevicePatchState newState)
    {
        ArgumentNullException.ThrowIfNull(newState);
        DevicePatchState? published = null;

        lock (_lock)
        {
            // Unlike Update, this path always rebuilds the derived data and always publishes, even
            // when the supplied snapshot equals the current one.
            newState = BackfillLegacyLists(newState);
            newState = EnforceRuntimeIntegrity(newState);
            LogOrphanBindingsIfAny(newState);
            _current = newState with
            {
                Routing = ComputeRouting(newState),
                UniverseCells = ComputeUniverseCells(newState),
            };

            // A replaced snapshot counts as saved, so IsDirty is false afterwards.
            _committed = _current;
            UpdateCaches(_current);
            published = _current;
            Volatile.Write(ref _version, _version + 1);
        }

        if (published is not null)
        {
            _stateChanged.OnNext(published);
        }
    }

    /// <summary>
    /// Applies a typed mutation to the state. When the mutation succeeds the store also publishes a new snapshot.
    /// </summary>
    internal bool Mutate(IDevicePatchMutation mutation, bool markClean)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        DevicePatchState? published = null;

        lock (_lock)
        {
            var oldState = _current;
            // A mutation signals that it did nothing by returning the same instance; the method
            // then returns false without normalizing, logging or publishing.
            var newState = mutation.Apply(oldState);
            if (ReferenceEquals(oldState, newState))
            {
                return false;
            }

            // This path skips LogOrphanBindingsIfAny, so orphan bindings added through a mutation
            // are not reported here.
            newState = BackfillLegacyLists(newState);
            newState = EnforceRuntimeIntegrity(newState);

            if (!ReferenceEquals(oldState.Bindings, newState.Bindings) ||
                !ReferenceEquals(oldState.RuntimeStates, newState.RuntimeStates) ||
                !ReferenceEquals(oldState.Devices, newState.Devices))
            {
                newState = newState with
                {
                    Routing = ComputeRouting(newState),
                    UniverseCells = ComputeUniverseCells(newState),
                };
            }

            // Checked again after normalization, in case the cleanup steps reduced the change back
            // to the original instance.
            if (ReferenceEquals(_current, newState))
            {
                return false;
            }

            _current = newState;
            // With markClean false, Committed stays at the previous checkpoint, which makes
            // IsDirty true until Save or Discard.
            if (markClean)
            {
                _committed = newState;
            }

            UpdateCaches(newState);
            published = newState;
            Volatile.Write(ref _version, _version + 1);
        }

        if (published is not null)
        {
            _stateChanged.OnNext(published);
        }

        // True means a new snapshot was stored and published.
        return true;
    }

    public void SetDeviceEnabled(string deviceId, bool enabled)
    {
        Update(current =>
        {
            // Copies the list so that the old snapshot stays untouched. Because the copy is always
            // a new list, routing is rebuilt and a snapshot is published even when IsEnabled
            // already had the requested value.
            var existing = current.RuntimeStates.ToList();
            var index = existing.FindIndex(s => s.DeviceId == deviceId);
            if (index < 0)
            {
                // An unknown DeviceId leaves the state as it was, so Update publishes nothing.
                return current;
            }

            existing[index] = existing[index] with { IsEnabled = enabled };

            List<UniverseBindingState>? bindings = null;
            // Without the added binding, EnforceRuntimeIntegrity would switch the device straight
            // back to disabled, because an enabled device must have at least one binding.
            if (enabled && !current.Bindings.Any(b => b.DeviceId == deviceId))
            {
                // First enable on a freshly added device: default to Universe 1
                // so the desk has something to route. Re-enabling a device that
                // already had bindings preserves them via the no-op branch.
                bindings = current.Bindings.ToList();
                // Output universe 0 matches what the routing fallback uses for devices without
                // bindings.
                bindings.Add(new UniverseBindingState
                {
                    DeviceId = deviceId,
                    RalbenorUniverseNumber = 1,
                    OutputUniverseNumber = 0,
                });
            }

            return current with
            {
                RuntimeStates = new ImmutableListWithValueSemantics<DeviceRuntimeState>(existing),
                Bindings = bindings is null
                    ? current.Bindings
                    : new ImmutableListWithValueSemantics<UniverseBindingState>(bindings),
            };
        });
    }

    public void Reset()
    {
        // Goes through SetState, so the empty state is committed, the caches are emptied and
        // subscribers are notified.
        SetState(new DevicePatchState());
    }

    /// <summary>Commit checkpoint.</summary>
    public void Save()
    {
        DevicePatchState? published = null;
        lock (_lock)
        {
            // With nothing pending, Save returns without publishing or changing Version.
            if (ReferenceEquals(_committed, _current))
            {
                return;
            }
            _committed = _current;
            // Publishes the same snapshot again so that subscribers can re-read IsDirty, which has
            // just become false.
            published = _current;
            Volatile.Write(ref _version, _version + 1);
        }
        if (published is not null)
        {
            _stateChanged.OnNext(published);
        }
    }

    /// <summary>Restore committed snapshot; used by editor Cancel.</summary>
    public void Discard()
    {
        DevicePatchState? published = null;
        lock (_lock)
        {
            // Returns without publishing when there is nothing to throw away.
            if (ReferenceEquals(_committed, _current))
            {
                return;
            }

            _current = _committed;
            // The caches are refreshed because they last mirrored the discarded Current, not the
            // restored snapshot.
            UpdateCaches(_current);
            published = _current;
            Volatile.Write(ref _version, _version + 1);
        }
        if (published is not null)
        {
            _stateChanged.OnNext(published);
        }
    }

    /// <summary>Sync committed to current. Used by bootstrap after initial load.</summary>
    public void Checkpoint()
    {
        // Only moves the committed reference; Version and StateChanged are not touched, since
        // Current does not change.
        lock (_lock)
        {
            _committed = _current;
        }
    }

    /// <summary>
    /// Section 06.09.8 — collapses duplicate entries in the runtime, device and
    /// binding lists, keeping one row per DeviceId (or per binding key), and
    /// reports the collapse as a diagnostic.
    /// </summary>
    private DevicePatchState BackfillLegacyLists(DevicePatchState state)
    {
        // StateIsClean is a read-only scan, so in the usual case of no duplicates the snapshot
        // passes through unchanged and no diagnostic is written.
        if (StateIsClean(state))
        {
            return state;
        }

        // Once any duplicate is found, all three lists are rebuilt as new instances, even the
        // lists that had no duplicates.
        var normalizedRuntime = NormalizeRuntimeStates(state.RuntimeStates);
        var normalizedDevices = NormalizeDevices(state.Devices);
        var normalizedBindings = NormalizeBindings(state.Bindings);

        ReportIntegrityDiagnostics(state, normalizedRuntime, normalizedDevices, normalizedBindings);

        return state with
        {
            Devices = normalizedDevices,
            RuntimeStates = normalizedRuntime,
            Bindings = normalizedBindings,
        };
    }

    /// <summary>
    /// True when none of the proto-backfilled lists carry a duplicate DeviceId.
    /// Lets the hot path skip the entire backfill in steady state.
    /// </summary>
    private static bool StateIsClean(DevicePatchState state)
    {
        // Runtime rows and device rows are keyed by DeviceId alone. Bindings are keyed by the full
        // (DeviceId, Ralbenor universe, output universe) triple, so one device may keep several
        // bindings.
        if (HasDuplicateKeys(state.RuntimeStates, static s => s.DeviceId))
        {
            return false;
        }
        if (HasDuplicateKeys(state.Devices, static d => d.DeviceId))
        {
            return false;
        }

        return !HasDuplicateKeys(state.Bindings, static b => (b.DeviceId, b.RalbenorUniverseNumber, b.OutputUniverseNumber));
    }

    /// <summary>
    /// Stops at the first repeated key. Keys are compared with the default equality comparer, so
    /// DeviceIds differing only in case count as different.
    /// </summary>
    private static bool HasDuplicateKeys<TItem, TKey>(
        IEnumerable<TItem> items,
        Func<TItem, TKey> keySelector)
    {
        var seen = new HashSet<TKey>();
        foreach (var item in items)
        {
            if (!seen.Add(keySelector(item)))
            {
                return true;
            }
        }

        return false;
    }

    private static ImmutableListWithValueSemantics<DeviceRuntimeState> NormalizeRuntimeStates(
        IEnumerable<DeviceRuntimeState> source)
    {
        // Holds one row per DeviceId. A later duplicate replaces the held row only when
        // PickRuntimeWinner chooses it.
        var byDeviceId = new Dictionary<string, DeviceRuntimeState>();
        foreach (var state in source)
        {
            if (!byDeviceId.TryGetValue(state.DeviceId, out var existing))
            {
                byDeviceId[state.DeviceId] = state;
                continue;
            }

            byDeviceId[state.DeviceId] = PickRuntimeWinner(existing, state);
        }

        return new ImmutableListWithValueSemantics<DeviceRuntimeState>(byDeviceId.Values.ToList());
    }

    /// <summary>
    /// An enabled row wins first and a connected row second; on a full tie the row seen first
    /// stays. For example, an existing row that is disabled and connected loses to an incoming row
    /// that is enabled and disconnected.
    /// </summary>
    private static DeviceRuntimeState PickRuntimeWinner(
        DeviceRuntimeState existing,
        DeviceRuntimeState incoming)
    {
        if (existing.IsEnabled != incoming.IsEnabled)
        {
            return existing.IsEnabled ? existing : incoming;
        }

        if (existing.IsConnected != incoming.IsConnected)
        {
            return existing.IsConnected ? existing : incoming;
        }

        return existing;
    }

    private static ImmutableListWithValueSemantics<DeviceConfigState> NormalizeDevices(
        IEnumerable<DeviceConfigState> source)
    {
        var byDeviceId = new Dictionary<string, DeviceConfigState>();
        foreach (var device in source)
        {
            if (!byDeviceId.TryGetValue(device.DeviceId, out var existing))
            {
                byDeviceId[device.DeviceId] = device;
                continue;
            }

            byDeviceId[device.DeviceId] = PickDeviceWinner(existing, device);
        }

        return new ImmutableListWithValueSemantics<DeviceConfigState>(byDeviceId.Values.ToList());
    }

    /// <summary>
    /// The row with more output universes wins. If the counts are equal, the longer DisplayName
    /// wins, and if that is equal too, the first row stays. For example, a row with 3 outputs beats
    /// a row with 2, whatever their names.
    /// </summary>
    private static DeviceConfigState PickDeviceWinner(
        DeviceConfigState existing,
        DeviceConfigState incoming)
    {
        if (existing.OutputUniverseNumbers.Count != incoming.OutputUniverseNumbers.Count)
        {
            return existing.OutputUniverseNumbers.Count > incoming.OutputUniverseNumbers.Count
                ? existing
                : incoming;
        }

        if (existing.DisplayName.Length != incoming.DisplayName.Length)
        {
            return existing.DisplayName.Length > incoming.DisplayName.Length
                ? existing
                : incoming;
        }

        return existing;
    }

    /// <summary>
    /// Keeps the first occurrence of each binding triple, in input order, and drops any exact
    /// repeats that follow.
    /// </summary>
    private static ImmutableListWithValueSemantics<UniverseBindingState> NormalizeBindings(
        IEnumerable<UniverseBindingState> source)
    {
        var seen = new HashSet<(string DeviceId, ushort RalbenorUniverseNumber, ushort OutputUniverseNumber)>();
        var keep = new List<UniverseBindingState>();
        foreach (var binding in source)
        {
            var key = (binding.DeviceId, binding.RalbenorUniverseNumber, binding.OutputUniverseNumber);
            if (seen.Add(key))
            {
                keep.Add(binding);
            }
        }

        return new ImmutableListWithValueSemantics<UniverseBindingState>(keep);
    }

    private void ReportIntegrityDiagnostics(
        DevicePatchState before,
        IReadOnlyCollection<DeviceRuntimeState> runtime,
        IReadOnlyCollection<DeviceConfigState> devices,
        IReadOnlyCollection<UniverseBindingState> bindings)
    {
        // Section 06.09.10.1 — surface the duplicate input ids in the row.
        var duplicateIds = DevicePatchStore.EnumerateDuplicateIds(before.RuntimeStates, static s => s.DeviceId)
            .Concat(DevicePatchStore.EnumerateDuplicateIds(before.Devices, static d => d.DeviceId))
            .Distinct()
            .OrderBy(static id => id, StringComparer.Ordinal)
            .ToArray();

        var data = new Dictionary<string, object?>
        {
            ["duplicateDeviceIds"] = duplicateIds,
            ["runtimeStates.before"] = before.RuntimeStates.Count,
            ["runtimeStates.after"] = runtime.Count,
            ["devices.before"] = before.Devices.Count,
            ["devices.after"] = devices.Count,
            ["bindings.before"] = before.Bindings.Count,
            ["bindings.after"] = bindings.Count,
        };

        _logger?.LogDiagnostic(
            "data-integrity",
            "DevicePatchStore collapsed duplicate DeviceIds",
            data,
            "data-integrity",
            "device-patch-dedup");
    }

    /// <summary>
    /// Returns each repeated id once, however many times it appears. For example, A, B, A, A yields
    /// only A.
    /// </summary>
    private static IEnumerable<string> EnumerateDuplicateIds<TItem>(
        IEnumerable<TItem> items,
        Func<TItem, string> idSelector)
    {
        var seen = new HashSet<string>();
        var dup = new HashSet<string>();
        foreach (var item in items)
        {
            var id = idSelector(item);
            if (!seen.Add(id))
            {
                dup.Add(id);
            }
        }

        return dup;
    }

    /// <summary>
    /// Section 06.09.10.1 — log any binding whose DeviceId is missing from the
    /// canonical <see cref="DevicePatchState.Devices"/> list. Surfaced once per
    /// unique set of orphan DeviceIds via <see cref="_loggedOrphanDeviceIds"/>
    /// so the warning is not re-issued on every keystroke.
    /// </summary>
    private void LogOrphanBindingsIfAny(DevicePatchState state)
    {
        // Matches ordinally, so a binding whose DeviceId differs from a device's only in case
        // counts as an orphan.
        var deviceIds = state.Devices
            .Select(static d => d.DeviceId)
            .ToHashSet(StringComparer.Ordinal);

        // Sorted so that the logged array has a stable order between runs.
        var orphans = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var binding in state.Bindings)
        {
            if (!deviceIds.Contains(binding.DeviceId))
            {
                orphans.Add(binding.DeviceId);
            }
        }

        // The same orphan set as last time is treated as already reported. This method always runs
        // inside _lock, which keeps the shared HashSet consistent between callers.
        if (orphans.SetEquals(_loggedOrphanDeviceIds))
        {
            return;
        }

        // The remembered set is replaced, not merged. For example, after {A} has been logged, {A}
        // is skipped, {A,B} is logged in full, and {} clears the memory so that a later {A} is
        // logged again.
        _loggedOrphanDeviceIds.Clear();
        foreach (var id in orphans)
        {
            _loggedOrphanDeviceIds.Add(id);
        }

        if (orphans.Count == 0)
        {
            return;
        }

        _logger?.LogDiagnostic(
            "data-integrity",
            "DevicePatchStore holds bindings for devices it has no row for",
            new Dictionary<string, object?>
            {
                ["orphanDeviceIds"] = orphans.ToArray(),
                ["orphanBindings"] = state.Bindings.Count(b => orphans.Contains(b.DeviceId)),
                ["devices"] = state.Devices.Count,
                ["bindings"] = state.Bindings.Count,
            },
            "data-integrity",
            "device-patch-orphan-binding");
    }

    /// <summary>
    /// For any enabled <see cref="DeviceRuntimeState"/> that has no bindings of
    /// its own, flips <see cref="DeviceRuntimeState.IsEnabled"/> to false. This
    /// prevents routing ghosts when bindings disappear before the runtime
    /// state catches up.
    /// </summary>
    private static DevicePatchState EnforceRuntimeIntegrity(DevicePatchState state)
    {
        // Any binding counts, whatever its universe range, so a device whose only binding has an
        // out-of-range universe stays enabled.
        var bindingDeviceIds = new HashSet<string>();
        foreach (var binding in state.Bindings)
        {
            bindingDeviceIds.Add(binding.DeviceId);
        }

        // The first pass only looks for a row that needs changing. That way the common case
        // returns the original instance without allocating, and Update's reference checks do not
        // trigger a routing rebuild.
        var anyChange = false;
        foreach (var runtime in state.RuntimeStates)
        {
            if (runtime.IsEnabled && !bindingDeviceIds.Contains(runtime.DeviceId))
            {
                anyChange = true;
                break;
            }
        }

        if (!anyChange)
        {
            return state;
        }

        // The second pass keeps the row order and changes only IsEnabled on the rows it fixes.
        var fixedRuntimes = new List<DeviceRuntimeState>(state.RuntimeStates.Count);
        foreach (var runtime in state.RuntimeStates)
        {
            if (runtime.IsEnabled && !bindingDeviceIds.Contains(runtime.DeviceId))
            {
                fixedRuntimes.Add(runtime with { IsEnabled = false });
            }
            else
            {
                fixedRuntimes.Add(runtime);
            }
        }

        return state with
        {
            RuntimeStates = new ImmutableListWithValueSemantics<DeviceRuntimeState>(fixedRuntimes),
        };
    }

    /// <summary>
    /// Builds two views of where output goes: a list of routes for each Ralbenor universe, and a
    /// second index of those same routes grouped by output address.
    /// </summary>
    private static RoutingSnapshot ComputeRouting(DevicePatchState state)
    {
        var deviceMap = new Dictionary<string, DeviceConfigState>();
        foreach (var device in state.Devices)
        {
            // If a DeviceId appears twice, the later device row wins. After BackfillLegacyLists
            // this should not happen.
            deviceMap[device.DeviceId] = device;
        }

        var enabledDevices = new HashSet<string>();
        foreach (var runtime in state.RuntimeStates)
        {
            // A device must be both enabled and connected to get routes; an enabled but
            // disconnected device gets no route, not even the fallback.
            if (runtime.IsEnabled && runtime.IsConnected)
            {
                enabledDevices.Add(runtime.DeviceId);
            }
        }

        const int maxUniverses = AppConstraints.UniverseCount;

        // Per-universe route lists (indexed by RALBENOR universe number 1-32 -> index 0-31)
        var universeRoutes = new List<List<RoutingEntry>>(maxUniverses);
        for (var i = 0; i < maxUniverses; i++)
        {
            universeRoutes.Add([]);
        }

        // Track which devices have at least one explicit universe binding
        var devicesWithBindings = new HashSet<string>();

        foreach (var binding in state.Bindings)
        {
            // Ralbenor universes are 1-based, so universe 1 goes to slot 0. A binding to universe
            // 0 or above UniverseCount yields idx outside the range and is skipped.
            var idx = binding.RalbenorUniverseNumber - 1;
            if (idx < 0 || idx >= maxUniverses)
            {
                continue;
            }

            if (!enabledDevices.Contains(binding.DeviceId))
            {
                continue;
            }

            // A binding whose device has no config row is skipped, so orphan bindings never
            // produce a route.
            if (!deviceMap.TryGetValue(binding.DeviceId, out var device))
            {
                continue;
            }

            // Recorded only after every check has passed, so a device whose bindings were all
            // skipped still gets the fallback route below.
            devicesWithBindings.Add(binding.DeviceId);

            // An explicit output address overrides the device address. With AddressForOutput X and
            // Address Y, the route is sent to X and TargetAddress records Y; when AddressForOutput
            // is empty, the route uses Y and TargetAddress is empty.
            var effectiveAddress = device.AddressForOutput.Length > 0
                ? device.AddressForOutput
                : device.Address;

            universeRoutes[idx].Add(new RoutingEntry
            {
                DeviceId = binding.DeviceId,
                Address = effectiveAddress,
                OutputUniverseNumber = binding.OutputUniverseNumber,
                Method = device.Method,
                TargetAddress = effectiveAddress != device.Address ? device.Address : string.Empty,
            });
        }

        // Discovery fallback: for enabled devices with NO explicit bindings, add them
        // to the first universe slot so they remain available for selection/preview.
        foreach (var deviceId in enabledDevices)
        {
            if (devicesWithBindings.Contains(deviceId))
            {
                continue;
            }

            if (!deviceMap.TryGetValue(deviceId, out var device))
            {
                continue;
            }

            var effectiveAddress = device.AddressForOutput.Length > 0
                ? device.AddressForOutput
                : device.Address;

            // Devices with no bindings are all grouped under universe 1 with output universe 0.
            // They follow any real bindings to universe 1, in the iteration order of the HashSet.
            universeRoutes[0].Add(new RoutingEntry
            {
                DeviceId = deviceId,
                Address = effectiveAddress,
                OutputUniverseNumber = 0,
                Method = device.Method,
                TargetAddress = effectiveAddress != device.Address ? device.Address : string.Empty,
            });
        }

        var materializedUniverseRoutes = new ImmutableListWithValueSemantics<ImmutableListWithValueSemantics<RoutingEntry>>(
            universeRoutes.Select(l => new ImmutableListWithValueSemantics<RoutingEntry>(l)).ToList());

        // Build per-device route index (keyed by effective address).
        var deviceRouteBuilder = new Dictionary<string, List<DeviceRouteEntry>>(StringComparer.OrdinalIgnoreCase);
        for (var uniIdx = 0; uniIdx < maxUniverses; uniIdx++)
        {
            // Converts the slot index back to the 1-based universe number, so each address's list
            // is in ascending universe order.
            var uniNum = (ushort)(uniIdx + 1);
            foreach (var route in universeRoutes[uniIdx])
            {
                if (!deviceRouteBuilder.TryGetValue(route.Address, out var list))
                {
                    list = [];
                    deviceRouteBuilder[route.Address] = list;
                }

                list.Add(new DeviceRouteEntry
                {
                    RalbenorUniverseNumber = uniNum,
                    OutputUniverseNumber = route.OutputUniverseNumber,
                    Method = route.Method,
                    TargetAddress = route.TargetAddress,
                });
            }
        }

        // Frozen with the same case-insensitive comparer, so that lookups on the snapshot match
        // the way the builder grouped the routes.
        var deviceRoutes = deviceRouteBuilder.ToImmutableDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.ToImmutableArray(),
            StringComparer.OrdinalIgnoreCase);

        return new RoutingSnapshot
        {
            UniverseRoutes = materializedUniverseRoutes,
            DeviceRoutes = deviceRoutes,
        };
    }

    /// <summary>
    /// Lays out a fixed set of 32 universe cells in a grid, each listing its bindings. Unlike
    /// routing, this ignores whether devices are enabled or connected, and whether they exist.
    /// </summary>
    private static ImmutableListWithValueSemantics<UniverseCellState> ComputeUniverseCells(DevicePatchState state)
    {
        // Fixed at 32, not taken from AppConstraints.UniverseCount, so bindings to any universe
        // above 32 have no cell.
        const int totalCells = 32;
        var columns = state.GridColumns;
        var cells = new List<UniverseCellState>();

        // Group bindings by universe for O(1) lookup per cell
        var bindingsByUniverse = state.Bindings
            .GroupBy(b => b.RalbenorUniverseNumber)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Cells are placed row-major: with GridColumns 8, universe 11 has i = 10 and lands at
        // column 2, row 1.
        for (var i = 0; i < totalCells; i++)
        {
            var universeNumber = (ushort)(i + 1);
            var bindings = new List<DeviceBindingState>();

            if (bindingsByUniverse.TryGetValue(universeNumber, out var ubindings))
            {
                bindings = ubindings.Select(b => new DeviceBindingState
                {
                    DeviceId = b.DeviceId,
                    OutputUniverseNumber = b.OutputUniverseNumber,
                    OutputUniverseOffset = b.OutputUniverseNumber,
                }).ToList();
            }

            // A cell counts as enabled when at least one binding targets it, even if no routable
            // device is behind that binding.
            var isEnabled = bindings.Count > 0;

            cells.Add(new UniverseCellState
            {
                UniverseNumber = universeNumber,
                DeviceBindings = new ImmutableListWithValueSemantics<DeviceBindingState>(bindings),
                IsEnabled = isEnabled,
                GridColumn = i % columns,
                GridRow = i / columns,
            });
        }

        return new ImmutableListWithValueSemantics<UniverseCellState>(cells);
    }

    /// <summary>
    /// Brings each cache in line with the snapshot by upserting every row and then removing keys
    /// that are no longer present. Each Edit call sends its changes to subscribers as one batch.
    /// </summary>
    private void UpdateCaches(DevicePatchState state)
    {
        _deviceConfigsCache.Edit(updater =>
        {
            var deviceIds = new HashSet<string>(state.Devices.Count);
            foreach (var device in state.Devices)
            {
                deviceIds.Add(device.DeviceId);
                updater.AddOrUpdate(device);
            }
            // Keys are collected into an array before removal, so the cache is not modified while
            // its key set is being enumerated.
            var toRemove = updater.Keys
                .Where(key => !deviceIds.Contains(key))
                .ToArray();
            updater.Remove(toRemove);
        });

        _runtimeStatesCache.Edit(updater =>
        {
            var deviceIds = new HashSet<string>(state.RuntimeStates.Count);
            foreach (var runtime in state.RuntimeStates)
            {
                deviceIds.Add(runtime.DeviceId);
                updater.AddOrUpdate(runtime);
            }
            var toRemove = updater.Keys
                .Where(key => !deviceIds.Contains(key))
                .ToArray();
            updater.Remove(toRemove);
        });
    }

    /// <summary>
    /// Releases the state subject and both caches, which this store created and owns.
    /// </summary>
    public void Dispose()
    {
        _stateChanged.Dispose();
        _deviceConfigsCache.Dispose();
        _runtimeStatesCache.Dispose();
    }
}
