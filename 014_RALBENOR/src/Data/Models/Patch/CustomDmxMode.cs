namespace RALBENOR.Data.Models.Patch;

/// <summary>
/// Custom DMX mode for a fixture.
/// </summary>
public sealed record CustomDmxMode
{
    /// <summary>
    /// Faders for this mode.
    /// </summary>
    public required CustomFader[] Faders { get; init; } = [];
}
