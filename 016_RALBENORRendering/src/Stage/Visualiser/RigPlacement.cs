using System.Numerics;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Where one fixture's hanging point has ended up on the rig.
/// </summary>
public readonly record struct RigPlacement(Vector3 HangPoint, float YawDegrees, bool Standing, StageMount? Mount, float BracketTiltDegrees = 0f, float? LengthMetres = null, bool Floating = false, Quaternion? Orientation = null)
{
    /// <summary>
    /// Whether the fixture has a mount and is not floating.
    /// </summary>
    public bool OnTruss
        => Mount.HasValue && !Floating;

    /// <summary>
    /// Whether the fixture stands on a surface rather than on a truss.
    /// </summary>
    public bool StandsOnSurface
        => Standing && !OnTruss;
}
