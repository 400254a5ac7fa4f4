using System.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;

namespace RALBENOR.Rendering.Stage.Profiles;

// What the fixture library says a fixture model is, read once at the
// catalogue listing. GDTF entries supply name, long name, description
// and body size; fixtures without one fall back to BuiltInLongNames.
public sealed record FixtureLibraryFacts(
    string Name,
    string LongName = null,
    string Description = null,
    GdtfBodySize Body = null,
    bool IsMappingStrip = false,
    System.Collections.Generic.IReadOnlyList<string> ChannelNames = null)
{
    /// <summary>
    /// Channel names come from the fixture's own channels in both branches, ordered by Offset; GDTF
    /// only supplies name, long name, description and body. IsMappingStrip is always false here.
    /// </summary>
    public static FixtureLibraryFacts Of(
        FixtureRecord fixture, GdtfFixtureEntry gdtf)
    {
        // Without a GDTF entry the long name comes from BuiltInLongNames, while Description and
        // Body stay null.
        if (gdtf is null)
            return new FixtureLibraryFacts(
                fixture.Name,
                BuiltInLongNames.Of(fixture),
                IsMappingStrip: false,
                ChannelNames: [.. fixture.Channels
                    .OrderBy(c => c.Offset)
                    .Select(c => c.Metadata.Name is { Length: > 0 } n
                        ? n : c.MappingName)
                    .Where(n => !string.IsNullOrEmpty(n))]);
        // A channel with an empty metadata name uses its MappingName instead; if both are empty
        // the channel is dropped, so list positions need not match offsets.
        return new FixtureLibraryFacts(
            gdtf.Name, gdtf.LongName, gdtf.Description, gdtf.Body,
            IsMappingStrip: false,
            ChannelNames: [.. fixture.Channels
                .OrderBy(c => c.Offset)
                .Select(c => c.Metadata.Name is { Length: > 0 } n
                    ? n : c.MappingName)
                .Where(n => !string.IsNullOrEmpty(n))]);
    }
}
