using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices.ArtNet;

/// <summary>
/// Equality rules between Art-Net output configs.
/// </summary>
public static class OutputConfigEqualityComparers
{
    /// <summary>
    /// Two configs clash when they sit in the same IP subnet and send to a common Art-Net port-address
    /// (output universe): a node there would get the same universe from both.
    /// </summary>
    public sealed class PortSubnetUniverseComparer(IOutputDeviceChecker outputDeviceChecker) : IEqualityComparer<OutputConfig>
    {
        public bool Equals(OutputConfig? config0, OutputConfig? config1)
        {
            if (ReferenceEquals(config0, config1)) return true;
            if (config0 is null || config1 is null) return false;

            return outputDeviceChecker.IsFromTheSameSubnet(config0, config1)
                && config0.OutputUniverseNumbers.Intersect(config1.OutputUniverseNumbers).Any();
        }

        /// <summary>
        /// Overlap of universe lists is not transitive, so every config hashes alike and grouping
        /// falls back to <see cref="Equals(OutputConfig?, OutputConfig?)"/>.
        /// </summary>
        public int GetHashCode(OutputConfig config) => 0;
    }
}
