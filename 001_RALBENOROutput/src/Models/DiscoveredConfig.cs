using RALBENOR.Data;
using System;

namespace RALBENOR.Output.Models
{
    /// <summary>
    /// Represents a device that has been found by a <see cref="IDiscoverer" />.
    /// </summary>
    public sealed class DiscoveredConfig
    {
        /// <inheritdoc />
        public DiscoveredConfig(OutputConfig config, DateTimeOffset lastSeenUtc)
        {
            // No null check is made, so Config may be null.
            Config = config;
            // The caller supplies the time; nothing here sets it to the current time.
            LastSeenUtc = lastSeenUtc;
        }

        /// <summary>
        /// Time at which this device was last discovered
        /// </summary>
        public DateTimeOffset LastSeenUtc { get; set; }

        /// <summary>
        /// Represents found device
        /// </summary>
        public OutputConfig Config { get; set; }
    }
}
