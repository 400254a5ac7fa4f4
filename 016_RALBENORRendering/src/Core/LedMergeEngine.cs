using System.Runtime.CompilerServices;

using RALBENOR.Rendering.Utils;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RALBENOR.Rendering.Core;

/// <summary>
/// Engine for LED contribution and merge operations.
/// Supports batched processing.
/// </summary>
public sealed class LedMergeEngine : IDisposable {
    /// <summary>
    /// Falls back to the no-op logger, so logging calls never need a null check.
    /// </summary>
    private readonly ILogger<LedMergeEngine> _logger;
    private readonly LedMergeBuffer _buffer = new();
    /// <summary>
    /// Starts at -1 so the first RebuildIfNeeded call always rebuilds, whatever version the caller
    /// passes.
    /// </summary>
    private long _rebuildVersion = -1;
    private int _rebuildPixelCount;
    private bool _disposed;

    /// <summary>
    /// Final per-pixel output written by the merge paths. These arrays only grow, so they can be
    /// longer than the current pixel count.
    /// </summary>
    private ushort[] _finalR = [];
    private ushort[] _finalG = [];
    private ushort[] _finalB = [];
    private long _frameNumber;
    private LedMergeOutputSnapshot _outputSnapshot = LedMergeOutputSnapshot.Empty;

    /// <summary>
    /// Two alternating array sets back the published snapshots. The snapshot from the previous
    /// commit keeps its arrays untouched while the next commit fills the other set.
    /// </summary>
    private ushort[] _snapshotBackedRA = [], _snapshotBackedGA = [], _snapshotBackedBA = [];
    private bool[] _snapshotBackedHasContributionsA = [];
    private ushort[] _snapshotBackedRB = [], _snapshotBackedGB = [], _snapshotBackedBB = [];
    private bool[] _snapshotBackedHasContributionsB = [];
    /// <summary>
    /// Set to 0 when set A is used next and 1 when set B is used next. It flips on every publish.
    /// </summary>
    private int _snapshotOwnershipToggle;

    public LedMergeEngine(ILogger<LedMergeEngine>? logger = null) {
        _logger = logger ?? NullLogger<LedMergeEngine>.Instance;
    }

    public LedMergeBuffer Buffer => _buffer;

    /// <summary>
    /// Gets the latest committed LED output snapshot.
    /// </summary>
    public LedMergeOutputSnapshot GetOutputSnapshot() => _outputSnapshot;

    /// <summary>
    /// Checks if buffers need rebuild and rebuilds if needed.
    /// </summary>
    /// <returns>True if rebuild occurred.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool RebuildIfNeeded(long version, int pixelCount) {
        // Both the version and the pixel count must match to skip the rebuild. A new count under
        // the same version still rebuilds.
        if (_rebuildVersion == version && _rebuildPixelCount == pixelCount) {
            return false;
        }

        Rebuild(pixelCount);
        // The version is recorded only after Rebuild returns, so a Rebuild that throws is retried
        // on the next call.
        _rebuildVersion = version;
        return true;
    }

    /// <summary>
    /// Rebuilds all buffers to match pixel count.
    /// </summary>
    public void Rebuild(int pixelCount) {
        _buffer.RebuildFrom(pixelCount);
        _rebuildPixelCount = pixelCount;

        // Also ensure output buffers match pixel count
        if (_finalR.Length < pixelCount) {
            _finalR = new ushort[pixelCount];
            _finalG = new ushort[pixelCount];
            _finalB = new ushort[pixelCount];
        }

        _logger.LogDebug("LedMergeEngine rebuilt for {PixelCount} pixels", pixelCount);
    }

    /// <summary>
    /// Resets all accumulation buffers to zero using SIMD operations.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void BatchReset() {
        // An empty buffer has nothing to clear, so this skips the zeroing calls.
        if (_buffer.Count == 0) {
            return;
        }

        // Every mode's accumulator is cleared, because Contribute feeds all modes at once.
        SimdMergeOps.BatchZero(_buffer.MaxRSpan);
        SimdMergeOps.BatchZero(_buffer.MaxGSpan);
        SimdMergeOps.BatchZero(_buffer.MaxBSpan);
        SimdMergeOps.BatchZero(_buffer.LastRSpan);
        SimdMergeOps.BatchZero(_buffer.LastGSpan);
        SimdMergeOps.BatchZero(_buffer.LastBSpan);
        SimdMergeOps.BatchZero(_buffer.SumRSpan);
        SimdMergeOps.BatchZero(_buffer.SumGSpan);
        SimdMergeOps.BatchZero(_buffer.SumBSpan);
        SimdMergeOps.BatchZero(_buffer.ContributionCountsSpan);
        _buffer.HasContributionsSpan.Clear();
    }

    /// <summary>
    /// Called to contribute a color to an LED for all merge modes simultaneously.
    /// </summary>
    /// <param name="index">LED index.</param>
    /// <param name="r">Red component (0-65535).</param>
    /// <param name="g">Green component (0-65535).</param>
    /// <param name="b">Blue component (0-65535).</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Contribute(int index, ushort r, ushort g, ushort b) {
        // Out-of-range indexes are dropped silently instead of throwing.
        if (index < 0 || index >= _buffer.Count) {
            return;
        }

        // Contribute for ALL modes simultaneously
        _buffer.ContributeAll(index, r, g, b);
    }

    /// <summary>
    /// Performs the final batched commit and merge.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void BatchCommit() {
        // An empty buffer publishes the shared Empty snapshot and does not advance the frame
        // number.
        if (_buffer.Count == 0) {
            _outputSnapshot = LedMergeOutputSnapshot.Empty;
            return;
        }

        // The frame number is advanced before publishing, so the first real snapshot has
        // FrameNumber 1.
        _frameNumber++;

        // Check if all pixels use the same merge mode (fast path)
        LedMergeMode? uniformMode = GetUniformMergeMode();

        // A single shared mode allows whole-span copies or SIMD passes. Mixed modes need a
        // per-pixel lookup.
        if (uniformMode.HasValue) {
            // Fast path: all pixels use same mode - no branching in inner loop!
            ProcessUniformMode(uniformMode.Value);
        } else {
            // Slow path: mixed modes - need per-pixel branching
            ProcessMixedModes();
        }

        // Publishing must come after the merge so the snapshot holds this frame's final colours.
        PublishOutputSnapshot();
    }

    /// <summary>
    /// Publishes the committed output snapshot into one of two alternating engine-owned array sets.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void PublishOutputSnapshot() {
        int count = _buffer.Count;
        bool useA = _snapshotOwnershipToggle == 0;
        // Flipping the toggle here means the next publish writes to the other array set.
        _snapshotOwnershipToggle = (_snapshotOwnershipToggle + 1) % 2;

        ushort[] snapR, snapG, snapB;
        bool[] snapHC;
        if (useA) {
            snapR = _snapshotBackedRA;
            snapG = _snapshotBackedGA;
            snapB = _snapshotBackedBA;
            snapHC = _snapshotBackedHasContributionsA;
        } else {
            snapR = _snapshotBackedRB;
            snapG = _snapshotBackedGB;
            snapB = _snapshotBackedBB;
            snapHC = _snapshotBackedHasContributionsB;
        }

        // Growth at least doubles the array. For example, length 8 and count 10 gives a new size
        // of 16, while length 0 and count 10 gives 10.
        if (snapR.Length < count) {
            int newSize = Math.Max(count, snapR.Length * 2);
            if (useA) {
                _snapshotBackedRA = new ushort[newSize];
                _snapshotBackedGA = new ushort[newSize];
                _snapshotBackedBA = new ushort[newSize];
                _snapshotBackedHasContributionsA = new bool[newSize];
                snapR = _snapshotBackedRA;
                snapG = _snapshotBackedGA;
                snapB = _snapshotBackedBA;
                snapHC = _snapshotBackedHasContributionsA;
            } else {
                _snapshotBackedRB = new ushort[newSize];
                _snapshotBackedGB = new ushort[newSize];
                _snapshotBackedBB = new ushort[newSize];
                _snapshotBackedHasContributionsB = new bool[newSize];
                snapR = _snapshotBackedRB;
                snapG = _snapshotBackedGB;
                snapB = _snapshotBackedBB;
                snapHC = _snapshotBackedHasContributionsB;
            }
        }

        _finalR.AsSpan(0, count).CopyTo(snapR.AsSpan(0, count));
        _finalG.AsSpan(0, count).CopyTo(snapG.AsSpan(0, count));
        _finalB.AsSpan(0, count).CopyTo(snapB.AsSpan(0, count));
        _buffer.HasContributions.CopyTo(snapHC.AsSpan(0, count));

        // This uses the internal zero-copy constructor, so the snapshot shares the selected
        // arrays. The copy is only stable until the publish after next writes to this set again.
        _outputSnapshot = new LedMergeOutputSnapshot(snapR, snapG, snapB, snapHC, count, _frameNumber);
    }

    /// <summary>
    /// Fast path when all pixels use the same merge mode.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ProcessUniformMode(LedMergeMode mode) {
        int count = _buffer.Count;

        switch (mode) {
            case LedMergeMode.Max:
                // Batch copy
                _buffer.MaxR.Slice(0, count).CopyTo(_finalR.AsSpan(0, count));
                _buffer.MaxG.Slice(0, count).CopyTo(_finalG.AsSpan(0, count));
                _buffer.MaxB.Slice(0, count).CopyTo(_finalB.AsSpan(0, count));
                break;

            case LedMergeMode.Last:
                // Batch copy
                _buffer.LastR.Slice(0, count).CopyTo(_finalR.AsSpan(0, count));
                _buffer.LastG.Slice(0, count).CopyTo(_finalG.AsSpan(0, count));
                _buffer.LastB.Slice(0, count).CopyTo(_finalB.AsSpan(0, count));
                break;

            case LedMergeMode.Average:
                // SIMD batch average - parallel division
                ProcessBatchAverage();
                break;

            case LedMergeMode.Additive:
                // SIMD batch clamp - saturating additive
                ProcessBatchAdditive();
                break;

            // Values not handled above fall back to Last merging.
            default:
                // Should not reach here, default to Last
                _buffer.LastR.Slice(0, count).CopyTo(_finalR.AsSpan(0, count));
                _buffer.LastG.Slice(0, count).CopyTo(_finalG.AsSpan(0, count));
                _buffer.LastB.Slice(0, count).CopyTo(_finalB.AsSpan(0, count));
                break;
        }
    }

    /// <summary>
    /// Slow path for mixed merge modes - requires per-pixel branching.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ProcessMixedModes() {
        // Each pixel's mode is resolved by GetMergedColor. Its contribution flag is ignored here,
        // because the flags are copied separately when publishing.
        int count = _buffer.Count;

        var outR = _finalR.AsSpan(0, count);
        var outG = _finalG.AsSpan(0, count);
        var outB = _finalB.AsSpan(0, count);

        // Calculate merged results per pixel
        for (int i = 0; i < count; i++) {
            (ushort r, ushort g, ushort b, bool hasContribution) = _buffer.GetMergedColor(i);

            outR[i] = r;
            outG[i] = g;
            outB[i] = b;
        }
    }

    /// <summary>
    /// SIMD-accelerated batch average calculation.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ProcessBatchAverage() {
        int count = _buffer.Count;

        var sumR = _buffer.SumR;
        var sumG = _buffer.SumG;
        var sumB = _buffer.SumB;
        var counts = _buffer.ContributionCounts;

        // Process with SIMD division
        SimdMergeOps.BatchAverage(sumR, counts, _finalR.AsSpan(0, count));
        SimdMergeOps.BatchAverage(sumG, counts, _finalG.AsSpan(0, count));
        SimdMergeOps.BatchAverage(sumB, counts, _finalB.AsSpan(0, count));
    }

    /// <summary>
    /// SIMD-accelerated batch additive calculation.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ProcessBatchAdditive() {
        int count = _buffer.Count;

        // Process with SIMD clamp
        SimdMergeOps.BatchClampToUShort(_buffer.SumR, _finalR.AsSpan(0, count));
        SimdMergeOps.BatchClampToUShort(_buffer.SumG, _finalG.AsSpan(0, count));
        SimdMergeOps.BatchClampToUShort(_buffer.SumB, _finalB.AsSpan(0, count));
    }

    /// <summary>
    /// Checks if all pixels use the same merge mode.
    /// Returns the mode if uniform, null if mixed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private LedMergeMode? GetUniformMergeMode() {
        int count = _buffer.Count;
        // Reports "mixed" for an empty buffer, so the caller never reads modes[0] out of range.
        if (count == 0) {
            return null;
        }

        var modes = _buffer.MergeModes;
        LedMergeMode first = modes[0];

        for (int i = 1; i < count; i++) {
            if (modes[i] != first) {
                return null;
            }
        }

        return first;
    }

    /// <summary>
    /// The next read returns Empty (HasData false) until another commit. The merge buffers are left
    /// unchanged.
    /// </summary>
    public void ClearHeldState()
        => _outputSnapshot = LedMergeOutputSnapshot.Empty;

    /// <summary>
    /// Disposes the LED merge engine and releases resources.
    /// </summary>
    public void Dispose() {
        // A second Dispose call does nothing.
        if (_disposed) {
            return;
        }

        _disposed = true;
        _buffer.Dispose();

        // Swapping in empty arrays lets the output memory be collected. The published snapshot
        // arrays are still held.
        _finalR = [];
        _finalG = [];
        _finalB = [];
    }
}
