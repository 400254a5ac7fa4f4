namespace RALBENOR.Rendering.Core;

/// <summary>
/// Immutable committed LED output snapshot.
/// Contains final merged colors for all LEDs in a batch.
/// </summary>
public sealed class LedMergeOutputSnapshot {
    /// <summary>
    /// Empty snapshot for LED engines with no output.
    /// </summary>
    public static readonly LedMergeOutputSnapshot Empty = new(
        ReadOnlySpan<ushort>.Empty,
        ReadOnlySpan<ushort>.Empty,
        ReadOnlySpan<ushort>.Empty,
        ReadOnlySpan<bool>.Empty,
        frameNumber: -1);

    private readonly ReadOnlyMemory<ushort> _r;
    private readonly ReadOnlyMemory<ushort> _g;
    private readonly ReadOnlyMemory<ushort> _b;
    private readonly ReadOnlyMemory<bool> _hasContributions;
    private readonly int _count;
    private readonly long _frameNumber;

    /// <summary>
    /// Final merged red component (0-65535).
    /// </summary>
    public ReadOnlyMemory<ushort> Red => _r;

    /// <summary>
    /// Final merged green component (0-65535).
    /// </summary>
    public ReadOnlyMemory<ushort> Green => _g;

    /// <summary>
    /// Final merged blue component (0-65535).
    /// </summary>
    public ReadOnlyMemory<ushort> Blue => _b;

    /// <summary>
    /// Whether each LED received at least one contribution.
    /// </summary>
    public ReadOnlyMemory<bool> HasContributions => _hasContributions;

    /// <summary>
    /// Number of LEDs in this snapshot.
    /// </summary>
    public int Count => _count;

    /// <summary>
    /// Frame number when this snapshot was committed.
    /// </summary>
    public long FrameNumber => _frameNumber;

    /// <summary>
    /// Whether this snapshot contains valid data.
    /// </summary>
    public bool HasData => _count > 0 && _frameNumber >= 0;

    /// <summary>
    /// Creates a snapshot from latest-cycle arrays.
    /// </summary>
    public LedMergeOutputSnapshot(
        ReadOnlySpan<ushort> r,
        ReadOnlySpan<ushort> g,
        ReadOnlySpan<ushort> b,
        ReadOnlySpan<bool> hasContributions,
        long frameNumber) {
        // All four inputs must have the same length, because Count is taken from r alone.
        if (r.Length != g.Length || g.Length != b.Length || b.Length != hasContributions.Length) {
            throw new ArgumentException("Snapshot color arrays must have the same length");
        }

        // A defensive copy preserves immutability for callers that
        // retain latest-cycle data while the engine may be reused.
        _r = r.ToArray();
        _g = g.ToArray();
        _b = b.ToArray();
        _hasContributions = hasContributions.ToArray();
        // Count always equals the length of every channel.
        _count = r.Length;
        _frameNumber = frameNumber;
    }

    /// <summary>
    /// Zero-copy constructor for hot path.
    /// Shares memory with the engine's snapshot arrays.
    /// SAFETY: The engine MUST not modify these arrays while this snapshot is in use.
    /// </summary>
    internal LedMergeOutputSnapshot(
        ushort[] r,
        ushort[] g,
        ushort[] b,
        bool[] hasContributions,
        int count,
        long frameNumber) {
        // Only the first count elements are exposed, even when the backing arrays are longer.
        _r = new Memory<ushort>(r, 0, count);
        _g = new Memory<ushort>(g, 0, count);
        _b = new Memory<ushort>(b, 0, count);
        _hasContributions = new Memory<bool>(hasContributions, 0, count);
        _count = count;
        _frameNumber = frameNumber;
    }

    /// <summary>
    /// Gets the color at a specific index.
    /// </summary>
    public (ushort r, ushort g, ushort b, bool hasContribution) GetColor(int index) {
        // This checks against Count, not the backing array length, so slack beyond Count is never
        // readable.
        if (index < 0 || index >= Count) {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        // The flag separates a real black pixel from a pixel that received no contribution.
        return (Red.Span[index], Green.Span[index], Blue.Span[index], HasContributions.Span[index]);
    }
}
