using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using RALBENOR.Data.Models.Network;
using RALBENOR.Output.ArtNetReceive;
using RALBENOR.Output.Network;

namespace RALBENOR.Output.DmxInput;

/// <summary>
/// Manages DMX input from Art-Net and serial UART sources, multiplexing to per-universe snapshot stores.
/// Allows immediate reads from output pipelines and merge logic.
/// </summary>
public sealed class DmxInputService : IDmxInputService, RALBENOR.Merge.Contributors.IDmxInputSource, IDisposable
    , IUniverseListener
{
    private readonly RALBENOR.Output.ArtNetReceive.IArtNetReceiver _artNetReceiver;

    private readonly UniverseSnapshotStore _snapshotStore = new UniverseSnapshotStore();
    private readonly HashSet<ushort> _discoveredUniverses = new HashSet<ushort>();
    private readonly object _discoveryLock = new object();
    private readonly ConcurrentDictionary<IPAddress, IDisposable> _listeningInterfaces = new();
    private IUniverseReceiver? _serialReceiver;
    private readonly IUniverse _cachedSingleUniverse = new Universe();
    private Action<ushort>? _onUniverseDiscovered;
    private double _packetsPerSecond;
    private readonly System.Threading.Timer _rateTimer;
    private volatile bool _disposed;

    /// <summary>
    /// Subscriptions per universe: atomic swap prevents locking with the Receive/Poll hot path.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, UniverseSubscriptions> _allSubs = new();

    /// <summary>
    /// Serializes subscribe/unsubscribe swaps of the subscriber arrays.
    /// </summary>
    private readonly object _subSwapLock = new();

    /// <summary>
    /// Tracks packet timestamps per universe for rate calculation.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, RateTracker> _rateTrackers = new();

    public DmxInputService(RALBENOR.Output.ArtNetReceive.IArtNetReceiver receiver)
    {
        _artNetReceiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
        // Rates are recomputed once a second, starting one second after construction.
        _rateTimer = new System.Threading.Timer(RateTimerCallback, null, 1000, 1000);
    }

    /// <summary>
    /// Gets the snapshot store for direct access (for testing/debug).
    /// </summary>
    public UniverseSnapshotStore SnapshotStore => _snapshotStore;

    /// <summary>
    /// Raised when a universe is seen for the first time.
    /// </summary>
    public event Action<ushort> UniverseDiscovered
    {
        add
        {
            // Lock-free add: retry until no concurrent add or remove replaced the delegate between
            // read and swap.
            var current = _onUniverseDiscovered;
            Action<ushort>? previous;
            do
            {
                previous = current;
                var newValue = (Action<ushort>?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref _onUniverseDiscovered, newValue, previous);
            } while (!ReferenceEquals(current, previous));
        }
        remove
        {
            // Same compare-and-swap loop as add, so concurrent removes never lose a handler.
            var current = _onUniverseDiscovered;
            Action<ushort>? previous;
            do
            {
                previous = current;
                var newValue = (Action<ushort>?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref _onUniverseDiscovered, newValue, previous);
            } while (!ReferenceEquals(current, previous));
        }
    }

    /// <summary>
    /// Gets the current packets per second rate.
    /// </summary>
    public double PacketsPerSecond => Volatile.Read(ref _packetsPerSecond);

    /// <summary>
    /// Gets the rate for a specific universe.
    /// </summary>
    public double GetUniverseRate(ushort universe)
    {
        // Universes never seen report a rate of zero rather than failing.
        return _rateTrackers.TryGetValue(universe, out var tracker)
            ? Volatile.Read(ref tracker.Rate)
            : 0;
    }

    /// <summary>
    /// Rate timer callback, calculates rates for all active universes.
    /// </summary>
    private void RateTimerCallback(object? state)
    {
        // The timer may still fire once after Dispose, so this avoids touching cleared trackers.
        if (_disposed) return;

        var totalRate = 0.0;
        foreach (var kvp in _rateTrackers)
        {
            var tracker = kvp.Value;
            var rate = tracker.CalculateRate();
            Volatile.Write(ref tracker.Rate, rate);
            totalRate += rate;
        }

        // Total is the sum of per-universe rates from this tick only.
        Volatile.Write(ref _packetsPerSecond, totalRate);
    }

    /// <summary>
    /// Returns lock free channel value. Non-blocking.
    /// </summary>
    public byte GetValue(ushort universe, ushort channel)
    {
        return _snapshotStore.GetValue(universe, channel);
    }

    /// <summary>
    /// Checks if a universe is currently receiving data.
    /// </summary>
    public bool IsReceiving(ushort universe)
    {
        return _snapshotStore.IsReceiving(universe);
    }

    /// <summary>
    /// Gets the last received timestamp for a universe.
    /// </summary>
    public long GetLastReceivedTimestamp(ushort universe)
    {
        var snapshot = _snapshotStore.TryGet(universe);
        // Zero means no data has been received for this universe.
        return snapshot?.Timestamp ?? 0;
    }

    // ===================== IDmxInputSource implementation =====================

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Transport is driven by the _artNetReceiver / UART AddSerialInput subscriptions;
        // this source exposes snapshot reads and Subscribe without owning its own receive loop.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ends only the network subscriptions; the serial input stays attached.
    /// </summary>
    public Task StopAsync()
    {
        foreach (var iface in _listeningInterfaces.Values)
            iface.Dispose();
        _listeningInterfaces.Clear();
        return Task.CompletedTask;
    }

    public void AddListeningInterface(IPAddress address, ushort port = 6454)
    {
        AddListeningInterface(address, IPAddress.Any, port);
    }

    public void AddListeningInterface(IPAddress address, IPAddress mask, ushort port = 6454)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(DmxInputService));
        if (address == null) throw new ArgumentNullException(nameof(address));
        if (mask == null) throw new ArgumentNullException(nameof(mask));
        // A second call for the same address is ignored, even with a different mask or port.
        if (_listeningInterfaces.ContainsKey(address)) return;

        var address1 = address.GetAddressBytes();
        var mask1 = mask.GetAddressBytes();

        var addressDomain = new byte[address1.Length];
        for (var i = 0; i < address1.Length; i++)
        {
            addressDomain[i] = (byte)(address1[i] & mask1[i]);
        }

        // Filter by subnet when not using IPAddress.Any (broadcast-style subscription)
        ArtNetSourceFilter? filter = mask.Equals(IPAddress.Any) ? null : sender =>
        {
            var senderBytes = sender.GetAddressBytes();
            // IPv4 and IPv6 senders never match each other's subnet.
            if (senderBytes.Length != addressDomain.Length) return false;
            for (var i = 0; i < senderBytes.Length; i++)
            {
                if ((senderBytes[i] & mask1[i]) != addressDomain[i])
                    return false;
            }
            return true;
        };

        var disposable = _artNetReceiver.Subscribe(ArtNetOpCodeFlags.Dmx, filter, HandleArtNetPacket);
        // Another thread may have added this address meanwhile; the losing subscription is
        // released so it does not leak.
        if (!_listeningInterfaces.TryAdd(address, disposable))
        {
            disposable.Dispose();
        }
    }

    public void RemoveListeningInterface(IPAddress address)
    {
        if (_listeningInterfaces.TryRemove(address, out var disposable))
        {
            disposable.Dispose();
        }
    }

    public IReadOnlyList<IPAddress> ListeningInterfaces => _listeningInterfaces.Keys.ToList();

    public IReadOnlyList<ushort> ActiveUniverses => _snapshotStore.ActiveUniverses;

    public void AddSerialInput(IUniverseReceiver receiver)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(DmxInputService));
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));

        // Remove existing if any
        RemoveSerialInput();

        _serialReceiver = receiver;
        receiver.UniverseListener = this;
        // Started fire-and-forget; its faults are not observed here.
        _ = receiver.StartAsync(CancellationToken.None);
    }

    public void RemoveSerialInput()
    {
        if (_serialReceiver != null)
        {
            // Detach the listener first so no late packets arrive during disposal.
            _serialReceiver.UniverseListener = null;
            _serialReceiver.Dispose();
            _serialReceiver = null;
        }
    }

    /// <summary>
    /// Subscribe to a channel change on a specific universe.
    /// The callback receives the channel and its new value when it changed.
    /// Dispose the returned handle to unsubscribe.
    /// </summary>
    public IDisposable Subscribe(ushort universe, ushort channel, Action<ushort, byte> onChange)
    {
        if (onChange == null) throw new ArgumentNullException(nameof(onChange));
        // Channels are 0-based, so valid values are 0 to 511.
        if (channel >= SnapshotSize) throw new ArgumentOutOfRangeException(nameof(channel));

        var key = new ChannelSubscriberKey(universe, channel, onChange);

        // Atomic swap for in-place visibility to hot path
        lock (_subSwapLock)
        {
            // The lock serializes writers only; the hot path reads Array without locking and sees
            // either the old or the new immutable array.
            var current = _allSubs.GetOrAdd(universe, static _ => new UniverseSubscriptions());
            current.Array = current.Array.Add(key);
        }

        return new Subscription(this, key);
    }

    private void Unsubscribe(ChannelSubscriberKey key)
    {
        lock (_subSwapLock)
        {
            // The per-universe entry is kept even when its array becomes empty.
            if (!_allSubs.TryGetValue(key.Universe, out var subs)) return;

            subs.Array = subs.Array.Remove(key);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void RaiseChanges(ushort universeId, ReadOnlySpan<byte> data)
    {
        if (!_allSubs.TryGetValue(universeId, out var subs))
            return;

        var subsArray = subs.Array;
        if (subsArray.Length == 0)
            return;

        for (int i = 0; i < subsArray.Length; i++)
        {
            var key = subsArray[i];
            var channel = key.Channel;
            // Short packets treat missing channels as 0, matching how the snapshot pads them.
            var newVal = channel < data.Length ? data[channel] : (byte)0;

            // Each subscriber keeps the last value it was given, so one that subscribes after
            // another on the same channel still gets the value the channel holds. It starts at
            // zero, so a channel whose first value is 0 raises no callback.
            if (newVal != key.LastValue)
            {
                key.LastValue = newVal;
                // Callbacks run on the receive thread, so a slow subscriber delays packet
                // handling.
                key.Callback(channel, newVal);
            }
        }
    }

    // ===================== Serial UART Input Callbacks =====================

    void IUniverseListener.AddUniverse(IUniverse universe)
    {
        // Track rate
        var tracker = _rateTrackers.GetOrAdd(universe.Id, _ => new RateTracker());
        // Rate counts every packet, including ones whose data did not change.
        tracker.RecordPacket(Stopwatch.GetTimestamp());

        // Multiplex to snapshot store (immediate, lock-free for readers)
        var dmxSpan = universe.Channels.AsSpan();

        // Raise callback with old values (snapshot updates after)
        RaiseChanges(universe.Id, dmxSpan);

        // Snapshot: write + atomic swap (lock-free for readers)
        var snapshot = _snapshotStore.GetOrCreate(universe.Id);
        // Receivers without a source name are labelled "serial".
        snapshot.WriteAndSwap(dmxSpan, universe.Source ?? "serial");
    }

    /// <summary>
    /// The same instance is always returned, so the caller must finish with it before asking again.
    /// </summary>
    IUniverse IUniverseListener.GetUniverseFromCache()
    {
        // Cached universe to avoid allocations on every serial packet
        return _cachedSingleUniverse;
    }

    void IUniverseListener.ReturnUniverseToCache(IUniverse universe)
    {
        // Caller holds the same instance as GetUniverseFromCache, no-op
        _ = universe;
    }

    /// <summary>
    /// Raises the discovery event for each known universe not reported before.
    /// </summary>
    public void CheckForNewUniverses()
    {
        // Discovery is reported at most once per universe for the life of the service.
        foreach (var universeId in _snapshotStore.KnownUniverses)
        {
            bool isNew;
            lock (_discoveryLock)
            {
                // Add under the lock so concurrent calls report each universe exactly once.
                isNew = _discoveredUniverses.Add(universeId);
            }

            if (isNew)
            {
                // Invoked outside the lock so handlers cannot deadlock with discovery.
                _onUniverseDiscovered?.Invoke(universeId);
            }
        }
    }

    // ===================== Art-Net Input Callbacks =====================

    /// <summary>
    /// Art-Net packet handler.
    /// </summary>
    private void HandleArtNetPacket(in ArtNetPacketRef packet)
    {
        // Track rate
        var tracker = _rateTrackers.GetOrAdd(packet.Universe, _ => new RateTracker());
        tracker.RecordPacket(Stopwatch.GetTimestamp());

        var universeId = packet.Universe;
        var dmxData = packet.DmxData;

        // Raise callback with old values (snapshot updates after)
        RaiseChanges(universeId, dmxData);

        // Acquire (creates if needed)
        var snapshot = _snapshotStore.GetOrCreate(universeId);

        // Write to snapshot
        var source = packet.Source.ToString();
        // Changes were raised before this write, so subscribers run while readers still see the
        // previous values.
        snapshot.WriteAndSwap(dmxData, source);
    }

    /// <summary>
    /// Disposes managed resources. Protects service from receiving events after teardown.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set first so the timer and the add methods stop before resources are torn down.
        _disposed = true;

        _rateTimer.Dispose();

        RemoveSerialInput();

        foreach (var disposable in _listeningInterfaces.Values)
            disposable.Dispose();
        _listeningInterfaces.Clear();

        // Outstanding subscription handles stay valid; disposing them later finds nothing to
        // remove.
        _allSubs.Clear();
        _rateTrackers.Clear();
        _snapshotStore.Clear();
    }

    // --- Nested types ---

    private const int SnapshotSize = UniverseSnapshot.UniverseSize;

    /// <summary>
    /// Keeps the last 256 packet times per universe in a ring.
    /// </summary>
    private sealed class RateTracker
    {
        /// <summary>
        /// Rates drop to zero once no packet has arrived for 4 seconds.
        /// </summary>
        private static readonly long TrackingWindowTicks = Stopwatch.Frequency * 4;
        private readonly long[] _timestamps = new long[256];
        private long _index;
        public double Rate;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RecordPacket(long timestamp)
        {
            // Write the timestamp before publishing the new index
            var idx = (int)(_index & 255);
            _timestamps[idx] = timestamp;
            // Single writer per universe assumed: read-then-write is not atomic across writers.
            Volatile.Write(ref _index, Volatile.Read(ref _index) + 1);
        }

        public double CalculateRate()
        {
            var total = Interlocked.Read(ref _index);
            // Fewer than 40 packets ever reports zero to avoid noisy early rates.
            if (total < 40) return 0;

            var sampleCount = (int)Math.Min(total, _timestamps.Length);

            // Compare newest and oldest entries of the circular buffer
            var latestIndex = (int)((total - 1) & 255);
            // With 300 packets recorded, oldest is (300-256)&255 = 44 and latest is 299&255 = 43.
            var oldestIndex = (int)((total - sampleCount) & 255);

            var latestTimestamp = _timestamps[latestIndex];
            var oldestTimestamp = _timestamps[oldestIndex];

            // No recent packet within the tracking window
            var now = Stopwatch.GetTimestamp();
            if (now - latestTimestamp > TrackingWindowTicks)
            {
                return 0;
            }

            // Guards against division by zero or a negative elapsed time.
            if (latestTimestamp <= oldestTimestamp) return 0;

            var elapsed = (double)(latestTimestamp - oldestTimestamp) / Stopwatch.Frequency;
            // N timestamps span N-1 intervals, e.g. 256 packets across 5.1 s gives 50 per second.
            return (sampleCount - 1) / elapsed;
        }
    }

    /// <summary>
    /// Subscribers of one universe.
    /// </summary>
    private sealed class UniverseSubscriptions
    {
        /// <summary>
        /// Replaced, never mutated, so readers can take a consistent copy without locking.
        /// </summary>
        public ImmutableArray<ChannelSubscriberKey> Array = ImmutableArray<ChannelSubscriberKey>.Empty;
    }

    /// <summary>
    /// Compared by reference, so each Subscribe call gets its own entry even for an identical
    /// callback.
    /// </summary>
    private sealed class ChannelSubscriberKey
    {
        public ChannelSubscriberKey(ushort universe, ushort channel, Action<ushort, byte> callback)
        {
            Universe = universe;
            Channel = channel;
            Callback = callback;
        }

        public readonly ushort Universe;
        public readonly ushort Channel;
        public readonly Action<ushort, byte> Callback;
        // The value last given to this subscriber, for diff-detection in RaiseChanges.
        public byte LastValue;
    }

    private sealed class Subscription(DmxInputService? service, ChannelSubscriberKey key) : IDisposable
    {
        public void Dispose()
        {
            // The exchange makes Dispose idempotent and safe from multiple threads.
            Interlocked.Exchange(ref service, null)?.Unsubscribe(key);
        }
    }
}
