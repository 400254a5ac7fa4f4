namespace RALBENOR.ObveZa;

/// <summary>
/// Where a projected cone of light lands on the stage floor.
/// </summary>
public readonly record struct ConeFootprint(bool ReachesFloor, double Left, double Right)
{
	/// <summary>
	/// Midpoint of the footprint; for Left -1 and Right 3 it is 1.
	/// </summary>
	public double Centre => (Left + Right) / 2d;

	public double Width => Right - Left;
}
