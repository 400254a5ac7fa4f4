using System.Diagnostics.CodeAnalysis;

namespace RALBENOR.Data.Fixtures
{
    /// <summary>Describes a LED strip when RALBENOR builds it in the patch.</summary>
    public sealed record LedStripConfig
    {
        /// <summary>LEDs on the strip, each taking <see cref="ChannelGap"/> channels of its own.</summary>
        public required int PixelCount { get; init; }
        /// <summary>
        /// The order in which each pixel's colour channels run on the strip.
        /// </summary>
        public required ColorOrder ColorOrder { get; init; }

        /// <summary>The slot the strip starts at.</summary>
        public required ushort StartUniverse { get; init; }
        /// <summary>
        /// Together with StartUniverse, the first channel of the first pixel.
        /// </summary>
        public required ushort StartChannel { get; init; }

        /// <summary>The name of the group that will hold the strip's pixels.</summary>
        public required string GroupName { get; init; }

        /// <summary>
        /// A fresh id for every config unless one is given, so two strips never share a group by
        /// default.
        /// </summary>
        public Guid GroupId { get; init; } = Guid.NewGuid();

        /// <summary>Channels between one pixel and the next. A strip running red, green, blue with spacer bytes uses 4.</summary>
        public int ChannelGap { get; init; }

        /// <summary>Two channels per colour rather than one.</summary>
        public bool Is16Bit { get; init; }

        /// <summary>
        /// Whether removing the strip from the show should remove the group it put in the fixture group patch, together with the strip's pixel fixtures.
        /// </summary>
        public bool AutoDeleteGroup { get; init; } = true;
    }
}
