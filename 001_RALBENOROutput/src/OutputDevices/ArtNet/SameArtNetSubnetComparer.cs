/*
 * Equality comparer that treats two output configurations as equal when the device checker places
 * them in the same subnet.
 */
using RALBENOR.Data;
using RALBENOR.Output.OutputDevices;

namespace RALBENOR.Output.OutputDevices.ArtNet;

internal sealed class SameArtNetSubnetComparer : IEqualityComparer<OutputConfig>
{
    private readonly IOutputDeviceChecker _outputDeviceChecker;

    private IOutputDeviceChecker OutputDeviceChecker => _outputDeviceChecker;

    public SameArtNetSubnetComparer(IOutputDeviceChecker outputDeviceChecker)
    {
        _outputDeviceChecker = outputDeviceChecker ?? throw new ArgumentNullException(bb.bh(41221));
    }

    public bool Equals(OutputConfig config0, OutputConfig config1)
    {
        // Nulls are passed straight to the checker, whereas the device comparer throws on them.
        return OutputDeviceChecker.IsFromTheSameSubnet(config0, config1);
    }

    public int GetHashCode([System.Diagnostics.CodeAnalysis.DisallowNull] OutputConfig config)
    {
        // The constant hash leaves every decision in hashed collections to Equals.
        return bc.bk(0);
    }
}
