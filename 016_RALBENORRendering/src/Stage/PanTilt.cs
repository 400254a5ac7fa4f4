namespace RALBENOR.Rendering.Stage;

/// <summary>A moving head's pose as pan and tilt angles, in degrees from its home position.</summary>
public readonly record struct PanTilt(float PanDegrees, float TiltDegrees);

/// <summary>
/// How far one axis (pan or tilt) of a fixture turns, in degrees; <see cref="Present"/> is false
/// when the fixture has no channel for the axis.
/// </summary>
public readonly record struct AxisReach(float MinDegrees, float MaxDegrees, bool Present);
