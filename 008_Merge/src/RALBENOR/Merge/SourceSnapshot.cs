/*
 * Read-only record of which source and instance won each channel of a merged frame, stored flat
 * with ChannelsPerUniverse entries per universe. Out-of-range universe or channel queries return
 * (SourceType.None, 0) instead of throwing.
 */
using OutputConstants = RALBENOR.Merge.Service.ProgramFadeChannelPlan;

namespace RALBENOR.Merge;

public sealed class SourceSnapshot : ISourceSnapshot
{
    private readonly (SourceType Source, int Instance)[] _sourceBuffer;
    private readonly int _universeCount;

    public static readonly SourceSnapshot Empty = new([], 0);

    internal SourceSnapshot((SourceType Source, int Instance)[] sourceBuffer, int universeCount)
    {
        _sourceBuffer = sourceBuffer;
        _universeCount = universeCount;
    }

    public (SourceType Source, int Instance) GetActiveSource(int universeId, int channelId)
    {
        if ((uint)universeId >= (uint)_universeCount)
        {
            return (SourceType.None, 0);
        }

        if ((uint)channelId >= (uint)OutputConstants.ChannelsPerUniverse)
        {
            return (SourceType.None, 0);
        }

        // The flat index matches the engine's layout, so universe 2, channel 5 reads entry 2 ×
        // ChannelsPerUniverse + 5.
        return _sourceBuffer[universeId * OutputConstants.ChannelsPerUniverse + channelId];
    }
}
