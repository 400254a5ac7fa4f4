using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices;

/// <summary>
/// The part of the universe capabilities that needs no constant table (the universe counts, in
/// DeviceUniverseCapabilities.cs, rest on one the tree does not hold).
/// </summary>
public static partial class DeviceUniverseCapabilities
{
    /// <summary>
    /// Only DinPixieV1 addresses each universe separately.
    /// </summary>
    public static bool SupportsPerUniverseAddressing(DeviceType deviceType)
    {
        return deviceType == DeviceType.DinPixieV1;
    }
}
