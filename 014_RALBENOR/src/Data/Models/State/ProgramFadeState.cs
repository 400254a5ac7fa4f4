using System;
using System.Collections.Immutable;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Immutable record describing an in-flight program fade: the timing
/// parameters, the pre-fade value snapshot, and precomputed per-channel
/// lookups for the per-frame fade paths.
/// </summary>
/// <remarks>
/// Declared as a record so two states compare by value; the immutable
/// collection fields are compared with their default equality.
/// </remarks>
public sealed record ProgramFadeState : IProgramFadeData
{
    /// <summary>
    /// <c>true</c> if a fade is currently running; <c>false</c> otherwise.
    /// When <c>false</c>, every other field is in its default-empty state.
    /// </summary>
    public bool IsActive { get; init; }

    /// <summary>
    /// Timestamp captured at fade start. The progress is computed as
    /// <c>(currentTimestamp - StartTimestamp) / DurationMs</c> clamped to
    /// <c>[0, 1]</c> (<see cref="GetProgress"/>).
    /// </summary>
    public long StartTimestamp { get; init; }

    /// <summary>
    /// Total fade duration in milliseconds.
    /// </summary>
    public double DurationMs { get; init; }

    /// <summary>
    /// Pre-fade DMX snapshot - one <see cref="ImmutableArray{T}"/> per
    /// pool universe. Empty for inactive fades.
    /// </summary>
    public ImmutableArray<ImmutableArray<byte>> CapturedFromSnapshot { get; init; }
        = ImmutableArray<ImmutableArray<byte>>.Empty;

    /// <summary>
    /// Per-pool-channel composite keys (<c>(universeId * 512) + channelId</c>)
    /// for channels whose value changes during the fade.
    /// </summary>
    public ImmutableHashSet<int> DeltaChannels { get; init; }
        = ImmutableHashSet<int>.Empty;

    /// <summary>
    /// 16-bit coarse/fine channel pairs that take part in the fade.
    /// When empty, no recombination is applied.
    /// </summary>
    public ImmutableArray<SixteenBitPair> SixteenBitPairs { get; init; }
        = ImmutableArray<SixteenBitPair>.Empty;

    /// <summary>
    /// Coarse-channel composite key (<c>(universeId * 512) + coarseChannel</c>)
    /// -> <see cref="SixteenBitPair"/> lookup pre-computed from
    /// <see cref="SixteenBitPairs"/>, so a paired channel is found in a
    /// single dictionary lookup instead of a linear scan.
    /// </summary>
    public ImmutableDictionary<int, SixteenBitPair> SixteenBitPairsByCoarse { get; init; }
        = ImmutableDictionary<int, SixteenBitPair>.Empty;

    /// <summary>
    /// Fine-channel composite keys
    /// (<c>(universeId * 512) + fineChannel</c>) of all 16-bit pairs,
    /// for an O(1) membership test.
    /// </summary>
    public ImmutableHashSet<int> SixteenBitFineChannels { get; init; }
        = ImmutableHashSet<int>.Empty;

    /// <summary>
    /// Virtual dimmer id -> dimmer value captured at fade start.
    /// </summary>
    public ImmutableDictionary<Guid, byte> CapturedFromVirtualDimmerValues { get; init; }
        = ImmutableDictionary<Guid, byte>.Empty;

    /// <summary>
    /// Default no-args constructor that pins every property to the
    /// <see cref="IsActive"/>-false empty state.
    /// </summary>
    public ProgramFadeState()
    {
        // Explicit assignments make a no-args instance the inactive empty state. A with-expression
        // copies the existing values and does not run this constructor.
        IsActive = false;
        StartTimestamp = 0L;
        DurationMs = 0d;
        CapturedFromSnapshot = ImmutableArray<ImmutableArray<byte>>.Empty;
        DeltaChannels = ImmutableHashSet<int>.Empty;
        SixteenBitPairs = ImmutableArray<SixteenBitPair>.Empty;
        SixteenBitPairsByCoarse = ImmutableDictionary<int, SixteenBitPair>.Empty;
        SixteenBitFineChannels = ImmutableHashSet<int>.Empty;
        CapturedFromVirtualDimmerValues = ImmutableDictionary<Guid, byte>.Empty;
    }

    /// <summary>
    /// Compute the fade progress (0..1) at the given timestamp.
    /// Returns <c>1.0</c> when <see cref="IsActive"/> is <c>false</c>
    /// or <see cref="DurationMs"/> is zero/negative, so callers can
    /// short-circuit to the target value without a separate
    /// inactive-check.
    /// </summary>
    /// <param name="currentTimestamp">The current timestamp.</param>
    public double GetProgress(long currentTimestamp)
    {
        // A zero or negative duration is treated as already finished, which also avoids dividing
        // by zero.
        if (!IsActive || DurationMs <= 0.0)
        {
            return 1.0;
        }
        // Elapsed time is a long divided by a double millisecond duration, so timestamps must be
        // in milliseconds for the ratio to be a fraction. For example, start 1000, now 1250 and
        // duration 500 give 0.5.
        var elapsedMs = (currentTimestamp - StartTimestamp);
        var rawProgress = elapsedMs / DurationMs;
        // A timestamp before StartTimestamp gives a negative ratio that clamps to 0. Any time past
        // the end clamps to 1.
        return Math.Clamp(rawProgress, 0.0, 1.0);
    }

    /// <summary>
    /// Whether the per-pool channel composite key
    /// (<c>(universeId * 512) + channelId</c>) belongs to
    /// <see cref="DeltaChannels"/>.
    /// </summary>
    /// <param name="universeId">0-based pool universe id.</param>
    /// <param name="channelId">0-based channel within the universe
    /// (0..511).</param>
    public bool IsDeltaChannel(int universeId, int channelId)
    {
        // This must match EncodeDeltaKey, or delta lookups will miss the keys stored in
        // DeltaChannels.
        var key = (universeId * AppConstraints.UniverseSize) + channelId;
        return DeltaChannels.Contains(key);
    }

    /// <summary>
    /// From-value lookup against <see cref="CapturedFromSnapshot"/>.
    /// Out-of-range universe / channel returns 0.
    /// </summary>
    public byte GetFromValue(int universeId, int channelId)
    {
        if (universeId < 0 || universeId >= CapturedFromSnapshot.Length)
        {
            return 0;
        }
        var arr = CapturedFromSnapshot[universeId];
        // Universes in the snapshot are checked separately because their arrays may differ in
        // length. A channel past the end reads as 0, just like a missing universe.
        if (channelId < 0 || channelId >= arr.Length)
        {
            return 0;
        }
        return arr[channelId];
    }

    /// <summary>
    /// Encode a universe / channel pair into a per-pool channel
    /// composite key (<c>(universeId * 512) + channelId</c>).
    /// </summary>
    public static int EncodeDeltaKey(int universeId, int channelId)
    {
        return (universeId * AppConstraints.UniverseSize) + channelId;
    }

    /// <summary>
    /// Decode a per-pool channel composite key produced by
    /// <see cref="EncodeDeltaKey"/> back into
    /// <c>(universeId, channelId)</c>. Inverse of the encoding.
    /// </summary>
    public static (int UniverseId, int ChannelId) DecodeDeltaKey(int key)
    {
        // This inverts EncodeDeltaKey only for a non-negative universe and a channel in 0..511.
        // For example, key 1029 decodes to universe 2, channel 5.
        var universeId = key / AppConstraints.UniverseSize;
        var channelId = key % AppConstraints.UniverseSize;
        return (universeId, channelId);
    }

    /// <summary>
    /// Whether the per-pool channel composite key belongs to a registered
    /// 16-bit fine channel (any 16-bit pair's <see cref="SixteenBitPair.FineChannel"/>).
    /// </summary>
    public bool IsSixteenBitFineChannel(int universeId, int channelId)
    {
        var key = (universeId * AppConstraints.UniverseSize) + channelId;
        return SixteenBitFineChannels.Contains(key);
    }

    /// <summary>
    /// O(1) 16-bit lookup keyed by per-pool channel composite key
    /// (<c>(universeId * 512) + channelId</c>) returning the
    /// <see cref="SixteenBitPair"/> the coarse channel belongs to, or
    /// <c>false</c> if the channel is not a 16-bit pair's coarse half.
    /// </summary>
    public bool TryGetSixteenBitPair(int universeId, int channelId, out SixteenBitPair pair)
    {
        var key = (universeId * AppConstraints.UniverseSize) + channelId;
        return SixteenBitPairsByCoarse.TryGetValue(key, out pair);
    }

    /// <summary>
    /// Build the per-fade pair lookups from a pair array - returns a
    /// <see cref="SixteenBitPairsByCoarse"/> keyed dictionary and a
    /// <see cref="SixteenBitFineChannels"/> set, both ready
    /// for assignment to a fresh <see cref="ProgramFadeState"/>.
    /// Returns <c>(Empty, Empty)</c> for an empty input.
    /// </summary>
    public static (ImmutableDictionary<int, SixteenBitPair> Coarse, ImmutableHashSet<int> Fine) BuildSixteenBitLookups(ImmutableArray<SixteenBitPair> pairs)
    {
        // Checking IsDefaultOrEmpty also covers a default ImmutableArray, which would throw if
        // enumerated.
        if (pairs.IsDefaultOrEmpty)
        {
            return (ImmutableDictionary<int, SixteenBitPair>.Empty, ImmutableHashSet<int>.Empty);
        }

        var coarseBuilder = ImmutableDictionary.CreateBuilder<int, SixteenBitPair>();
        var fineBuilder = ImmutableHashSet.CreateBuilder<int>();
        foreach (var pair in pairs)
        {
            // This uses the same (universe * 512) + channel formula as the lookup methods, so the
            // keys match what TryGetSixteenBitPair and IsSixteenBitFineChannel query.
            var coarseKey = (pair.Universe * AppConstraints.UniverseSize) + pair.CoarseChannel;
            var fineKey = (pair.Universe * AppConstraints.UniverseSize) + pair.FineChannel;
            // The indexer overwrites, so when two pairs share a coarse key the last one wins. The
            // fine set ignores duplicate adds.
            coarseBuilder[coarseKey] = pair;
            fineBuilder.Add(fineKey);
        }

        return (coarseBuilder.ToImmutable(), fineBuilder.ToImmutable());
    }
}
