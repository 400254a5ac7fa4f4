namespace RALBENOR.Data.Models.State
{
    /// <summary>
    /// Entry for fixture mapping updates.
    /// </summary>
    /// <param name="FixtureId">Gets the fixture ID.</param>
    /// <param name="Mapping">Gets the LED mapping state.</param>
    public sealed record FixtureMappingEntry(Guid FixtureId, FixtureLedMappingState Mapping);
}
