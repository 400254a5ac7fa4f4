/*
 * Turns each frame published on an OutputFrameTap into universe objects for a listener, covering a
 * fixed range of universe numbers set at construction. StartAsync subscribes once, Dispose
 * unsubscribes and blocks later starts, and frames are dropped while no listener is set. For each
 * universe in the range, it takes a cached universe object from the listener, fills in the number,
 * source, time and channel data, and hands it back through AddUniverse.
 */
using RALBENOR.Data.Models.Network;
using RALBENOR.Merge;

namespace RALBENOR.Output.Network;

public sealed class OutputFrameReceiver : IUniverseReceiver, IDisposable
{
    public const string SourceName = "RALBENOR";

    private readonly OutputFrameTap _tap;

    private readonly int _firstUniverse;

    private readonly int _universeCount;

    private readonly object _gate = new object();

    private IDisposable? _subscription;

    private bool _disposed;

    private IUniverseListener? _universeListener;

    public IUniverseListener? UniverseListener
    {
        get
        {
            return _universeListener;
        }
        set
        {
            _universeListener = value;
        }
    }

    public OutputFrameReceiver(OutputFrameTap tap, int firstUniverse, int universeCount)
    {
        _tap = tap ?? throw new ArgumentNullException(bb.bh(41282));
        // Universe numbers start at one, and the last number in the range must stay within a fixed
        // upper limit.
        ArgumentOutOfRangeException.ThrowIfLessThan(firstUniverse, bc.bk(1), bb.bh(41286));
        ArgumentOutOfRangeException.ThrowIfLessThan(universeCount, bc.bk(1), bb.bh(41296));
        // Example: first 3 with count 2 covers universes 3 and 4, so 3 + 2 - 1 = 4 is the value
        // checked against the limit.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(firstUniverse + universeCount - bc.bk(1), bc.bk(7), bb.bh(41296));
        _firstUniverse = firstUniverse;
        _universeCount = universeCount;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Calling StartAsync again, or after Dispose, leaves the subscription unchanged.
            if (!_disposed && _subscription == null)
            {
                _subscription = _tap.Subscribe(OnFrame);
            }
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = bc.bk(1) != 0;
            _subscription?.Dispose();
            _subscription = null;
        }
    }

    private void OnFrame(IOutputSnapshot frame, DateTimeOffset sentAtUtc)
    {
        // The listener is read once, so a change made during the loop does not switch listeners in
        // the middle of a frame.
        var universeListener = UniverseListener;
        if (universeListener == null)
        {
            return;
        }

        for (var i = bc.bk(0); i < _universeCount; i += bc.bk(1))
        {
            // Converts the one-based number to a zero-based snapshot index. For example, first 3
            // with i = 0 gives index 2. Universes the snapshot lacks are sent with every channel
            // cleared.
            var universeIndex = _firstUniverse - bc.bk(1) + i;
            var source = ((universeIndex < frame.UniverseCount) ? frame.GetUniverse(universeIndex) : ReadOnlySpan<byte>.Empty);
            var universeFromCache = universeListener.GetUniverseFromCache();
            universeFromCache.Id = (ushort)(_firstUniverse + i);
            universeFromCache.Source = bb.bh(41378);
            universeFromCache.ReceivedAtUtc = sentAtUtc;
            // Longer source data is cut to fit the channel array. With shorter data, the remaining
            // channels are zeroed, which clears stale values left in the reused cached object.
            var length = Math.Min(source.Length, universeFromCache.Channels.Length);
            source.Slice(bc.bk(0), length).CopyTo(universeFromCache.Channels.AsSpan());
            universeFromCache.Channels.AsSpan(length).Clear();
            universeListener.AddUniverse(universeFromCache);
        }
    }
}
