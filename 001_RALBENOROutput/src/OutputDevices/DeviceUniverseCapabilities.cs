/*
 * Maps a device type to the number of universes it drives. Any type that is not listed gets the
 * basic pro-managed count.
 */
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices;

/// <summary>
/// Universe capabilities per device kind.
/// </summary>
public static partial class DeviceUniverseCapabilities
{
    public static ushort GetUniverseCount(DeviceType deviceType)
    {
        ushort result;
        switch (deviceType)
        {
            case DeviceType.ShowtechBelt:
            case DeviceType.ShowtechBelt2:
                result = ConstantDictionary.NumberOfUniverseShowtechBelt;
                break;
            case DeviceType.DinPixieV1:
                // Convert.ToUInt16 throws if the DinPixie V1 constant cannot be represented as a
                // ushort. The other branches use their constants directly.
                result = Convert.ToUInt16(ConstantDictionary.NumberOfUniverseDinPixieV1);
                break;
            default:
                result = ConstantDictionary.BasicNumberOfUniverseProManaged;
                break;
        }
        return result;
    }
}
