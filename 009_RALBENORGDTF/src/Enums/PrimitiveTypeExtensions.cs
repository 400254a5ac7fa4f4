/*
 * Parses primitive type names into PrimitiveType. ParsePrimitiveType has no this modifier, so it
 * is called as a plain static method.
 */
namespace RALBENOR.GDTF.Enums;

/// <summary>
/// Helper methods for PrimitiveType.
/// </summary>
public static class PrimitiveTypeExtensions
{
    /// <summary>
    /// Parses a PrimitiveType from a string.
    /// </summary>
    public static PrimitiveType ParsePrimitiveType(string? value)
    {
        // Null or blank input returns Undefined.
        if (string.IsNullOrWhiteSpace(value))
        {
            return PrimitiveType.Undefined;
        }
        
        // The match ignores case, so "cylinder" maps to Cylinder. An unknown name returns
        // Undefined, the same result as the explicit "Undefined".
        return value.ToUpperInvariant() switch
        {
            "UNDEFINED" => PrimitiveType.Undefined,
            "CUBE" => PrimitiveType.Cube,
            "CYLINDER" => PrimitiveType.Cylinder,
            "SPHERE" => PrimitiveType.Sphere,
            "BASE" => PrimitiveType.Base,
            "YOKE" => PrimitiveType.Yoke,
            "HEAD" => PrimitiveType.Head,
            "SCANNER" => PrimitiveType.Scanner,
            "CONVENTIONAL" => PrimitiveType.Conventional,
            "PIGTAIL" => PrimitiveType.Pigtail,
            "PLANE" => PrimitiveType.Plane,
            _ => PrimitiveType.Undefined
        };
    }
}
