using System.ComponentModel.DataAnnotations;

namespace RALBENOR.Fixtures.DBNew.Tables
{
    /// <summary>
    /// Represents a channel type of the fixture database (table ChannelsTypes), e.g. "Intensity" or "Red".
    /// </summary>
    public class Type
    {
        /// <summary>
        /// Gets or sets the unique identifier for this channel type.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the channel type.
        /// </summary>
        public string? Name { get; set; }
    }
}
