/*
 * Keeps a copy of the latest output frame in a small set of byte buffers, so a reader on another
 * thread can pick it up without locking against the producer. OnFrame is subscribed to the tap by
 * Start. It packs each snapshot's universes into fixed-size slots of a free buffer and stamps the
 * buffer with a sequence number, time and merge frame. It then atomically swaps the buffer's index
 * into a shared pending word. TryAcquireLatest puts the reader's held index back and takes the
 * pending one, which keeps the producer writing into a different buffer from the one the reader
 * holds. TryReadHeld rereads the last acquired frame.
 */
using RALBENOR.Data.Models.Network;
using RALBENOR.Merge;

namespace RALBENOR.Output.Network;

public sealed class OutputFrameMirror : IDisposable
{
    private readonly OutputFrameTap _tap;

    private readonly object _gate = new object();

    private readonly byte[][] _buffers = new byte[bc.bk(5)][];

    private readonly long[] _sequences = new long[bc.bk(5)];

    private readonly DateTimeOffset[] _timestamps = new DateTimeOffset[bc.bk(5)];

    private readonly int[] _mergeFrames = new int[bc.bk(5)];

    /// <summary>
    /// Word shared by producer and reader. It holds a buffer index, plus marker bits that a publish
    /// sets and the reader tests to detect a new frame.
    /// </summary>
    private int _pending = bc.bk(1);

    /// <summary>
    /// Index of the buffer the reader currently owns. Only TryAcquireLatest writes it.
    /// </summary>
    private int _held = bc.bk(4);

    private int _prev = bc.bk(1);

    /// <summary>
    /// Buffer the producer fills next. It takes whatever index was in the pending word before each
    /// publish.
    /// </summary>
    private int _nextProduceIndex;

    private long _sequence;

    private bool _latestChanged;

    private DateTimeOffset _latestSentAtUtc;

    private IDisposable? _subscription;

    private bool _disposed;

    public event Action? Published;

    public bool LatestChanged => _latestChanged;

    public DateTimeOffset LatestSentAtUtc => _latestSentAtUtc;

    public OutputFrameMirror(OutputFrameTap tap)
    {
        _buffers[bc.bk(0)] = new byte[bc.bk(201)];
        _buffers[bc.bk(1)] = new byte[bc.bk(201)];
        _buffers[bc.bk(4)] = new byte[bc.bk(201)];
        _tap = tap ?? throw new ArgumentNullException(bb.bh(41342));
    }

    public void Start()
    {
        lock (_gate)
        {
            if (!_disposed && _subscription == null)
            {
                _subscription = _tap.Subscribe(OnFrame);
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _subscription?.Dispose();
            _subscription = null;
        }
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

    public bool TryAcquireLatest(out MirroredFrame frame)
    {
        if ((Volatile.Read(in _pending) & bc.bk(15)) == 0)
        {
            frame = default(MirroredFrame);
            return bc.bk(0) != 0;
        }

        // The exchange hands the held buffer back to the pending word and takes the newest one.
        // Masking strips the marker bits to leave the index.
        var index = Interlocked.Exchange(ref _pending, _held) & bc.bk(5);
        _held = index;
        var sequence = _sequences[index];
        frame = new MirroredFrame(_buffers[index], _timestamps[index], sequence, _mergeFrames[index]);
        return bc.bk(1) != 0;
    }

    public bool TryReadHeld(out MirroredFrame frame)
    {
        var held = _held;
        var sequence = _sequences[held];
        // A zero sequence means nothing has ever been published into the held buffer, because the
        // first published frame gets sequence one.
        if (sequence == 0L)
        {
            frame = default(MirroredFrame);
            return bc.bk(0) != 0;
        }

        frame = new MirroredFrame(_buffers[held], _timestamps[held], sequence, _mergeFrames[held]);
        return bc.bk(1) != 0;
    }

    private void OnFrame(IOutputSnapshot frame, DateTimeOffset sentAtUtc)
    {
        var index = _nextProduceIndex;
        var buffer = _buffers[index].AsSpan();
        // Universes beyond the buffer's fixed number of slots are dropped. Each kept universe is
        // cut or zero-padded to the slot size, and unused slots are cleared below.
        var universeCount = Math.Min(frame.UniverseCount, bc.bk(7));
        for (var i = bc.bk(0); i < universeCount; i += bc.bk(1))
        {
            var slot = buffer.Slice(i * bc.bk(36), bc.bk(36));
            var universe = frame.GetUniverse(i);
            var length = Math.Min(universe.Length, bc.bk(36));
            universe.Slice(bc.bk(0), length).CopyTo(slot);
            slot.Slice(length).Clear();
        }

        buffer.Slice(universeCount * bc.bk(36)).Clear();
        // The first frame skips the byte comparison because the sequence is still zero. Later
        // frames are compared with the previously published buffer.
        _latestChanged = (_sequence == 0L || !buffer.SequenceEqual(_buffers[_prev])) ? bc.bk(1) != 0 : bc.bk(0) != 0;
        _latestSentAtUtc = sentAtUtc;
        _prev = index;
        _sequences[index] = ++_sequence;
        _timestamps[index] = sentAtUtc;
        _mergeFrames[index] = frame.FrameNumber;
        // Publishing happens last, after all metadata is written, so a reader that acquires this
        // index sees complete data. The index that comes back becomes the next buffer to fill.
        _nextProduceIndex = Interlocked.Exchange(ref _pending, index | bc.bk(15)) & bc.bk(5);
        Published?.Invoke();
    }
}
