namespace RALBENOR.GDTF.Models.AttributeDefinitions;

/// <summary>
/// A feature within a feature group.
/// </summary>
public sealed record Feature
{
    /// <summary>
    /// Feature name.
    /// </summary>
    public required string Name { get; init; }
}
