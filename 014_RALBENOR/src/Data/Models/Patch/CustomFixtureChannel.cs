using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Models.Patch;

/// <summary>
/// DMX channel definition for custom fixture.
/// </summary>
public sealed record CustomFixtureChannel
{
    /// <summary>
    /// Name of this channel.
    /// </summary>
    public required string Name { get; init; } = string.Empty;

    /// <summary>
    /// Type of this channel.
    /// </summary>
    public required ChannelType ChannelType { get; init; }

    /// <summary>
    /// Default value of this channel.
    /// </summary>
    public required byte DefaultValue { get; init; }

    /// <summary>
    /// Value mappings for channel.
    /// </summary>
    public required CustomChannelMapping[] Mappings { get; init; } = [];
}
