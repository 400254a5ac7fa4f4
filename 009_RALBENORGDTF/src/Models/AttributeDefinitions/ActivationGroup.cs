namespace RALBENOR.GDTF.Models.AttributeDefinitions;

/// <summary>
/// Represents a GDTF ActivationGroup. Channels in the same activation group
/// cannot be used simultaneously (mutually exclusive).
/// </summary>
public sealed record ActivationGroup
{
    /// <summary>Gets the activation group name.</summary>
    public required string Name { get; init; }
}
