using System.Collections.Immutable;

namespace RALBENOR.Merge.Service;

/// <summary>
/// Exposes the set of fade channels currently owned by the oscillator
/// source to consumers that hold an ISourceSnapshot.
/// </summary>
public static class OscillatorFadeExclusion
{
    /// <summary>
    /// The oscillator is recognised by comparing the numeric value of MergeSourceIndex with this
    /// constant rather than by a named enum member.
    /// </summary>
    private const int OscillatorOwnerIndex = 3;

    /// <summary>
    /// Returns the subset of <paramref name="candidateChannelKeys"/> whose
    /// active source in <paramref name="sourceSnapshot"/> is the oscillator.
    /// Channel keys are universe-salted slot indices (universe * 512 + channel).
    /// </summary>
    public static ImmutableHashSet<int> ComputeOscillatorDrivenChannels
        (ISourceSnapshot sourceSnapshot,
         IEnumerable<int> candidateChannelKeys)
    {
        ArgumentNullException.ThrowIfNull(sourceSnapshot);
        ArgumentNullException.ThrowIfNull(candidateChannelKeys);

        ImmutableHashSet<int>.Builder builder =
            ImmutableHashSet.CreateBuilder<int>();
        foreach (int channelKey in candidateChannelKeys)
        {
            // Splits a salted key back into universe and channel; key 1030 gives universe 2,
            // channel 6. Negative keys yield a negative channel.
            int universeId = channelKey / ProgramFadeChannelPlan.ChannelsPerUniverse;
            int channelId = channelKey % ProgramFadeChannelPlan.ChannelsPerUniverse;
            (SourceType source, _) =
                sourceSnapshot.GetActiveSource(universeId, channelId);
            if ((int)source == OscillatorOwnerIndex)
            {
                builder.Add(channelKey);
            }
        }
        // Empty input returns an empty set; duplicate keys collapse in the set.
        return builder.ToImmutable();
    }
}
