namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Backed by a byte; add members only at the end so stored values keep their meaning.
/// </summary>
public enum FixtureSource : byte
{
    Unknown,
    LedStrip,
    Database,
    Manual,
    /// <summary>Imported from GDTF — metadata resolved via <see cref="Gdtf.IGdtfFixtureLookup"/>.</summary>
    Gdtf
}
