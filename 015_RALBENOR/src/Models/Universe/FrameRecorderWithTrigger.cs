using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Models.Network;

namespace RALBENOR.Models.Universe
{
    /// <summary>Class FrameRecorderWithTrigger.</summary>
    /// <seealso cref="FrameRecorder" />
    public sealed class FrameRecorderWithTrigger : FrameRecorder
    {
        private readonly ushort _channelOffset;

        private readonly byte _channelLowValue;

        /// <summary>Initializes a new instance of the <see cref="FrameRecorderWithTrigger" /> class.</summary>
        /// <param name="maxFrames">The maximum frames.</param>
        /// <param name="channelOffset">The channel offset.</param>
        /// <param name="channelLowValue">The channel value.</param>
        /// <param name="universeId">The universe identifier.</param>
        /// <param name="countOfUniverseCopiesInTheFrame">The count of universe copies in the frame.</param>
        public FrameRecorderWithTrigger(
            int maxFrames,
            ushort channelOffset,
            byte channelLowValue,
            ushort universeId,
            byte countOfUniverseCopiesInTheFrame)
            : base(maxFrames, universeId, countOfUniverseCopiesInTheFrame)
        {
            _channelOffset = channelOffset;
            _channelLowValue = channelLowValue;
        }

        private ushort ChannelOffset => _channelOffset;

        private byte ChannelLowValue => _channelLowValue;

        /// <summary>Adds the universe.</summary>
        /// <param name="universe">The universe.</param>
        public override void AddUniverse(IUniverse universe)
        {
            Guard.IsNotNull(universe);

            // Frames are recorded only while the trigger channel is at or above the low value.
            if (UniverseHasHighEnoughValueForChannel(universe) && !Done)
            {
                base.AddUniverse(universe);
            }
            else if (RecordedFramesCount > 0 && !UniverseHasHighEnoughValueForChannel(universe))
            {
                Done = true;
            }
        }

        /// <summary>
        /// The channel offset is a zero-based index into Channels. A universe too short to contain
        /// it counts as below the trigger.
        /// </summary>
        private bool UniverseHasHighEnoughValueForChannel(IUniverse universe) => universe.Channels.Length > ChannelOffset && universe.Channels[ChannelOffset] >= ChannelLowValue;
    }
}
