using System;

namespace RALBENOR.Output.Network
{
    /// <summary>
    /// Contains the dmx data. Represents one universe.
    /// </summary>
    public sealed class Universe: IUniverse
    {
        /// <inheritdoc />
        public string Source { get; set; } = string.Empty;

        /// <inheritdoc />
        public DateTimeOffset ReceivedAtUtc { get; set; } = DateTimeOffset.MinValue;

        /// <inheritdoc />
        public Universe()
        {
            // Default size is one DMX universe of 512 channels.
            Channels = new byte[512];
        }

        /// <inheritdoc />
        public Universe(byte[] channels)
        {
            // The array is stored as given, so the caller and this universe share it.
            Channels = channels;
        }

        public UInt16 Id { get; set; }

        /// <inheritdoc />
        public byte[] Channels { get; }
    }
}
