namespace RALBENOR.Data.Models.Patch;

/// <summary>
/// Custom fader of a DMX mode.
/// </summary>
public sealed record CustomFader
{
    /// <summary>
    /// Channel configuration for this fader.
    /// </summary>
    public required CustomDmxChannelConfig ChannelConfig { get; init; } = new() { Mappings = [], Name = string.Empty, Type = string.Empty };
}
