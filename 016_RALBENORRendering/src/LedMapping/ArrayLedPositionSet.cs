using System.Numerics;

namespace RALBENOR.Rendering.LedMapping;

/// <summary>
/// Primary 2D implementation of <see cref="ILedPositionSet"/> backed by a <see cref="System.Numerics.Vector2"/> array.
/// </summary>
public sealed class ArrayLedPositionSet : ILedPositionSet
{
    /// <summary>
    /// The array is held by reference, not copied, so later writes by the caller show through
    /// Positions2D.
    /// </summary>
    private readonly System.Numerics.Vector2[] _positions;
    private readonly int _count;

	public int Count => _count;
	public int Dimensionality => 2;

    /// <summary>
    /// Initializes a new <see cref="ArrayLedPositionSet"/> that uses all positions in the specified array.
    /// </summary>
    /// <param name="positions">The backing array of 2D LED positions.</param>
    public ArrayLedPositionSet(System.Numerics.Vector2[] positions) : this(positions, positions?.Length ?? 0) { }

    /// <summary>
    /// Initializes a new <see cref="ArrayLedPositionSet"/> with an explicit logical count,
    /// which must be lte <see cref="Array.Length"/>.
    /// </summary>
    /// <param name="positions">The backing array of 2D LED positions.</param>
    /// <param name="count">The logical number of LEDs used from the array.</param>
    public ArrayLedPositionSet(System.Numerics.Vector2[] positions, int count)
    {
        System.ArgumentNullException.ThrowIfNull(positions, "positions");

        // A count of zero is allowed and yields an empty span; only the first count entries are
        // ever exposed.
        if (count < 0 || count > positions.Length)
        {
            throw new System.ArgumentOutOfRangeException(
                "count",
                $"count must be in the range [0, positions.Length = {positions.Length}]; was {count}."
            );
        }

        _positions = positions;
        _count = count;
    }

	/// <summary>
	/// Exposes only the logical prefix, so any trailing array slots beyond the count stay hidden
	/// from samplers.
	/// </summary>
	public System.ReadOnlySpan<System.Numerics.Vector2> Positions2D => new(_positions, 0, _count);

	/// <summary>
	/// Callers must check Dimensionality before asking for 3D positions, since this getter always
	/// throws.
	/// </summary>
	public System.ReadOnlySpan<System.Numerics.Vector3> Positions3D => throw new System.NotSupportedException("This position set is 2D-only.");
}
