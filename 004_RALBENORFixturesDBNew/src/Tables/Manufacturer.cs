using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace RALBENOR.Fixtures.DBNew.Tables
{
    /// <summary>
    /// Represents a lighting fixture manufacture with their production fixtures.
    /// </summary>
    public class Manufacturer
    {
        /// <summary>
        /// Gets or sets the unique integer identifier for this manufacturer.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }
        
        /// <summary>
        /// Gets or sets the short name of the manufacture
        /// </summary>
        public string? ShortName { get; set; }
        
        /// <summary>
        /// Gets or sets the URL of this manufacturer.
        /// </summary>
        public string? Url { get; set; }
        
        /// <summary>
        /// Gets or sets the collection of fixtures made by this manufacturer.
        /// </summary>
        public List<Fixture> Fixtures { get; set; } = null!;
    }
}
