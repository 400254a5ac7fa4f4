/*
 * Lookups against the fixture library database: fixtures paired with DMX modes by mode id or by
 * fixture GUID and mode name, single and batched mode lookups by fixture id, mode name and
 * optional channel count, and GUID-to-id resolution, plus a browser cache and the database
 * version.
 */
using RALBENOR.Fixtures.DBNew.Tables;

namespace RALBENOR.Utils.Interfaces;

/// <summary>Queries of the fixture library database.</summary>
public interface IFixtureService
{
    IFixtureBrowserCache BrowserCache { get; }

    void Initialize();

    string GetDatabaseVersion();

    List<Tuple<Fixture, DmxMode, int>> GetFixtureAndDmxModeFromDbByModeId(List<int> ids);

    Tuple<Fixture, DmxMode, int> GetFixtureAndDmxModeByGuidAndModeName(Guid fixtureGuidId, string modeName);

    DmxMode? GetDmxModeByFixtureIdAndModeName(int fixtureId, string modeName);

    DmxMode? GetDmxModeByFixtureIdAndModeName(int fixtureId, string modeName, int? channelCount);

    /// <summary>
    /// The result is keyed by the same tuples as the requests, with a nullable mode per key.
    /// </summary>
    Dictionary<(int FixtureId, string ModeName, int ChannelCount), DmxMode?> GetDmxModesBatch(
        IReadOnlyList<(int FixtureId, string ModeName, int ChannelCount)> requests);

    Dictionary<Guid, int> ResolveFixtureIdsFromGuids(IReadOnlyCollection<Guid> guids);
}
