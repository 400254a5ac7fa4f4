using System;
using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;
using RALBENOR.Utils.Interfaces;

namespace RALBENOR.Utils;

/// <summary>
/// Talvolia fixture-library bridge: exposes the fixture catalog through
/// <see cref="IFixtureLibrary"/>.
///
/// Wraps the existing <see cref="IFixtureService"/> and its
/// <see cref="IChannelMetadataEnricher"/>. GUID → FID resolution goes through
/// <c>ResolveFixtureIdsFromGuids</c> and <c>GetDmxModeByFixtureIdAndModeName</c>,
/// and the channel shape is assembled from the <c>GetMetadataForDmxMode</c> output.
/// </summary>
public sealed class TalvoliaLibrary : IFixtureLibrary
{
    private readonly IFixtureService _fixtureService;
    private readonly IChannelMetadataEnricher _enricher;

    public TalvoliaLibrary(IFixtureService fixtureService, IChannelMetadataEnricher enricher)
    {
        _fixtureService = fixtureService;
        _enricher = enricher;
    }

    public FixtureSource Source => FixtureSource.Database;

    public bool CanResolve(Guid libraryId, string mode)
    {
        // Rejects an empty GUID or blank mode up front so no service lookup is made.
        if (libraryId == Guid.Empty || string.IsNullOrEmpty(mode))
        {
            return false;
        }

        // Only checks that the GUID maps to some fixture; the mode is not validated here, so
        // Resolve may still return null.
        return _fixtureService.ResolveFixtureIdsFromGuids(new[] { libraryId }).ContainsKey(libraryId);
    }

    public FixtureLibraryEntry? Resolve(Guid libraryId, string mode)
    {
        if (libraryId == Guid.Empty)
        {
            return null;
        }

        var fixtureIds = _fixtureService.ResolveFixtureIdsFromGuids(new[] { libraryId });
        // A zero FID is treated the same as an unmapped GUID.
        if (!fixtureIds.TryGetValue(libraryId, out int fid) || fid == 0)
        {
            return null;
        }

        // A null mode is passed on as an empty name rather than rejected.
        var dmxMode = _fixtureService.GetDmxModeByFixtureIdAndModeName(fid, mode ?? string.Empty);
        // A mode with no channels yields no entry at all instead of an empty channel list.
        if (dmxMode?.Channels == null || dmxMode.Channels.Count == 0)
        {
            return null;
        }

        var enriched = _enricher.GetMetadataForDmxMode(dmxMode, fid);
        if (enriched == null)
        {
            return null;
        }

        // Builder capacity equals enriched.Count, which MoveToImmutable requires; adding fewer or
        // more items would throw.
        ImmutableArray<ChannelRecord>.Builder channels = ImmutableArray.CreateBuilder<ChannelRecord>(enriched.Count);
        for (int i = 0; i < enriched.Count; i++)
        {
            ChannelMetadata item = enriched[i];

            // Channel offsets follow enriched order starting at 0, so the third item becomes
            // offset 2.
            channels.Add(new ChannelRecord(
                Guid.Empty,
                (ushort)i,
                // Embed the resolved display name and function type in the template.
                new LedChannelMetadata { Name = item.Name ?? string.Empty, Function = item.ChannelType, DefaultValue = item.DefaultValue },
                item.Name ?? string.Empty,
                item,
                false,
                false,
                0d,
                255d,
                0,
                255));
        }

        return new FixtureLibraryEntry(string.Empty, dmxMode.Name ?? string.Empty, dmxMode.Name ?? string.Empty, channels.MoveToImmutable());
    }

    /// <summary>
    /// Best-effort recovery of a library identity for a fixture from its
    /// manufacturer, fixture name and channel count, via the browser cache.
    /// </summary>
    public LibraryIdentity? TryRecoverIdentity(string manufacturer, string fixtureName, int channelCount)
    {
        // Returns null when the browser cache has no mode matching all three values.
        var result = _fixtureService.BrowserCache.TryFindFixtureMode(manufacturer, fixtureName, channelCount);
        return result is { } match ? new LibraryIdentity(match.Item1, match.Item2) : null;
    }
}
