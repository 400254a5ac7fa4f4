using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// Where a truss's rigging hangs, which way it is turned, how it is mounted and whether it stands
/// upright.
/// </summary>
public readonly record struct StageMount(
    Vector3 Point,
    float HeadingDegrees = 0f,
    TrussMountKind Kind = TrussMountKind.Clamp,
    bool Upright = false)
{
    /// <summary>
    /// The mount's transform: a yaw by <see cref="HeadingDegrees"/> about the vertical, when it is
    /// not zero, followed by the translation to <see cref="Point"/>. An <see cref="Upright"/> mount
    /// is first turned about <c>Z</c>, standing the truss's length up before the yaw.
    /// </summary>
    public Matrix4x4 Transform
    {
        get
        {
            // A zero heading skips the rotation and gives a pure translation.
            Matrix4x4 yaw = HeadingDegrees == 0f
                ? Matrix4x4.CreateTranslation(Point)
                : Matrix4x4.CreateRotationY(HeadingDegrees * (float)(Math.PI / 180.0)) *
                  Matrix4x4.CreateTranslation(Point);
            // Matrices compose left to right here, so the Z turn stands the piece up in its own
            // frame before it is yawed and moved.
            return Upright ? Matrix4x4.CreateRotationZ((float)(Math.PI / 2.0)) * yaw : yaw;
        }
    }
}
