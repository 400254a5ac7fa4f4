namespace RALBENOR.Data.Models.Patch;

/// <summary>
/// Custom fixture.
/// </summary>
public sealed record CustomFixture
{
    /// <summary>
    /// Unique Id for this fixture.
    /// </summary>
    public required Guid Id { get; init; } = Guid.Empty;

    /// <summary>
    /// Name of this fixture.
    /// </summary>
    public required string Name { get; init; } = string.Empty;

    /// <summary>
    /// DMX mode for this fixture.
    /// </summary>
    public required CustomDmxMode DmxMode { get; init; } = new() { Faders = [] };
}
