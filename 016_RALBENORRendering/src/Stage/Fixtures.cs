/*
 * Describes moving-head fixtures and turns a pan and tilt state into world-space matrices. A rig's
 * Frame places and turns the fixture in the room. Pose builds the yoke by panning inside that
 * frame. It then tilts, drops the head by the model's yoke distance, and places the lens forward
 * along the beam.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage;

public readonly record struct MovingHeadState(
    float PanDegrees,
    float TiltDegrees,
    Vector3 Colour,
    float Intensity,
    BeamLook Beam
);

public sealed record MeshData(
    ImmutableArray<Vector3> Positions,
    ImmutableArray<Vector3> Normals,
    ImmutableArray<uint> Indices
)
{
    public ImmutableArray<float> Along { get; init; }
}

/// <summary>
/// Where the yokes sit: the yoke and head frames, the lens position and the beam direction.
/// </summary>
public readonly record struct MovingHeadPose(
    Matrix4x4 Yoke,
    Matrix4x4 Head,
    Vector3 LensPosition,
    Vector3 BeamDirection
);

/// <summary>
/// A moving head, anywhere in the room. Built off a <see cref="FixtureModel"/>'s
/// numbers, so a head is the same head whether it hangs from a rig or stands on the
/// floor.
/// </summary>
public sealed record MovingHeadRig(
    Vector3 HangPoint,
    FixtureModel Model,
    float YawDegrees = 0f,
    bool Standing = false,
    float BracketTiltDegrees = 0f,
    Quaternion? Orientation = null
)
{
    private const float RadiansPerDegree = MathF.PI / 180f;

    public float YokeDrop => Model.YokeDrop;

    public float LensForward => Model.LensForward;

    public float LensFaceRadius => Model.LensFaceRadius;

    /// <summary>Pan and tilt in degrees.</summary>
    public static Vector3 Aim(float panDegrees, float tiltDegrees)
    {
        // At pan 0 and tilt 0 this gives (0,-1,0), straight down. Tilt 90 with pan 0 gives
        // (0,0,1), and pan 90 then swings it to (1,0,0). The result has unit length for any input.
        var pan = panDegrees * RadiansPerDegree;
        var tilt = tiltDegrees * RadiansPerDegree;
        var sinTilt = MathF.Sin(tilt);
        return new Vector3(sinTilt * MathF.Sin(pan), -MathF.Cos(tilt), sinTilt * MathF.Cos(pan));
    }

    public Matrix4x4 Frame
    {
        get
        {
            // An explicit orientation takes priority over yaw and standing. System.Numerics
            // matrices compose left to right, so the rotation happens before the move to the hang
            // point.
            if (Orientation is { } quaternion)
            {
                return Matrix4x4.CreateFromQuaternion(quaternion) * Matrix4x4.CreateTranslation(HangPoint);
            }

            // With no yaw and no flip, the frame is only a translation.
            if (YawDegrees == 0f && !Standing)
            {
                return Matrix4x4.CreateTranslation(HangPoint);
            }

            var frame =
                Matrix4x4.CreateRotationY(YawDegrees * RadiansPerDegree)
                * Matrix4x4.CreateTranslation(HangPoint);
            // Standing turns the fixture half a turn about Z before the yaw, so its default
            // downward aim points up.
            return Standing ? Matrix4x4.CreateRotationZ(MathF.PI) * frame : frame;
        }
    }

    public MovingHeadPose Pose(MovingHeadState state)
    {
        // The bracket tilt is added to every tilt, so tilt 10 on a 15 degree bracket is posed as
        // 25.
        var tiltDegrees = state.TiltDegrees + BracketTiltDegrees;
        var pan = state.PanDegrees * RadiansPerDegree;
        var tilt = tiltDegrees * RadiansPerDegree;

        var frame = Frame;
        var yoke = Matrix4x4.CreateRotationY(pan) * frame;
        // The head tilts about its own X axis, drops YokeDrop below the pivot, and then follows
        // pan and frame. Its translation row is that dropped point.
        var head =
            Matrix4x4.CreateRotationX(-tilt)
            * Matrix4x4.CreateTranslation(0f, -YokeDrop, 0f)
            * yoke;
        var lensPosition = new Vector3(head.M41, head.M42, head.M43);

        var local = Aim(state.PanDegrees, tiltDegrees);
        // TransformNormal applies only the frame's rotation, and the result is renormalized. A
        // translation-only frame leaves the local aim unchanged.
        var beamDirection =
            YawDegrees == 0f && !Standing && Orientation is null
                ? local
                : Vector3.Normalize(Vector3.TransformNormal(local, frame));

        // The lens sits LensForward further along the beam from the head point.
        return new MovingHeadPose(
            yoke,
            head,
            lensPosition + beamDirection * LensForward,
            beamDirection
        );
    }
}
