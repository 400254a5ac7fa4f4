using System.Collections.Generic;

namespace RALBENOR.Models.Universe
{
    /// <summary>
    /// Descriptions of lighting devices
    /// </summary>
    public sealed record OutputUniverseDescriptions(IEnumerable<DevicesOutputUniverseDescription> Descriptions);
}
