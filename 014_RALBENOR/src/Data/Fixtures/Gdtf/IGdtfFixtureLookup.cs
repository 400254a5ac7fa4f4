/*
 * Lookup by GDTF fixture-type GUID: existence check, entry fetch, and per-mode channel metadata.
 */
namespace RALBENOR.Data.Fixtures.Gdtf;

public interface IGdtfFixtureLookup
{
    IReadOnlyList<ChannelMetadata> GetMetadataForMode(Guid fixtureTypeId, string modeName);
    bool Contains(Guid fixtureTypeId);
    GdtfFixtureEntry GetById(Guid fixtureTypeId);
}
