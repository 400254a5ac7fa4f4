using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Models.Patch;

/// <summary>
/// Custom DMX channel configuration for a fixture.
/// </summary>
public sealed record CustomDmxChannelConfig
{
    /// <summary>
    /// Value mapping for this channel.
    /// </summary>
    public required DmxValueMapping[] Mappings { get; init; } = [];

    /// <summary>
    /// Name of this channel config.
    /// </summary>
    public required string Name { get; init; } = string.Empty;

    /// <summary>
    /// Type of this channel config.
    /// </summary>
    public required string Type { get; init; } = string.Empty;
}
