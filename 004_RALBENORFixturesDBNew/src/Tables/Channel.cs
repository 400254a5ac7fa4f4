using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace RALBENOR.Fixtures.DBNew.Tables
{
    /// <summary>
    /// Represents a DMX channel configuration for a fixture, containing metadata such as channel type, default value, and behavior characteristics.
    /// </summary>
    public class Channel
    {
        /// <summary>
        /// Gets or sets the unique identifier for this channel.
        /// </summary>
        [Key]
        public int Id { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the channel (e.g., "Red", "Green", "Blue", "Intensity").
        /// </summary>
        public string? Name { get; set; }
        /// <summary>
        /// Gets or sets the original attribute identifier from the source fixture definition.
        /// </summary>
        public int AttribId { get; set; }

        /// <summary>
        /// Gets or sets the channel type that determines how the channel behaves.
        /// </summary>
        public Type? Type { get; set; }
        
        /// <summary>
        /// Gets or sets the default DMX value for this channel.
        /// </summary>
        /// <remarks>
        /// This value is used when the channel is reset or when no other value has been set.
        /// Typically ranges from 0-255 for 8-bit channels.
        /// </remarks>
        public int Default { get; set; }
        
        /// <summary>
        /// Gets or sets the low byte value for 16-bit channels.
        /// </summary>
        /// <remarks>
        /// For 16-bit channels, this represents the least significant byte of the fine channel.
        /// For 8-bit channels, this is typically 0.
        /// </remarks>
        public int LowByte { get; set; }
        
        /// <summary>
        /// Gets or sets the high byte value for 16-bit channels.
        /// </summary>
        /// <remarks>
        /// For 16-bit channels, this represents the most significant byte of the coarse channel.
        /// For 8-bit channels, this is typically 0.
        /// </remarks>
        public int HighByte { get; set; }
        
        /// <summary>
        /// Gets or sets the number of presets available for this channel.
        /// </summary>
        public int PresetCount { get; set; }
        
        /// <summary>
        /// Gets or sets the collection of presets available for this channel.
        /// </summary>
        public List<Preset> Presets { get; set; } = null!;

        /// <summary>
        /// Gets or sets the DMX mode that owns this channel.
        /// Foreign key for parent-child relationship.
        /// </summary>
        public int DmxModeId { get; set; }
    }
}
