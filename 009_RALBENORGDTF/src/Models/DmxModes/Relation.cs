using RALBENOR.GDTF.Enums;

namespace RALBENOR.GDTF.Models.DmxModes;

/// <summary>
/// Represents a GDTF Relation between two DMX channel functions.
/// </summary>
public sealed record Relation
{
    /// <summary>Gets the name of this relation.</summary>
    public required string Name { get; init; }

    /// <summary>Gets the master channel function attribute.</summary>
    public required string Master { get; init; }

    /// <summary>Gets the follower channel function attribute.</summary>
    public required string Follower { get; init; }

    /// <summary>Gets the relation behavior type.</summary>
    public RelationType Type { get; init; }
}
