namespace RALBENOR.Data.Enums;

/// <summary>
/// The size of the 3-D model drawn for a fixture type.
/// </summary>
public enum FixtureModelSize
{
    Normal,
    Small,
    Large,
    Medium = Normal,
}
