using System.Diagnostics.CodeAnalysis;
using RALBENOR.GDTF.Enums;

namespace RALBENOR.GDTF.Models.AttributeDefinitions;

/// <summary>
/// An attribute within a feature.
/// </summary>
public sealed record GdtfAttribute
{
    /// <summary>
    /// The attribute name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// The display name.
    /// </summary>
    public string? Pretty { get; init; }

    /// <summary>
    /// The group and feature this attribute belongs to.
    /// </summary>
    public string? Feature { get; init; }

    /// <summary>
    /// Physical unit for measurement.
    /// </summary>
    public PhysicalUnit PhysicalUnit { get; init; }

    /// <summary>
    /// Activation group this attribute belongs to.
    /// </summary>
    public string? ActivationGroup { get; init; }

    /// <summary>
    /// Main attribute for sub-attributes.
    /// </summary>
    public string? MainAttribute { get; init; }

    /// <summary>
    /// Gets whether this is a sub-attribute.
    /// </summary>
    public bool IsSubAttribute => !string.IsNullOrEmpty(this.MainAttribute);
    
    /// <summary>
    /// Gets the feature group.
    /// </summary>
    public string? FeatureGroup
    {
        get
        {
            // Returns the text before the first dot, e.g. "Dimmer.Dimmer" gives "Dimmer". A
            // Feature with no dot is returned whole, and an empty Feature gives an empty string,
            // not null.
            var parts = this.Feature?.Split('.');
            return parts is { Length: >= 1 } ? parts[0] : null;
        }
    }
    
    /// <summary>
    /// Gets the feature name.
    /// </summary>
    public string? FeatureName
    {
        get
        {
            // Needs at least one dot: "Color.RGB" gives "RGB", while "Color" gives null. Only the
            // second segment is returned, so "A.B.C" gives "B".
            var parts = this.Feature?.Split('.');
            return parts is { Length: >= 2 } ? parts[1] : null;
        }
    }
}
