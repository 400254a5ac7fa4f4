/*
 * Accumulates per-pixel RGB contributions in parallel arrays and resolves each pixel to one color
 * through its merge mode. Each pixel keeps a running max, the last value, a sum and a count per
 * channel. Callers size the buffer with RebuildFrom, feed values through ContributeAll, then read
 * results with GetMergedColor or the span views. Channel arrays are rented from the shared
 * ArrayPool and go back to it on growth or disposal, while the flag and mode arrays are plain
 * allocations.
 */
using System.Buffers;
using System.Runtime.CompilerServices;

namespace RALBENOR.Rendering.Core;

/// <summary>
/// Reusable per-pixel accumulator for logical-DC LED shader merge semantics.
/// Sized to a 32-element bucket to avoid per-property-change reallocation.
/// </summary>
public sealed class LedMergeBuffer : IDisposable
{
    /// <summary>
    /// Capacities are rounded up to a multiple of this, so 33 pixels gives 64.
    /// </summary>
    private const int MinCapacity = 32;

    private readonly ArrayPool<ushort> _ushortPool = ArrayPool<ushort>.Shared;
    private readonly ArrayPool<int> _intPool = ArrayPool<int>.Shared;

    /// <summary>
    /// Empty arrays mark the not-yet-rented state, and ReleasePooled tests the length of _maxR to
    /// tell whether anything must go back to the pool.
    /// </summary>
    private ushort[] _maxR = Array.Empty<ushort>();
    private ushort[] _maxG = Array.Empty<ushort>();
    private ushort[] _maxB = Array.Empty<ushort>();
    private ushort[] _lastR = Array.Empty<ushort>();
    private ushort[] _lastG = Array.Empty<ushort>();
    private ushort[] _lastB = Array.Empty<ushort>();

    /// <summary>
    /// Sums are int rather than ushort so that adding several ushort channel values does not wrap
    /// before AddBlend and AverageBlend clamp them.
    /// </summary>
    private int[] _sumR = Array.Empty<int>();
    private int[] _sumG = Array.Empty<int>();
    private int[] _sumB = Array.Empty<int>();
    private int[] _count = Array.Empty<int>();

    private bool[] _hasContribution = Array.Empty<bool>();
    private LedMergeMode[] _modes = Array.Empty<LedMergeMode>();

    private bool _disposed;

    /// <summary>Number of valid pixel entries for the current composition area.</summary>
    public int Count { get; private set; }

    /// <summary>Capacity of the underlying buffers (&gt;= Count).</summary>
    public int Capacity { get; private set; }

    /// <summary>
    /// Views are sliced to Count, so rented slack past the logical extent is never exposed.
    /// </summary>
    public ReadOnlySpan<ushort> MaxR => _maxR.AsSpan(0, Count);
    public ReadOnlySpan<ushort> MaxG => _maxG.AsSpan(0, Count);
    public ReadOnlySpan<ushort> MaxB => _maxB.AsSpan(0, Count);
    public ReadOnlySpan<ushort> LastR => _lastR.AsSpan(0, Count);
    public ReadOnlySpan<ushort> LastG => _lastG.AsSpan(0, Count);
    public ReadOnlySpan<ushort> LastB => _lastB.AsSpan(0, Count);
    public ReadOnlySpan<int> SumR => _sumR.AsSpan(0, Count);
    public ReadOnlySpan<int> SumG => _sumG.AsSpan(0, Count);
    public ReadOnlySpan<int> SumB => _sumB.AsSpan(0, Count);
    public ReadOnlySpan<int> ContributionCounts => _count.AsSpan(0, Count);
    public ReadOnlySpan<bool> HasContributions => _hasContribution.AsSpan(0, Count);
    public ReadOnlySpan<LedMergeMode> MergeModes => _modes.AsSpan(0, Count);

    internal Span<ushort> MaxRSpan => _maxR.AsSpan(0, Count);
    internal Span<ushort> MaxGSpan => _maxG.AsSpan(0, Count);
    internal Span<ushort> MaxBSpan => _maxB.AsSpan(0, Count);
    internal Span<ushort> LastRSpan => _lastR.AsSpan(0, Count);
    internal Span<ushort> LastGSpan => _lastG.AsSpan(0, Count);
    internal Span<ushort> LastBSpan => _lastB.AsSpan(0, Count);
    internal Span<int> SumRSpan => _sumR.AsSpan(0, Count);
    internal Span<int> SumGSpan => _sumG.AsSpan(0, Count);
    internal Span<int> SumBSpan => _sumB.AsSpan(0, Count);
    internal Span<int> ContributionCountsSpan => _count.AsSpan(0, Count);
    internal Span<bool> HasContributionsSpan => _hasContribution.AsSpan(0, Count);

    /// <summary>
    /// Resizes logical extent to <paramref name="pixelCount"/>, growing the
    /// underlying pooled array only when the new extent exceeds capacity.
    /// Resets per-pixel merge modes.
    /// </summary>
    public void RebuildFrom(int pixelCount)
    {
        // Only growth reallocates; a smaller pixelCount keeps the larger arrays and just narrows
        // Count.
        if (pixelCount > Capacity)
        {
            EnsureCapacity(pixelCount);
        }

        Count = pixelCount;
        // Every pixel starts in Or mode, which GetMergedColor resolves to the per-channel maximum.
        _modes.AsSpan(0, pixelCount).Fill(LedMergeMode.Or);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void MarkContribution(int index)
    {
        // The count is AverageBlend's divisor, and the flag is what GetMergedColor checks first.
        _hasContribution[index] = true;
        _count[index] += 1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ContributeAll(int index, ushort r, ushort g, ushort b)
    {
        // All four aggregates are updated on every call, so any merge mode can be applied later
        // without replaying contributions.
        if (r > _maxR[index]) _maxR[index] = r;
        if (g > _maxG[index]) _maxG[index] = g;
        if (b > _maxB[index]) _maxB[index] = b;
        _lastR[index] = r;
        _lastG[index] = g;
        _lastB[index] = b;
        _sumR[index] += r;
        _sumG[index] += g;
        _sumB[index] += b;
        MarkContribution(index);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public (ushort r, ushort g, ushort b, bool written) GetMergedColor(int index)
    {
        // Untouched pixels report written = false, so callers can tell them apart from a real
        // black result.
        if (!_hasContribution[index])
        {
            return (0, 0, 0, false);
        }

        var mode = _modes[index];
        switch (mode)
        {
            // Channels are maximised independently: contributions (100,0,50) and (0,200,20) give
            // (100,200,50).
            case LedMergeMode.Or:
                return (_maxR[index], _maxG[index], _maxB[index], true);
            case LedMergeMode.Replace:
                return (_lastR[index], _lastG[index], _lastB[index], true);
            case LedMergeMode.Additive:
                return AddBlend(index);
            case LedMergeMode.Average:
                return AverageBlend(index);
            // Modes other than the four handled here fall back to the last contribution, like
            // Replace.
            default:
                return (_lastR[index], _lastG[index], _lastB[index], true);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private (ushort r, ushort g, ushort b, bool written) AverageBlend(int index)
    {
        var n = _count[index];
        // Avoids a divide-by-zero when the flag is set but no count was recorded.
        if (n == 0)
        {
            return (0, 0, 0, false);
        }

        // Integer division truncates: a red sum of 301 over 2 contributions gives 150.
        var avgR = (ushort)Math.Min(_sumR[index] / n, ushort.MaxValue);
        var avgG = (ushort)Math.Min(_sumG[index] / n, ushort.MaxValue);
        var avgB = (ushort)Math.Min(_sumB[index] / n, ushort.MaxValue);
        return (avgR, avgG, avgB, true);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private (ushort r, ushort g, ushort b, bool written) AddBlend(int index)
    {
        // Sums are clamped rather than wrapped: 40000 + 40000 = 80000 becomes 65535.
        var r = (ushort)Math.Min(_sumR[index], ushort.MaxValue);
        var g = (ushort)Math.Min(_sumG[index], ushort.MaxValue);
        var b = (ushort)Math.Min(_sumB[index], ushort.MaxValue);
        return (r, g, b, true);
    }

    private void EnsureCapacity(int count)
    {
        // Round up to a multiple of MinCapacity: (33 + 31) / 32 * 32 = 64, while 32 stays 32.
        var bucketed = ((count + MinCapacity - 1) / MinCapacity) * MinCapacity;

        // Old arrays go back to the pool before new ones are rented, and their contents are not
        // copied, so growth discards the accumulated data.
        ReleasePooled();

        _maxR = _ushortPool.Rent(bucketed);
        _maxG = _ushortPool.Rent(bucketed);
        _maxB = _ushortPool.Rent(bucketed);
        _lastR = _ushortPool.Rent(bucketed);
        _lastG = _ushortPool.Rent(bucketed);
        _lastB = _ushortPool.Rent(bucketed);
        _sumR = _intPool.Rent(bucketed);
        _sumG = _intPool.Rent(bucketed);
        _sumB = _intPool.Rent(bucketed);
        _count = _intPool.Rent(bucketed);
        // Flags and modes are allocated rather than rented, so ReleasePooled never returns them.
        _hasContribution = new bool[bucketed];
        _modes = new LedMergeMode[bucketed];

        // Capacity records the bucketed size, not the possibly larger length that ArrayPool handed
        // back.
        Capacity = bucketed;
    }

    private void ReleasePooled()
    {
        if (_maxR.Length > 0)
        {
            _ushortPool.Return(_maxR, clearArray: false);
            _ushortPool.Return(_maxG, clearArray: false);
            _ushortPool.Return(_maxB, clearArray: false);
            _ushortPool.Return(_lastR, clearArray: false);
            _ushortPool.Return(_lastG, clearArray: false);
            _ushortPool.Return(_lastB, clearArray: false);
            _intPool.Return(_sumR, clearArray: false);
            _intPool.Return(_sumG, clearArray: false);
            _intPool.Return(_sumB, clearArray: false);
            _intPool.Return(_count, clearArray: false);
        }
    }

    public void Dispose()
    {
        // A second Dispose returns early, so the arrays are not handed back to the pool twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ReleasePooled();
        // Resetting to empty arrays drops the references to the returned pool arrays and makes
        // later span views empty.
        _maxR = Array.Empty<ushort>();
        _maxG = Array.Empty<ushort>();
        _maxB = Array.Empty<ushort>();
        _lastR = Array.Empty<ushort>();
        _lastG = Array.Empty<ushort>();
        _lastB = Array.Empty<ushort>();
        _sumR = Array.Empty<int>();
        _sumG = Array.Empty<int>();
        _sumB = Array.Empty<int>();
        _count = Array.Empty<int>();
        _hasContribution = Array.Empty<bool>();
        _modes = Array.Empty<LedMergeMode>();
        Count = 0;
        Capacity = 0;
    }
}
