/*
 * Converts between text and PhysicalUnit values. ParsePhysicalUnit, an extension on a nullable
 * string, matches a unit name without regard to case and returns None when it finds no match.
 * GetSymbol maps a unit back to a display symbol such as "m/s²". It returns an empty string for
 * None, ColorComponent and any value not listed. The two methods share no state and can be called
 * in any order.
 */
namespace RALBENOR.GDTF.Enums;

/// <summary>
/// Helper methods for PhysicalUnit.
/// </summary>
public static class PhysicalUnitExtensions
{
    /// <summary>
    /// Parses a PhysicalUnit from a string.
    /// </summary>
    public static PhysicalUnit ParsePhysicalUnit(this string? value)
    {
        // Null, empty and whitespace-only input returns None instead of throwing. Other input is
        // not trimmed, so " Angle" with a leading space falls through to the default arm.
        if (string.IsNullOrWhiteSpace(value))
        {
            return PhysicalUnit.None;
        }
        
        // Uppercasing with the invariant culture gives the same matching under any current
        // culture, so "angularSpeed" becomes "ANGULARSPEED" and maps to AngularSpeed. A name with
        // no arm, such as "Density", hits the discard arm and returns None, the same result as an
        // explicit "None".
        return value.ToUpperInvariant() switch
        {
            "NONE" => PhysicalUnit.None,
            "PERCENT" => PhysicalUnit.Percent,
            "LENGTH" => PhysicalUnit.Length,
            "MASS" => PhysicalUnit.Mass,
            "TIME" => PhysicalUnit.Time,
            "TEMPERATURE" => PhysicalUnit.Temperature,
            "LUMINOUSINTENSITY" => PhysicalUnit.LuminousIntensity,
            "ANGLE" => PhysicalUnit.Angle,
            "FORCE" => PhysicalUnit.Force,
            "FREQUENCY" => PhysicalUnit.Frequency,
            "CURRENT" => PhysicalUnit.Current,
            "VOLTAGE" => PhysicalUnit.Voltage,
            "POWER" => PhysicalUnit.Power,
            "ENERGY" => PhysicalUnit.Energy,
            "AREA" => PhysicalUnit.Area,
            "VOLUME" => PhysicalUnit.Volume,
            "SPEED" => PhysicalUnit.Speed,
            "ACCELERATION" => PhysicalUnit.Acceleration,
            "ANGULARSPEED" => PhysicalUnit.AngularSpeed,
            "ANGULARACCELERATION" => PhysicalUnit.AngularAcceleration,
            "WAVELENGTH" => PhysicalUnit.WaveLength,
            "COLORCOMPONENT" => PhysicalUnit.ColorComponent,
            _ => PhysicalUnit.None
        };
    }
    
    /// <summary>
    /// Gets the symbol for a PhysicalUnit.
    /// </summary>
    public static string GetSymbol(this PhysicalUnit unit) => unit switch
    {
        PhysicalUnit.Percent => "%",
        PhysicalUnit.Length => "m",
        PhysicalUnit.Mass => "kg",
        PhysicalUnit.Time => "s",
        PhysicalUnit.Temperature => "K",
        PhysicalUnit.LuminousIntensity => "cd",
        PhysicalUnit.Angle => "°",
        PhysicalUnit.Force => "N",
        PhysicalUnit.Frequency => "Hz",
        PhysicalUnit.Current => "A",
        PhysicalUnit.Voltage => "V",
        PhysicalUnit.Power => "W",
        PhysicalUnit.Energy => "J",
        PhysicalUnit.Area => "m²",
        PhysicalUnit.Volume => "m³",
        PhysicalUnit.Speed => "m/s",
        PhysicalUnit.Acceleration => "m/s²",
        PhysicalUnit.AngularSpeed => "°/s",
        PhysicalUnit.AngularAcceleration => "°/s²",
        PhysicalUnit.WaveLength => "nm",
        PhysicalUnit.ColorComponent => "",
        _ => ""
    };
}
