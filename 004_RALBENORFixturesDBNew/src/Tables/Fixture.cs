using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace RALBENOR.Fixtures.DBNew.Tables
{
    /// <summary>
    /// Represents a lighting fixture with its definition including manufacturer, DMX modes, and metadata.
    /// </summary>
    public class Fixture
    {
        /// <summary>
        /// Gets or sets the unique GUID identifier for this fixture.
        /// </summary>
        [Key]
        public Guid GuidId { get; set; }
        
        /// <summary>
        /// Gets or sets the database GUID identifier (as string) used for storage.
        /// </summary>
        public string? GuidDb { get; set; }
        
        /// <summary>
        /// Gets or sets the unique integer identifier for this fixture.
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// Gets or sets the display name of the fixture.
        /// </summary>
        public string? Name { get; set; }
        
        /// <summary>
        /// Gets or sets the date when the fixture definition was last modified.
        /// </summary>
        public string? DateModified { get; set; }
        
        /// <summary>
        /// Gets or sets the URL to the manual or documentation for this fixture.
        /// </summary>
        public string? ManualUrl { get; set; }
        
        /// <summary>
        /// Gets or sets the collection of DMX modes available for this fixture.
        /// </summary>
        public List<DmxMode> DmxModes { get; set; } = null!;
        
        
        /// <summary>
        /// Gets or sets the timestamp of the last update to this fixture data.
        /// </summary>
        public DateTime LastUpdateTime { get; set; }
        
        /// <summary>
        /// Gets or sets the manufacturer identifier for this fixture.
        /// </summary>
        public int ManufacturerId { get; set; }
    }
}
