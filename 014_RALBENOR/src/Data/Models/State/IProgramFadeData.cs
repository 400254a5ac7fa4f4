using System.Collections.Immutable;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Abstraction over the captured fade source. Each program has exactly one captured snapshot
/// (the from-side baseline at fade start), stored as <c>CapturedFromSnapshot</c> — an
/// <c>ImmutableArray&lt;ImmutableArray&lt;byte&gt;&gt;</c> wire-identical to
/// <c>ShowState.CurrentDmxData</c>.
///
/// The fade reads the captured snapshot at its exact dynamic channel count via O(1) indexed
/// access. No delta encoding is needed — each fade only touches channels whose from-value
/// differs from its to-value (the dynamic set).
/// </summary>
public interface IProgramFadeData
{
    /// <summary>
    /// The captured from-side snapshot — wire-identical to <c>CurrentDmxData</c>.
    /// Empty when no program-state baseline has been established. Uniform across universes:
    /// rows for universes with no captured channel carry every byte at <c>255</c> (the
    /// sentinel) — no row is ever empty.
    /// </summary>
    ImmutableArray<ImmutableArray<byte>> CapturedFromSnapshot { get; }

    /// <summary>
    /// Channels for which a unique from→to transition exists, as packed
    /// <c>((universeId &lt;&lt; 16) | channelId)</c> int keys — same format as
    /// <c>ShowState.DirtyChannels</c>. Used by <c>ProgramFadeProcessor</c> to build
    /// its dynamic per-fade index.
    /// </summary>
    ImmutableHashSet<int> DeltaChannels { get; }

    /// <summary>True if <paramref name="universeId"/>/<paramref name="channelId"/> is a delta channel.</summary>
    bool IsDeltaChannel(int universeId, int channelId);

    /// <summary>
    /// Returns the "from" value for the given channel, reading directly from the captured
    /// snapshot at <paramref name="universeId"/> and <paramref name="channelId"/>.
    /// </summary>
    byte GetFromValue(int universeId, int channelId);
}
