using RALBENOR.Output.ProManaged.DinPixie.V2;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// Decides how the controls may be armed for a firmware image on a unit, from the image's
/// generation, the kind of unit that answered and the generation the unit last ran.
/// </summary>
public static class DinPixieFirmwareGuard
{
    /// <summary>
    /// A v2 image is always normal. A v1 image is refused on a serial-bearing unit, normal on a
    /// legacy v1 unit, and otherwise refused when the unit is known to have last run v2.
    /// </summary>
    public static DinPixieFirmwareVerdict Decide(
        DinPixieFirmwareVersion image,
        DinPixieUnitKind unitKind,
        bool? lastRanV2)
    {
        // The unit kind and history are ignored for a v2 image, so a null lastRanV2 never blocks
        // it.
        if (image.IsV2)
        {
            return DinPixieFirmwareVerdict.Normal;
        }

        return unitKind switch
        {
            DinPixieUnitKind.SerialBearing => DinPixieFirmwareVerdict.RefusedByGeneration,
            DinPixieUnitKind.LegacyV1 => DinPixieFirmwareVerdict.Normal,
            _ => lastRanV2 == true
                ? DinPixieFirmwareVerdict.RefusedByGeneration
                : DinPixieFirmwareVerdict.FootGun
        };
    }
}
