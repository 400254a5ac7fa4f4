namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Post-enrichment fixture-library entry describing a single mode of a fixture.
/// </summary>
public sealed record FixtureLibraryEntry(
    string Manufacturer,
    string FixtureName,
    string ModeName,
    System.Collections.Immutable.ImmutableArray<ChannelRecord> Channels);
