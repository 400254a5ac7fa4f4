namespace RALBENOR.Data.Models.Patch;

/// <summary>
/// DMX channel value mapping for custom fixtures.
/// </summary>

public sealed record CustomChannelMapping
{
    /// <summary>
    /// Name of channel value mapping.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Minimum allowed value for channel.
    /// </summary>
    public required byte MinValue { get; init; }

    /// <summary>
    /// Maximum allowed value for channel.
    /// </summary>
    public required byte MaxValue { get; init; }
}
