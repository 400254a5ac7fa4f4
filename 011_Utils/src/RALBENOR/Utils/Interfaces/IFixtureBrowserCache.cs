using RALBENOR.Data.Fixtures;

namespace RALBENOR.Utils.Interfaces;

/// <summary>The fixture library held in memory for browsing: manufacturers, fixtures, modes.</summary>
public interface IFixtureBrowserCache
{
    Task<List<Node>> GetManufacturerNodesAsync();

    Task<List<Node>> GetFixtureNodesAsync(int manufacturerId);

    Task<List<Node>> GetModeNodesAsync(int fixtureId);

    (Guid FixtureId, string ModeName)? TryFindFixtureMode(string? manufacturer, string? fixtureName, int channelCount);
}
