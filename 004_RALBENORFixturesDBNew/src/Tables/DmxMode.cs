using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace RALBENOR.Fixtures.DBNew.Tables
{
    /// <summary>
    /// Represents a DMX mode configuration for a fixture, which defines a specific set of DMX channels
    /// and their configuration used by the fixture for control.
    /// </summary>
    public class DmxMode
    {
        /// <summary>
        /// Gets or sets the unique identifier for this DMX mode.
        /// </summary>
        [Key]
        public int Id { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the DMX mode (e.g., "3-Channel", "8-Channel").
        /// </summary>
        public string? Name { get; set; }
        
        /// <summary>
        /// Gets or sets the total number of DMX channels used by this mode.
        /// </summary>
        public int ChannelCount { get; set; }
        
        /// <summary>
        /// Gets or sets the collection of channels in this DMX mode.
        /// </summary>
        public List<Channel> Channels { get; set; } = null!;
        
        /// <summary>
        /// ID of the owning fixture (fixture's local ID).
        /// FixtureGuid is the stable identifier, but this is kept for backward compatibility.
        /// </summary>
        public int FixtureId { get; set; }
        
        /// <summary>
        /// GUID of the fixture that owns this DMX mode.
        /// This is a denormalized field for stable identification.
        /// </summary>
        public Guid FixtureGuid { get; set; }
    }
}
