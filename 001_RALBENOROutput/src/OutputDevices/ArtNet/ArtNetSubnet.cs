/*
 * Record holding a sequence of output configurations that is set only at initialization.
 */
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices.ArtNet;

public record ArtNetSubnet
{
    public IEnumerable<OutputConfig> OutputConfigs { get; init; }
}
