namespace RALBENOR.Data.Fixtures;

/// <summary>
/// The numbers are explicit, so keep them when adding members.
/// </summary>
public enum AttributeCategory
{
    Unknown = 0,
    Intensity = 1,
    Position = 2,
    Colour = 3,
    Gobo = 4,
    Beam = 5,
    Control = 6,

    /// <summary>No palette family (the name some callers use for <see cref="Unknown"/>).</summary>
    None = Unknown
}
