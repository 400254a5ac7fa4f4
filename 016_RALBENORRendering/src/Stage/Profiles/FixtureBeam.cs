namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// A lens's half angle for a DMX zoom byte, interpolated over the modelled zoom sweep.
/// This lives in Rendering, not Data, because the zoom sweep belongs to the 3D models.
/// </summary>
public static class FixtureBeam
{
    /// <summary>The half angle, in degrees, at a zoom byte over the modelled sweep.</summary>
    public static float BeamHalfAngleDegrees(byte zoom, float fullAngleAtByte0, float fullAngleAtByte255) =>
        (fullAngleAtByte0 + ((fullAngleAtByte255 - fullAngleAtByte0) * (zoom / 255f))) / 2f;
}
