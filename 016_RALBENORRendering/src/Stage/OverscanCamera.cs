/*
 * Wraps a camera, keeping its view and position but scaling projected x and y by 1/Overscan; 1.25
 * gives 0.8, widening the visible area.
 */
using System.Numerics;

namespace RALBENOR.Rendering.Stage;

public sealed record OverscanCamera(ICamera Inner, float Overscan) : ICamera
{
    public Matrix4x4 View => Inner.View;

    public Vector3 Position => Inner.Position;

    public Matrix4x4 Projection(float aspect)
    {
        return Inner.Projection(aspect) * Matrix4x4.CreateScale(1f / Overscan, 1f / Overscan, 1f);
    }
}
