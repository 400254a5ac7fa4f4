/*
 * Equality comparer that treats two output configurations as equal when the device checker says
 * both can reach the same Art-Net device.
 */
using RALBENOR.Data;
using RALBENOR.Output.OutputDevices;

namespace RALBENOR.Output.OutputDevices.ArtNet;

internal sealed class SameArtNetDeviceComparer : IEqualityComparer<OutputConfig>
{
    private readonly IOutputDeviceChecker _outputDeviceChecker;

    public SameArtNetDeviceComparer(IOutputDeviceChecker outputDeviceChecker)
    {
        _outputDeviceChecker = outputDeviceChecker ?? throw new ArgumentNullException(bb.bh(41261));
    }

    public IOutputDeviceChecker OutputDeviceChecker => _outputDeviceChecker;

    public bool Equals(OutputConfig config0, OutputConfig config1)
    {
        if (config0 == null)
        {
            // A null on either side throws instead of being compared.
            throw new ArgumentNullException(bb.bh(41217));
        }

        if (config1 == null)
        {
            throw new ArgumentNullException(bb.bh(41223));
        }

        return OutputDeviceChecker.CanArtNetConfigsReachTheSameDevice(config0, config1);
    }

    public int GetHashCode([System.Diagnostics.CodeAnalysis.DisallowNull] OutputConfig config)
    {
        // A constant hash puts every configuration in one bucket, so hash-based grouping or
        // distinct checks decide by calling Equals on the pairs.
        return bc.bk(0);
    }
}
