using System.Collections.Immutable;

namespace RALBENOR.Merge.Service;

/// <summary>
/// Exposes the set of fade channels currently owned by the LED-mapping canvas source to consumers
/// that hold an ISourceSnapshot.
/// </summary>
public static class CanvasFadeExclusion
{
    /// <summary>
    /// Returns the subset of <paramref name="candidateChannelKeys"/> whose active source in
    /// <paramref name="sourceSnapshot"/> is the LED-mapping canvas. Channel keys are
    /// universe-salted slot indices (universe * 512 + channel).
    /// </summary>
    public static ImmutableHashSet<int> ComputeCanvasDrivenChannels(
        ISourceSnapshot sourceSnapshot,
        IEnumerable<int> candidateChannelKeys)
    {
        ArgumentNullException.ThrowIfNull(sourceSnapshot);
        ArgumentNullException.ThrowIfNull(candidateChannelKeys);

        ImmutableHashSet<int>.Builder builder = ImmutableHashSet.CreateBuilder<int>();
        foreach (int channelKey in candidateChannelKeys)
        {
            int universeId = channelKey / ProgramFadeChannelPlan.ChannelsPerUniverse;
            int channelId = channelKey % ProgramFadeChannelPlan.ChannelsPerUniverse;
            (SourceType source, _) = sourceSnapshot.GetActiveSource(universeId, channelId);
            if (source == SourceType.LedMapping)
                builder.Add(channelKey);
        }
        return builder.ToImmutable();
    }
}
