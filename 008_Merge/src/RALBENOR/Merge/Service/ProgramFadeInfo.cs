using System.Collections.Immutable;

namespace RALBENOR.Merge.Service;

/// <summary>
/// 16-bit channel pairing for one universe. Coarse is the channel that holds
/// the captured-from value at transition start; FromValue16 is the captured
/// two-byte value of the pair.
/// </summary>
public readonly record struct SixteenBitPairInfo(
    int Universe,
    int CoarseChannel,
    int FineChannel,
    ushort FromValue16);

/// <summary>
/// Playback state of a program fade: the per-universe buffer of
/// captured-from channel data plus the channel sets that decide how each
/// channel is blended toward the live composite.
/// Channel sets hold universe-salted slot indices (universe * 512 + channel).
/// </summary>
/// <param name="Progress">Fade progress, between zero and one.</param>
/// <param name="CapturedFromSnapshot">
/// Per-universe captured-from bytes, indexed [universe][channel].
/// </param>
/// <param name="DeltaChannels">Channels driven by delta cues.</param>
/// <param name="SixteenBitPairsByCoarse">16-bit pairs keyed by their coarse slot.</param>
/// <param name="SixteenBitFineChannels">Fine (low) halves of 16-bit pairs.</param>
public sealed record class ProgramFadeInfo
    (double Progress,
     ImmutableArray<ImmutableArray<byte>> CapturedFromSnapshot,
     ImmutableHashSet<int> DeltaChannels,
     ImmutableDictionary<int, SixteenBitPairInfo> SixteenBitPairsByCoarse,
     ImmutableHashSet<int> SixteenBitFineChannels)
{
    /// <summary>
    /// Constructs playback state without 16-bit pair channel sets;
    /// SixteenBitPairsByCoarse and SixteenBitFineChannels default to empty.
    /// </summary>
    public ProgramFadeInfo
        (double progress,
         ImmutableArray<ImmutableArray<byte>> capturedFromSnapshot,
         ImmutableHashSet<int> deltaChannels)
        : this(
            progress,
            capturedFromSnapshot,
            deltaChannels,
            ImmutableDictionary<int, SixteenBitPairInfo>.Empty,
            ImmutableHashSet<int>.Empty)
    {
    }

    /// <summary>
    /// Slots whose value is produced by a canvas layer. These channels stay
    /// live throughout the fade. Default empty.
    /// </summary>
    public ImmutableHashSet<int> CanvasDrivenChannels { get; init; }
        = ImmutableHashSet<int>.Empty;

    /// <summary>
    /// Slots owned by the oscillator source. These channels stay live
    /// throughout the fade. Default empty.
    /// </summary>
    public ImmutableHashSet<int> OscillatorDrivenChannels { get; init; }
        = ImmutableHashSet<int>.Empty;

    /// <summary>
    /// Returns true when the given channel is driven by a delta cue.
    /// </summary>
    /// <param name="universeId">Universe index; offset is universeId * 512.</param>
    /// <param name="channelId">Local channel index, 0 through 511.</param>
    public bool IsDeltaChannel(int universeId, int channelId)
    {
        // No range check is made, so an out-of-range channel aliases a slot of a neighbouring
        // universe; universe 1, channel 520 gives 1032, the same as universe 2, channel 8.
        int salted = universeId * ProgramFadeChannelPlan.ChannelsPerUniverse + channelId;
        return DeltaChannels.Contains(salted);
    }

    /// <summary>
    /// Returns true when the given channel is driven by a canvas layer.
    /// </summary>
    /// <param name="universeId">Universe index; offset is universeId * 512.</param>
    /// <param name="channelId">Local channel index, 0 through 511.</param>
    public bool IsCanvasDriven(int universeId, int channelId)
    {
        // Same salting as the plan, so results agree with the plan's canvas flag for in-range
        // channels.
        int salted = universeId * ProgramFadeChannelPlan.ChannelsPerUniverse + channelId;
        return CanvasDrivenChannels.Contains(salted);
    }

    /// <summary>
    /// Returns true when the oscillator source owns the given slot.
    /// </summary>
    /// <param name="universeId">Universe index; offset is universeId * 512.</param>
    /// <param name="channelId">Local channel index, 0 through 511.</param>
    public bool IsOscillatorDriven(int universeId, int channelId)
    {
        // Same salting as the plan; the set is taken as given and may be stale relative to the
        // current source snapshot.
        int salted = universeId * ProgramFadeChannelPlan.ChannelsPerUniverse + channelId;
        return OscillatorDrivenChannels.Contains(salted);
    }

    /// <summary>
    /// Returns the captured-from byte for the given channel. Zero on miss
    /// (universe not in the capture set, or channel not in the per-universe
    /// buffer).
    /// </summary>
    /// <param name="universeId">Universe index; offset is universeId * 512.</param>
    /// <param name="channelId">Local channel index, 0 through 511.</param>
    public byte GetFromValue(int universeId, int channelId)
    {
        // Out-of-range universes read as zero instead of throwing, matching the blend's zero
        // padding for short buffers.
        if (universeId < 0 || universeId >= CapturedFromSnapshot.Length)
        {
            return 0;
        }
        ImmutableArray<byte> bytes = CapturedFromSnapshot[universeId];
        // A default array must be caught here, since reading Length on it would throw.
        if (bytes.IsDefaultOrEmpty || channelId < 0 || channelId >= bytes.Length)
        {
            return 0;
        }
        return bytes[channelId];
    }

    /// <summary>
    /// Returns the sixteen-bit pair information for a channel that is the
    /// coarse member of a pair.
    /// </summary>
    /// <param name="universeId">Universe index; offset is universeId * 512.</param>
    /// <param name="channelId">Local channel index, 0 through 511.</param>
    /// <param name="pair">Resolved pair info on success.</param>
    /// <returns>True when the channel is the coarse member of a 16-bit pair.</returns>
    public bool TryGetSixteenBitPair
        (int universeId,
         int channelId,
         out SixteenBitPairInfo pair)
    {
        // On a miss, pair is the default value, with every field zero.
        int salted = universeId * ProgramFadeChannelPlan.ChannelsPerUniverse + channelId;
        return SixteenBitPairsByCoarse.TryGetValue(salted, out pair);
    }

    /// <summary>
    /// Returns true when the given channel is the fine (low) half of a
    /// 16-bit pair.
    /// </summary>
    /// <param name="universeId">Universe index; offset is universeId * 512.</param>
    /// <param name="channelId">Local channel index, 0 through 511.</param>
    public bool IsSixteenBitFineChannel(int universeId, int channelId)
    {
        // Membership alone is tested; the set is not checked against the fine channels recorded in
        // the pairs.
        int salted = universeId * ProgramFadeChannelPlan.ChannelsPerUniverse + channelId;
        return SixteenBitFineChannels.Contains(salted);
    }
}
