namespace RALBENOR.GDTF.Models.AttributeDefinitions;

/// <summary>
/// A feature group in the attribute definitions.
/// </summary>
public sealed record FeatureGroup
{
    /// <summary>
    /// Group name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Display name.
    /// </summary>
    public string? Pretty { get; init; }

    /// <summary>
    /// List of features.
    /// </summary>
    public IReadOnlyList<Feature> Features { get; init; } = Array.Empty<Feature>();
}
