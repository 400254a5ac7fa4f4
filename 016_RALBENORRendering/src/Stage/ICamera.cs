using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// Stage camera. <see cref="Projection"/> takes the aspect explicitly so one camera serves viewports of any shape.
/// </summary>
public interface ICamera
{
    /// <summary>
    /// Projection takes the aspect ratio, e.g. 1920 by 1080 gives about 1.78.
    /// </summary>
    Matrix4x4 View { get; }
    Matrix4x4 Projection(float aspect);
    Vector3 Position { get; }
}
