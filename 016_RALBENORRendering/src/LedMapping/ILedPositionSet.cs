using System.Numerics;

namespace RALBENOR.Rendering.LedMapping;

/// <summary>
/// Dense, index-ordered LED positions used for sampling; Dimensionality decides which of the two
/// spans holds the data.
/// </summary>
public interface ILedPositionSet
{
    /// <summary>
    /// Number of LEDs; dense LED indices run from 0 to Count - 1.
    /// </summary>
    int Count { get; }

    /// 2 or 3. When 3, only this value should be trusted; Positions2D may be empty or stale
    int Dimensionality { get; }

    /// render-space pixel coordinates, indexed by dense LED index. Empty when Dimensionality == 3 implementations may return an empty span rather than materializing the projection
    ReadOnlySpan<Vector2> Positions2D { get; }

    /// authored 3D coordinates in meters, indexed by dense LED index. Empty when Dimensionality == 2
    ReadOnlySpan<Vector3> Positions3D { get; }
}
