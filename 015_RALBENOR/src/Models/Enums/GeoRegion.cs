/*
 * Enumerates the four geographic regions the app tells apart.
 */
namespace RALBENOR.Models.Enums;

public enum GeoRegion
{
    USA,
    UAE,
    Australia,
    Europe
}
