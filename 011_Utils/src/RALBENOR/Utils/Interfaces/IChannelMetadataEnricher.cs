using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Data.Models.State;
using RALBENOR.Fixtures.DBNew.Tables;

namespace RALBENOR.Utils.Interfaces;

/// <summary>Fills in the channel metadata of patched fixtures from the library, GDTF files or custom fixtures.</summary>
public interface IChannelMetadataEnricher
{
    void SetCustomFixtureV2Lookup(ICustomFixtureV2Lookup lookup);

    void SetGdtfFixtureLookup(IGdtfFixtureLookup lookup);

    FixtureGroupState EnrichFixtureMetadata(FixtureGroupState fixture);

    void PrePopulateCache(IEnumerable<FixtureGroupState> fixtures);

    IReadOnlyList<ChannelMetadata>? GetMetadataForDmxMode(DmxMode dmxMode, int fixtureId);
}
