namespace RALBENOR.GDTF.Enums;

/// <summary>
/// Physical unit of a GDTF attribute (GDTF 1.2, Attribute.PhysicalUnit).
/// </summary>
public enum PhysicalUnit
{
    None,
    Percent,
    Length,
    Mass,
    Time,
    Temperature,
    LuminousIntensity,
    Angle,
    Force,
    Frequency,
    Current,
    Voltage,
    Power,
    Energy,
    Area,
    Volume,
    Speed,
    Acceleration,
    AngularSpeed,
    AngularAcceleration,
    WaveLength,
    ColorComponent
}
