using System.ComponentModel.DataAnnotations;

namespace RALBENOR.Fixtures.DBNew.Tables
{
    /// <summary>
    /// Represents a named DMX value range of a channel (table ChannelsPresets), e.g. "Open" at 0-10.
    /// </summary>
    public class Preset
    {
        /// <summary>
        /// Gets or sets the unique identifier for this preset.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the preset.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the original attribute identifier from the source fixture definition.
        /// </summary>
        public int AttribId { get; set; }

        /// <summary>
        /// Gets or sets the lowest DMX value of the range.
        /// </summary>
        public int Min { get; set; }

        /// <summary>
        /// Gets or sets the highest DMX value of the range.
        /// </summary>
        public int Max { get; set; }

        /// <summary>
        /// Gets or sets the channel that owns this preset.
        /// Foreign key for parent-child relationship.
        /// </summary>
        public int ChannelId { get; set; }
    }
}
