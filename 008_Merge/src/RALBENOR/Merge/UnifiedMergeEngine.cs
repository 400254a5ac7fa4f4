/*
 * Merges per-channel DMX values from many sources into one frame per BeginFrame/EndFrame cycle. It
 * uses two byte buffers that swap roles at EndFrame, so one is written while the other stays
 * published. Each channel also keeps its winning priority, source, instance and blend mode in
 * parallel arrays under one flat index; these are cleared at BeginFrame and decide whether a new
 * value replaces, blends with or loses to the stored one. Contributions and locks belong between
 * BeginFrame and EndFrame. EndFrame resolves Average channels, swaps the buffers and copies the
 * result into output and source snapshots that readers fetch under a lock.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;

using OutputConstants = RALBENOR.Merge.Service.ProgramFadeChannelPlan;

namespace RALBENOR.Merge;

/// <summary>
/// Double-buffered DMX merge engine. Sources write into the back buffer;
/// a snapshot of the completed buffer is published at the end of each frame.
/// </summary>
public sealed class UnifiedMergeEngine : IMergeEngine, IDisposable
{
    private const int SmallUniverseThreshold = 512;
    /// <summary>
    /// One above int.MinValue, so it sits above the cleared value and below nearly every real
    /// priority; it marks channels that hold only a fallback value.
    /// </summary>
    private const int ForceTakeoverPriority = -2147483647;
    /// <summary>
    /// Each buffer holds universe count times ChannelsPerUniverse bytes; when _active is true, A is
    /// written and B is published, and when it is false the roles reverse.
    /// </summary>
    private byte[] _dmxBufferA = Array.Empty<byte>();
    private byte[] _dmxBufferB = Array.Empty<byte>();
    private bool _active = true;
    private int[] _priorityBuffer = Array.Empty<int>();
    private SourceType[] _sourceBuffer = Array.Empty<SourceType>();
    private int[] _sourceInstanceBuffer = Array.Empty<int>();
    private BlendMode[] _blendModeBuffer = Array.Empty<BlendMode>();
    private int[] _channelContributionCount = Array.Empty<int>();
    private int[] _channelValueSum = Array.Empty<int>();
    private bool[] _channelLockedBuffer = Array.Empty<bool>();
    /// <summary>
    /// Lets BeginFrame and ContributeInternal skip the lock array when nothing was locked this
    /// frame; only BeginFrame clears it, so unlocking a channel leaves it set.
    /// </summary>
    private bool _anyChannelLocked;
    /// <summary>
    /// Bit mask of muted sources, one bit per source value modulo 32, changed with Interlocked so
    /// other threads can mute sources while a frame is merging.
    /// </summary>
    private int _mutedSources;
    /// <summary>
    /// The current published snapshots, read and replaced only under _snapshotLock.
    /// </summary>
    private OutputSnapshot? _snapshot;
    private SourceSnapshot? _sourceSnapshot;
    private readonly Lock _snapshotLock = new();
    /// <summary>
    /// Three preallocated slots rotated by _snapshotIndex. A published snapshot shares its slot's
    /// arrays, which are overwritten three frames later, so a reader that keeps one longer must
    /// Clone it.
    /// </summary>
    private byte[][]? _snapshotBuffers;
    private (SourceType Source, int Instance)[][]? _sourceSnapshotBuffers;
    private int _snapshotIndex;
    private int _universeCount;
    private int _frameNumber;
    private long _frameTime;
    /// <summary>
    /// Injected millisecond clock used for frame timestamps; it defaults to
    /// Environment.TickCount64.
    /// </summary>
    private readonly Func<long> _nowMs;
    private bool _disposed;

    /// <summary>
    /// After EndFrame flips _active, this is the buffer that was just completed.
    /// </summary>
    private byte[] PublishedBuffer => _active ? _dmxBufferB : _dmxBufferA;

    public UnifiedMergeEngine(int universeCount = 4, Func<long>? nowMs = null)
    {
        _nowMs = nowMs ?? (() => Environment.TickCount64);
        _universeCount = universeCount;
        AllocateBuffers(universeCount);
    }

    public int UniverseCount => _universeCount;
    public int FrameNumber => _frameNumber;

    public void SetUniverseCount(int universeCount)
    {
        // An unchanged count returns before validation and keeps all buffers and the frame's
        // contents.
        if (universeCount == _universeCount)
        {
            return;
        }

        ArgumentOutOfRangeException.ThrowIfLessThan(universeCount, 1, "Universe count must be at least 1");

        // Reallocation replaces every per-channel array with zeroed ones, which discards the frame
        // in progress and resets the snapshot ring; snapshots already published keep their own
        // arrays.
        AllocateBuffers(universeCount);
        _universeCount = universeCount;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void BeginFrame()
    {
        // This clock reading becomes the Timestamp of the snapshot published by the following
        // EndFrame.
        _frameTime = _nowMs();

        int totalBytes = _universeCount * OutputConstants.ChannelsPerUniverse;

        // Only the write buffer is cleared; the published buffer stays intact until EndFrame swaps
        // the roles.
        Array.Clear(_active ? _dmxBufferA : _dmxBufferB, 0, totalBytes);
        // int.MinValue lets the first contribution of any priority win each channel, and because
        // it is at or below ForceTakeoverPriority, fallback values may fill untouched channels.
        Array.Fill(_priorityBuffer, int.MinValue, 0, totalBytes);
        Array.Clear(_channelContributionCount, 0, totalBytes);
        Array.Clear(_channelValueSum, 0, totalBytes);
        Array.Clear(_sourceBuffer, 0, totalBytes);
        Array.Clear(_sourceInstanceBuffer, 0, totalBytes);
        Array.Clear(_blendModeBuffer, 0, totalBytes);

        // Fast path: skip clearing locks when none were set.
        if (_anyChannelLocked)
        {
            // Locks last for one frame only, so callers must set them again after each BeginFrame.
            Array.Clear(_channelLockedBuffer, 0, totalBytes);
            _anyChannelLocked = false;
        }
    }

    public void SetSourceMuted(SourceType source, bool muted)
    {
        // The source value is masked to 0..31 to pick a bit, so values that differ by 32 map to
        // the same bit.
        int bit = 1 << ((int)source & (32 - 1));
        if (muted)
        {
            Interlocked.Or(ref _mutedSources, bit);
        }
        else
        {
            Interlocked.And(ref _mutedSources, ~bit);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsSourceMuted(SourceType source)
    {
        int bit = 1 << ((int)source & (32 - 1));
        // The volatile read pairs with the Interlocked writes, so a mute set on another thread is
        // seen by the merge loop.
        return (Volatile.Read(in _mutedSources) & bit) != 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetChannelLocked(int dmxAddress, bool locked)
    {
        // dmxAddress is a flat index, universe × ChannelsPerUniverse + channel; addresses out of
        // range are ignored.
        if ((uint)dmxAddress >= (uint)_channelLockedBuffer.Length)
        {
            return;
        }

        _channelLockedBuffer[dmxAddress] = locked;
        if (locked)
        {
            _anyChannelLocked = true;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Contribute(in Contribution contribution)
    {
        // Universes and channels out of range are dropped silently; the unsigned cast rejects
        // negative values in the same compare.
        if ((uint)contribution.UniverseId >= (uint)_universeCount)
        {
            return;
        }

        if ((uint)contribution.ChannelId >= (uint)OutputConstants.ChannelsPerUniverse)
        {
            return;
        }

        ContributeInternal(
            contribution.UniverseId,
            contribution.ChannelId,
            contribution.Value,
            contribution.Priority,
            contribution.BlendMode,
            contribution.Source,
            contribution.SourceInstance);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void ContributeBatch(ReadOnlySpan<Contribution> contributions)
    {
        for (var i = 0; i < contributions.Length; i++)
        {
            // Each entry goes through the same bounds, mute and priority checks as a single
            // Contribute, in span order, so among equal-priority LTP entries the last one wins.
            Contribute(in contributions[i]);
        }
    }

    /// <summary>
    /// Fallback values only fill channels no other source wrote this frame; any later
    /// contribution replaces them.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void ContributeFallbackBatch(ReadOnlySpan<Contribution> contributions)
    {
        for (var i = 0; i < contributions.Length; i++)
        {
            // Taking a ref readonly avoids copying each Contribution struct.
            ref readonly var c = ref contributions[i];
            if ((uint)c.UniverseId >= (uint)_universeCount || (uint)c.ChannelId >= (uint)OutputConstants.ChannelsPerUniverse)
            {
                continue;
            }

            // forceTakeover skips locks, the priority comparison and blending, and writes only
            // into channels still at the cleared priority or already holding a fallback value.
            ContributeInternal(c.UniverseId, c.ChannelId, c.Value, c.Priority, c.BlendMode, c.Source, c.SourceInstance, forceTakeover: true);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void ContributeUniverse(
        int universeId,
        ReadOnlySpan<byte> values,
        int priority,
        BlendMode blendMode,
        SourceType source,
        int sourceInstance = 0)
    {
        if ((uint)universeId >= (uint)_universeCount)
        {
            return;
        }

        // Only whole universes are accepted; a span of any other length is ignored entirely.
        if (values.Length != OutputConstants.ChannelsPerUniverse)
        {
            return;
        }

        // Early discard if source is muted
        if (IsSourceMuted(source))
        {
            return;
        }

        // Check if we can use fast memcpy path (only if no channel has higher priority
        // and no blend mode that requires special handling)
        var offset = universeId * OutputConstants.ChannelsPerUniverse;
        var priorityBuffer = _priorityBuffer.AsSpan(offset, OutputConstants.ChannelsPerUniverse);
        var canFastCopy = true;

        // Quick check: if any channel has higher priority, we need per-channel processing
        for (var i = 0; i < OutputConstants.ChannelsPerUniverse && canFastCopy; i++)
        {
            // A fast copy needs the new priority to be at least every stored priority in the
            // universe. For example, priority 100 over channels at 100 and int.MinValue qualifies,
            // but one channel at 150 forces the slow path.
            if (priority < priorityBuffer[i])
            {
                canFastCopy = false;
            }
        }

        // Fast path: copy the entire universe when no channel has higher priority
        // Only if no channel locks are active (locks require per-channel processing)
        if (canFastCopy && blendMode != BlendMode.Average && blendMode != BlendMode.Add && !_anyChannelLocked)
        {
            // Average and Add were excluded above because they need per-channel arithmetic;
            // Average builds up sums that EndFrame divides.
            ContributeUniverseFast(universeId, values, priority, blendMode, source, sourceInstance);
            return;
        }

        // Slow path: per-channel blending or locked channels
        ContributeUniverseSlow(universeId, values, priority, blendMode, source, sourceInstance);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ContributeUniverseFast(
        int universeId,
        ReadOnlySpan<byte> values,
        int priority,
        BlendMode blendMode,
        SourceType source,
        int sourceInstance)
    {
        var offset = universeId * OutputConstants.ChannelsPerUniverse;
        // Writes go to the buffer that is not currently published.
        var buffer = _active ? _dmxBufferA : _dmxBufferB;
        var dmxSpan = buffer.AsSpan(offset, OutputConstants.ChannelsPerUniverse);

        switch (blendMode)
        {
            case BlendMode.Htp:
                // HTP keeps the per-byte maximum of the existing and the new values.
                ApplyHtpVectorized(dmxSpan, values);
                break;
            case BlendMode.Ltp:
            case BlendMode.Priority:
                values.CopyTo(dmxSpan);
                break;
            default:
                // Any other mode that reaches here is copied in the same way as LTP.
                values.CopyTo(dmxSpan);
                break;
        }

        // Update metadata for entire universe at once
        Array.Fill(_priorityBuffer, priority, offset, OutputConstants.ChannelsPerUniverse);
        // Metadata is overwritten for every channel, so the whole universe now reports this source
        // as the winner, and later contributions compare against this priority.
        Array.Fill(_sourceBuffer, source, offset, OutputConstants.ChannelsPerUniverse);
        Array.Fill(_sourceInstanceBuffer, sourceInstance, offset, OutputConstants.ChannelsPerUniverse);
        Array.Fill(_blendModeBuffer, blendMode, offset, OutputConstants.ChannelsPerUniverse);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ContributeUniverseSlow(
        int universeId,
        ReadOnlySpan<byte> values,
        int priority,
        BlendMode blendMode,
        SourceType source,
        int sourceInstance)
    {
        // Process channel by channel
        for (var channelId = 0; channelId < OutputConstants.ChannelsPerUniverse; channelId++)
        {
            // Each channel gets the full ContributeInternal handling, so locks, per-channel
            // priority and mute apply one channel at a time.
            ContributeInternal(
                universeId,
                channelId,
                values[channelId],
                priority,
                blendMode,
                source,
                sourceInstance);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ContributeInternal(
        int universeId,
        int channelId,
        byte value,
        int priority,
        BlendMode blendMode,
        SourceType source,
        int sourceInstance,
        bool forceTakeover = false)
    {
        // Early discard if source is muted
        if (IsSourceMuted(source))
        {
            return;
        }

        // Flat index; every caller has already bounds-checked universeId and channelId.
        var index = universeId * OutputConstants.ChannelsPerUniverse + channelId;
        var buffer = _active ? _dmxBufferA : _dmxBufferB;

        if (forceTakeover)
        {
            // True for channels still at int.MinValue or at ForceTakeoverPriority, so a later
            // fallback entry replaces an earlier one, while a channel already written by a normal
            // source is left alone.
            if (_priorityBuffer[index] <= ForceTakeoverPriority)
            {
                buffer[index] = value;
                _priorityBuffer[index] = ForceTakeoverPriority;
                _sourceBuffer[index] = source;
                _sourceInstanceBuffer[index] = sourceInstance;
                _blendModeBuffer[index] = blendMode;
            }
            return;
        }

        // Skip writes to locked channels
        if (_anyChannelLocked && _channelLockedBuffer[index])
        {
            // Locked channels reject every normal contribution for the rest of the frame; the
            // fallback branch above does not check locks.
            return;
        }

        // A lower priority than the one already stored never changes the channel.
        if (priority < _priorityBuffer[index])
        {
            return;
        }

        // A fallback value is cleared first, so the blend starts from 0 instead of from it; for
        // example, fallback 200 followed by HTP 50 gives 50, not 200.
        if (_priorityBuffer[index] == ForceTakeoverPriority)
        {
            buffer[index] = 0;
        }

        // Lower priorities returned above, so only equal or higher priorities reach the blend.
        Blend(index, value, blendMode);
        // An equal priority also overwrites the metadata, so the latest equal-priority source
        // becomes the recorded winner even when HTP kept an older, higher value.
        _priorityBuffer[index] = priority;
        _sourceBuffer[index] = source;
        _sourceInstanceBuffer[index] = sourceInstance;
        _blendModeBuffer[index] = blendMode;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Blend(int index, byte value, BlendMode blendMode)
    {
        var buffer = _active ? _dmxBufferA : _dmxBufferB;

        switch (blendMode)
        {
            case BlendMode.Htp:
                // Example: a stored 120 with a new 80 stays 120, while a new 200 sets 200.
                var current = buffer[index];
                if (value > current)
                {
                    buffer[index] = value;
                }
                break;

            case BlendMode.Ltp:
                buffer[index] = value;
                break;

            case BlendMode.Add:
                // The sum is done in int and then clamped, so 200 plus 100 gives 255 instead of
                // wrapping to 44.
                var added = buffer[index] + value;
                buffer[index] = (byte)Math.Min(added, 255);
                break;

            case BlendMode.Average:
                // Average leaves the byte unchanged here; EndFrame later divides the accumulated
                // sum by the count.
                _channelValueSum[index] += value;
                _channelContributionCount[index]++;
                break;

            // Priority mode writes like LTP; precedence itself comes from the priority comparison
            // in ContributeInternal.
            case BlendMode.Priority:
                buffer[index] = value;
                break;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void EndFrame()
    {
        var buffer = _active ? _dmxBufferA : _dmxBufferB;
        var totalBytes = _universeCount * OutputConstants.ChannelsPerUniverse;

        // Apply AVERAGE blend mode post-processing
        for (var i = 0; i < totalBytes; i++)
        {
            // Any channel with at least one contribution takes the average of its sum.
            if (_blendModeBuffer[i] == BlendMode.Average && _channelContributionCount[i] > 0)
            {
                // Only channels whose last accepted contribution used Average are resolved here.
                // Integer division truncates: values 100 and 201 sum to 301, and 301 / 2 gives
                // 150.
                buffer[i] = (byte)(_channelValueSum[i] / _channelContributionCount[i]);
            }
        }

        // Flipping _active turns the just-merged buffer into PublishedBuffer before the snapshot
        // copies it.
        _active = !_active;
        // The counter is incremented before TakeSnapshot, so the first published snapshot carries
        // frame number 1.
        _frameNumber++;

        TakeSnapshot();
    }

    public IOutputSnapshot GetSnapshot()
    {
        lock (_snapshotLock)
        {
            // Before the first EndFrame, readers get the shared Empty snapshot instead of null.
            return _snapshot ?? OutputSnapshot.Empty;
        }
    }

    public ISourceSnapshot GetSourceSnapshot()
    {
        lock (_snapshotLock)
        {
            return _sourceSnapshot ?? SourceSnapshot.Empty;
        }
    }

    public ReadOnlySpan<byte> GetUniverseBuffer(int universeId)
    {
        if ((uint)universeId >= (uint)_universeCount)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        // The span points into the live published array, not a copy. Its values hold until the
        // BeginFrame that follows the next EndFrame, when this array has become the write buffer
        // again and is cleared.
        var buffer = PublishedBuffer;
        return buffer.AsSpan(universeId * OutputConstants.ChannelsPerUniverse, OutputConstants.ChannelsPerUniverse);
    }

    // Publishes the completed buffer using a rotating set of preallocated snapshot buffers.
    private void TakeSnapshot()
    {
        byte[] bufferToRead = PublishedBuffer;
        // Fields are read into locals once; AllocateBuffers always sets them, and Dispose nulls
        // them.
        byte[][]? snapshotBuffers = _snapshotBuffers;
        (SourceType Source, int Instance)[][]? sourceSnapshotBuffers = _sourceSnapshotBuffers;

        if (snapshotBuffers == null || sourceSnapshotBuffers == null)
        {
            TakeSnapshotAllocating();
            return;
        }

        // The index moves forward before use, so the first frame after allocation uses slot 1,
        // then 2, then 0; each slot is rewritten every third frame.
        _snapshotIndex = (_snapshotIndex + 1) % 3;
        int slot = _snapshotIndex;
        byte[] snapshotBuffer = snapshotBuffers[slot];
        (SourceType Source, int Instance)[] sourceTupleBuffer = sourceSnapshotBuffers[slot];
        // Only count entries are copied; AllocateBuffers sizes each slot exactly for the current
        // universe count.
        int count = _universeCount * OutputConstants.ChannelsPerUniverse;

        bufferToRead.AsSpan(0, count).CopyTo(snapshotBuffer);
        for (int index = 0; index < count; index++)
        {
            // Source and instance are paired per channel from the metadata of the frame that just
            // ended, which BeginFrame clears only when the next frame starts.
            sourceTupleBuffer[index] = (_sourceBuffer[index], _sourceInstanceBuffer[index]);
        }

        OutputSnapshot newSnapshot = new(_frameTime, _frameNumber, snapshotBuffer, _universeCount);
        SourceSnapshot newSourceSnapshot = new(sourceTupleBuffer, _universeCount);

        // Both references are swapped under one lock, so the two fields always change together.
        lock (_snapshotLock)
        {
            _snapshot = newSnapshot;
            _sourceSnapshot = newSourceSnapshot;
        }
    }

    // Fallback when the snapshot buffers are not available: allocates fresh buffers.
    private void TakeSnapshotAllocating()
    {
        byte[] bufferToRead = PublishedBuffer;
        int count = _universeCount * OutputConstants.ChannelsPerUniverse;
        // Fresh arrays are allocated on each call, so snapshots from this path are never
        // overwritten by later frames.
        byte[] snapshotBuffer = new byte[count];
        (SourceType Source, int Instance)[] sourceTupleBuffer = new (SourceType Source, int Instance)[count];

        bufferToRead.AsSpan(0, count).CopyTo(snapshotBuffer);
        for (int index = 0; index < count; index++)
        {
            sourceTupleBuffer[index] = (_sourceBuffer[index], _sourceInstanceBuffer[index]);
        }

        OutputSnapshot newSnapshot = new(_frameTime, _frameNumber, snapshotBuffer, _universeCount);
        SourceSnapshot newSourceSnapshot = new(sourceTupleBuffer, _universeCount);

        lock (_snapshotLock)
        {
            _snapshot = newSnapshot;
            _sourceSnapshot = newSourceSnapshot;
        }
    }

    private void AllocateBuffers(int universeCount)
    {
        // Every per-channel array has this length, so one flat index addresses all of them.
        var totalBytes = universeCount * OutputConstants.ChannelsPerUniverse;

        _dmxBufferA = new byte[totalBytes];
        _dmxBufferB = new byte[totalBytes];
        _priorityBuffer = new int[totalBytes];
        _sourceBuffer = new SourceType[totalBytes];
        _sourceInstanceBuffer = new int[totalBytes];
        _blendModeBuffer = new BlendMode[totalBytes];
        _channelContributionCount = new int[totalBytes];
        _channelValueSum = new int[totalBytes];
        _channelLockedBuffer = new bool[totalBytes];
        _snapshotBuffers = new byte[3][];
        _sourceSnapshotBuffers = new (SourceType Source, int Instance)[3][];

        for (var i = 0; i < 3; i++)
        {
            _snapshotBuffers[i] = new byte[totalBytes];
            _sourceSnapshotBuffers[i] = new (SourceType Source, int Instance)[totalBytes];
        }

        _snapshotIndex = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void ApplyHtpVectorized(Span<byte> dest, ReadOnlySpan<byte> source)
    {
        var i = 0;
        var length = dest.Length;

        // SIMD vectorized path
        if (Vector.IsHardwareAccelerated && length >= Vector<byte>.Count)
        {
            var vectorCount = Vector<byte>.Count;
            // This is the last start index at which a full vector still fits; the scalar loop
            // below handles the tail.
            var lastVectorIndex = length - vectorCount;

            while (i <= lastVectorIndex)
            {
                var destVec = new Vector<byte>(dest.Slice(i, vectorCount));
                var srcVec = new Vector<byte>(source.Slice(i, vectorCount));
                // Vector.Max compares unsigned bytes lane by lane, which matches the result of the
                // scalar loop.
                var maxVec = Vector.Max(destVec, srcVec);
                maxVec.CopyTo(dest.Slice(i, vectorCount));
                i += vectorCount;
            }
        }

        // Scalar fallback for remaining elements
        for (; i < length; i++)
        {
            if (source[i] > dest[i])
            {
                dest[i] = source[i];
            }
        }
    }

    public void Dispose()
    {
        // Repeated calls to Dispose return here.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _dmxBufferA = Array.Empty<byte>();
        _dmxBufferB = Array.Empty<byte>();
        _priorityBuffer = Array.Empty<int>();
        _sourceBuffer = Array.Empty<SourceType>();
        _sourceInstanceBuffer = Array.Empty<int>();
        _blendModeBuffer = Array.Empty<BlendMode>();
        _channelContributionCount = Array.Empty<int>();
        _channelValueSum = Array.Empty<int>();
        // Nulling the ring makes any later TakeSnapshot take the allocating path.
        _snapshotBuffers = null;
        _sourceSnapshotBuffers = null;
    }

    /// <summary>
    /// The explicit interface member forwards to the public Contribute and passes the struct by
    /// reference.
    /// </summary>
    void IMergeEngine.Contribute(in Contribution contribution) => Contribute(contribution);
}
