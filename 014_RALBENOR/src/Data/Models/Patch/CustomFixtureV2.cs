namespace RALBENOR.Data.Models.Patch;

/// <summary>
/// Custom fixture defined by its DMX channels.
/// </summary>
public sealed record CustomFixtureV2
{
    /// <summary>
    /// Unique Id for this fixture.
    /// </summary>
    public required Guid Id { get; init; } = Guid.Empty;

    /// <summary>
    /// Name defined by the user for this fixture.
    /// </summary>
    public required string Name { get; init; } = string.Empty;

    /// <summary>
    /// DMX channels defined for this fixture.
    /// </summary>
    public required CustomFixtureChannel[] Channels { get; init; } = [];

    /// <summary>
    /// Custom fixture version.
    /// </summary>
    public required int Version { get; init; } = 2;
}
