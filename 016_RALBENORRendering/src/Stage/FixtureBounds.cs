using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// A precomputed axis-aligned bounding box over a fixture's authored positions.
/// </summary>
public readonly record struct FixtureBounds(Vector3 Min, Vector3 Max)
{
    /// <summary>
    /// An inverted box every real bound then grows from.
    /// </summary>
    public static FixtureBounds Empty { get; } = new(
        new Vector3(float.MaxValue), new Vector3(float.MinValue));

    /// <summary>
    /// Only X is checked. Including moves all axes together, so a box that has taken any position
    /// is no longer inverted.
    /// </summary>
    public bool IsEmpty => this.Min.X > this.Max.X;

    public Vector3 Centre => (this.Min + this.Max) * 0.5f;

    /// <summary>
    /// For Min (-1,0,0) and Max (3,2,0) this gives (2,1,0).
    /// </summary>
    public Vector3 HalfSize => (this.Max - this.Min) * 0.5f;

    /// <summary>
    /// Returns a copy of this box grown to also contain <paramref name="mesh"/>'s authored
    /// positions.
    /// </summary>
    public FixtureBounds Including(MeshData mesh)
    {
        // Starting from Empty, the first position sets both corners, e.g. a single point (1,2,3)
        // gives Min = Max = (1,2,3).
        Vector3 min = this.Min;
        Vector3 max = this.Max;
        foreach (Vector3 position in mesh.Positions)
        {
            min = Vector3.Min(min, position);
            max = Vector3.Max(max, position);
        }
        return new FixtureBounds(min, max);
    }
}
