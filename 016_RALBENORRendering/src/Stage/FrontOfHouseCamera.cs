using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// A fixed camera from the front of house. Deliberately not operator-controlled: no orbit, no
/// zoom; the viewport just keeps one pose.
/// </summary>
public sealed record FrontOfHouseCamera(Vector3 Position, Vector3 Target, float VerticalFovDegrees) : ICamera
{
    /// <summary>
    /// Near and far clip are fixed at 0.1 and 100 in scene units. The stage must fit within this
    /// depth range from the camera.
    /// </summary>
    private const float NearClip = 0.1f;
    private const float FarClip = 100f;

    /// <summary>
    /// The default viewport pose.
    /// </summary>
    public static FrontOfHouseCamera Default { get; } = new(
        new Vector3(0f, 25.7f, 27.85f),
        new Vector3(0f, 23.75f, 0f),
        70f);

    /// <summary>
    /// Y is taken as up. A Target straight above or below Position would make the view degenerate.
    /// </summary>
    public Matrix4x4 View => Matrix4x4.CreateLookAt(this.Position, this.Target, Vector3.UnitY);

    /// <summary>
    /// The field of view is stored in degrees and converted to radians here. For example, 70
    /// degrees is about 1.22 radians.
    /// </summary>
    public Matrix4x4 Projection(float aspect) =>
        DepthConvention.Perspective(this.VerticalFovDegrees * (float)(Math.PI / 180), aspect, NearClip, FarClip);
}
