using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace RALBENOR.Output.DmxInput;

/// <summary>
/// DMX universe state with double-buffered snapshots, enables lock-free reads.
/// 512 bytes snapshot, suited for immediate and non-blocking access to values.
/// </summary>
public sealed class UniverseSnapshot
{
    /// <summary>
    /// Size of one DMX universe; reads and copies assume exactly this many bytes.
    /// </summary>
    public const int UniverseSize = 512;

    // Snapshot buffer - readers see atomically consistent reference
    // Write/read buffer swaps, write buffer becomes read buffer, and viceversa
    private readonly byte[] _buffer0;
    private readonly byte[] _buffer1;
    /// <summary>
    /// Volatile so readers always pick up the latest swapped buffer.
    /// </summary>
    private volatile byte[] _currentBuffer;
    /// <summary>
    /// Only the writer touches this, so there must be one writer per snapshot.
    /// </summary>
    private byte[] _nextBuffer;

    // Timestamp and metadata (written before reference swap)
    private long _timestamp;
    /// <summary>
    /// Volatile so readers see the newest source string.
    /// </summary>
    private volatile string _source;

    public UniverseSnapshot()
    {
        // Both buffers are pinned so their addresses stay fixed for their lifetime.
        _buffer0 = GC.AllocateArray<byte>(UniverseSize, pinned: true);
        _buffer1 = GC.AllocateArray<byte>(UniverseSize, pinned: true);
        _source = string.Empty;

        // Start with buffer0 as current, buffer1 as next (will be used on first write)
        _currentBuffer = _buffer0;
        _nextBuffer = _buffer1;
    }

    /// <summary>
    /// Atomically writes new data and swaps the buffer reference.
    /// Readers will see old data until swap completes, then new data.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void WriteAndSwap(ReadOnlySpan<byte> dmxData, string sourceEndpoint)
    {
        // Pad or truncate to 512
        var copyLength = Math.Min(dmxData.Length, UniverseSize);

        // Clear remaining if input is shorter
        if (copyLength < UniverseSize)
        {
            // Padding with zeros keeps stale channels from a previous longer packet out of the
            // result.
            Array.Clear(_nextBuffer, copyLength, UniverseSize - copyLength);
        }

        // Copy data to the next buffer (invisible to readers until swap)
        dmxData.Slice(0, copyLength).CopyTo(_nextBuffer);

        // Update metadata before swap
        _source = sourceEndpoint;
        // Timestamp is written before the swap, so readers never see new data with an old time.
        Volatile.Write(ref _timestamp, Stopwatch.GetTimestamp());

        // Atomic swap - readers now see the new data
        _nextBuffer = Interlocked.Exchange(ref _currentBuffer, _nextBuffer);
    }

    /// <summary>
    /// Fast path for byte array write with offset.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void WriteAndSwap(byte[] source, int offset, int length, string sourceEndpoint)
    {
        // Throws if offset and length fall outside the source array.
        WriteAndSwap(source.AsSpan(offset, length), sourceEndpoint);
    }

    /// <summary>
    /// Returns a single channel value (0-based index, 0-511).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public byte GetChannel(int channel)
    {
        // Channel must be 0 to 511; anything else throws IndexOutOfRangeException.
        return _currentBuffer[channel];
    }

    /// <summary>
    /// Copies the full 512-byte snapshot to a destination array.
    /// </summary>
    public void CopyTo(byte[] destination)
    {
        // Destination must hold at least 512 bytes.
        Buffer.BlockCopy(_currentBuffer, 0, destination, 0, UniverseSize);
    }

    /// <summary>
    /// Gets the timestamp of the last data update (Stopwatch ticks).
    /// </summary>
    public long Timestamp => Volatile.Read(ref _timestamp);

    /// <summary>
    /// The source endpoint of the last update, such as Art Net IP address, serial port name, etc.
    /// </summary>
    public string Source => _source;

    /// <summary>
    /// Checks if the universe is active (had recent data).
    /// </summary>
    /// <param name="timeoutMs">Timeout in milliseconds.</param>
    /// <returns>True if active.</returns>
    public bool IsActive(int timeoutMs = 2000)
    {
        var ts = Volatile.Read(ref _timestamp);
        // Zero means nothing has ever been written.
        if (ts == 0) return false;
        
        var elapsed = Stopwatch.GetElapsedTime(ts);
        return elapsed.TotalMilliseconds < timeoutMs;
    }
}
