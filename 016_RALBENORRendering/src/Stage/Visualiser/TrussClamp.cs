using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Which of a truss's two faces a strip is clamped towards
/// </summary>
public static class TrussClamp
{
    /// <summary>
    /// Of the truss's heading and its reverse, the one nearer a strip's yaw
    /// </summary>
    /// <param name="trussHeading">The truss's run-axis heading, in degrees</param>
    /// <param name="rotation">The strip's yaw, in degrees; the truss's heading is taken when it is not finite</param>
    public static float Aligned(float trussHeading, float rotation)
    {
        var fromA = PlanAngle.Wrap(trussHeading);
        var fromB = PlanAngle.Wrap(trussHeading + PlanAngle.HalfTurn);
        var yaw = PlanAngle.Wrap(float.IsFinite(rotation) ? rotation : trussHeading);

        // Ties go to the truss's own heading: a yaw exactly at right angles to the run clamps to
        // the same face.
        return PlanAngle.Between(yaw, fromB) < PlanAngle.Between(yaw, fromA) ? fromB : fromA;
    }

    /// <summary>
    /// Which face of the truss a strip at the given rotation has turned to
    /// </summary>
    /// <param name="trussHeading">The truss's heading, in degrees</param>
    /// <param name="rotation">The yaw the strip is hung at</param>
    public static ClampTurn Facing(float trussHeading, float rotation) =>
        Aligned(trussHeading, rotation) == PlanAngle.Wrap(trussHeading) ? ClampTurn.WithTheTruss : ClampTurn.Reversed;

    /// <summary>
    /// Which face of the truss a strip is held to
    /// </summary>
    /// <remarks>A recorded facing when there is one, otherwise the face the strip's yaw gives</remarks>
    /// <param name="saved">The recorded facing, or none</param>
    /// <param name="trussHeading">The truss's heading, in degrees</param>
    /// <param name="drawnRotation">The yaw the strip is hung at</param>
    public static ClampTurn Of(ClampTurn? saved, float trussHeading, float drawnRotation) =>
        saved ?? Facing(trussHeading, drawnRotation);

    /// <summary>
    /// The facing to record, or none when it is the one the strip's yaw already gives
    /// </summary>
    /// <param name="clamp">The face chosen by turning the strip about the run</param>
    /// <param name="trussHeading">The truss's heading, in degrees</param>
    /// <param name="drawnRotation">The yaw the strip is hung at</param>
    public static ClampTurn? Saved(ClampTurn clamp, float trussHeading, float drawnRotation) =>
        Facing(trussHeading, drawnRotation) != clamp ? clamp : null;

    /// <summary>
    /// The heading a truss is drawn with, turned a half-turn for the opposite face
    /// </summary>
    /// <param name="clamp">Which of the truss's two faces is chosen</param>
    /// <param name="trussHeading">The truss's heading, in degrees</param>
    public static float HeadingOf(ClampTurn clamp, float trussHeading) =>
        PlanAngle.Wrap(clamp == ClampTurn.Reversed ? trussHeading + PlanAngle.HalfTurn : trussHeading);
}
