using System;
using System.Linq;
using System.Reactive;
using ReactiveUI;

namespace RALBENOR.Models.Universe
{
    /// <summary>Universe's view model
    /// Contains information about the universe - Viweable values of the channels' activity</summary>
    public sealed class UniverseViewModel : ReactiveObject
    {
        private ushort _id;

        private readonly UniverseChannel[] _channels;

        /// <summary>Initializes a new instance of the <see cref="UniverseViewModel" /> class.</summary>
        /// <param name="id">The identifier.</param>
        public UniverseViewModel(ushort id)
        {
            Id = id;
            // There are 512 channels per universe, and the ids are 1-based: index 0 holds channel
            // 1 and index 511 holds channel 512.
            var tempChannels = new UniverseChannel[512];
            for (int channelIndex = 0; channelIndex < tempChannels.Length; channelIndex++)
            {
                var channel = new UniverseChannel(Convert.ToUInt16(1 + channelIndex));
                tempChannels[channelIndex] = channel;
            }

            _channels = tempChannels;
        }

        /// <summary>Gets or sets the identifier.</summary>
        /// <value>The identifier.</value>
        public ushort Id
        {
            get => _id;

            set
            {
                if (_id == value)
                {
                    return;
                }

                _id = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>Gets the channels.</summary>
        /// <value>The channels.</value>
        public UniverseChannel[] Channels => _channels;

        /// <summary>Gets the channel value.</summary>
        /// <param name="channelId">The channel identifier.</param>
        /// <returns>System.Double.</returns>
        /// <exception cref="ArgumentOutOfRangeException">channelId</exception>
        public double GetChannelValue(ushort channelId)
        {
            // Ids are 1-based, so channelId 0 or anything above 512 throws instead of returning a
            // value.
            var channel = Channels.SingleOrDefault(c => c.Id == channelId);
            return channel == null
                ? throw new ArgumentOutOfRangeException(nameof(channelId))
                : channel.Opacity;
        }
    }
}
