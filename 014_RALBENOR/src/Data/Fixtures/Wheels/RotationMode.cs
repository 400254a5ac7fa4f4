namespace RALBENOR.Data.Fixtures.Wheels;

/// <summary>
/// Whether a slot is reachable only by continuous rotation (<see cref="Angle"/>) or additionally
/// holdable by indexing (<see cref="Turn"/>).
/// </summary>
public enum RotationMode
{
    /// <summary>
    /// Default, used when a slot allows either kind of motion.
    /// </summary>
    Either = 0,
    Angle = 1,
    Turn = 2,
}
