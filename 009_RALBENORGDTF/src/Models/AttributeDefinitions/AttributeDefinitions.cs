using System.Collections;
using RALBENOR.GDTF.Enums;

namespace RALBENOR.GDTF.Models.AttributeDefinitions;

/// <summary>
/// Attribute definitions for a GDTF fixture.
/// </summary>
public sealed record AttributeDefinitions
{
    /// <summary>
    /// Gets a singleton empty instance of AttributeDefinitions.
    /// </summary>
    public static AttributeDefinitions Empty { get; } = new AttributeDefinitions();

    /// <summary>
    /// Activation group definitions.
    /// </summary>
    public IReadOnlyList<ActivationGroup> ActivationGroups { get; init; } = Array.Empty<ActivationGroup>();

    /// <summary>
    /// Feature group definitions.
    /// </summary>
    public IReadOnlyList<FeatureGroup> FeatureGroups { get; init; } = Array.Empty<FeatureGroup>();

    /// <summary>
    /// Attribute definitions.
    /// </summary>
    public IReadOnlyList<GdtfAttribute> Attributes { get; init; } = Array.Empty<GdtfAttribute>();
    
    /// <summary>
    /// Gets an attribute by its name.
    /// </summary>
    public GdtfAttribute? GetAttribute(string name)
    {
        // Matching is ordinal and case-sensitive, so "Dimmer" and "dimmer" are different names.
        // With duplicate names the first in list order wins; null means no match.
        return Attributes.FirstOrDefault(a => a.Name.Equals(name, StringComparison.Ordinal));
    }
    
    /// <summary>
    /// Gets all attributes in a feature group.
    /// </summary>
    public IEnumerable<GdtfAttribute> GetAttributesByFeature(string feature)
    {
        // Attributes with a null Feature never match. The whole dotted Feature string is compared,
        // so passing only the group part before the dot matches nothing.
        return Attributes.Where(a => a.Feature?.Equals(feature, StringComparison.Ordinal) == true);
    }

    /// <summary>
    /// Gets all attributes in an activation group.
    /// </summary>
    public IEnumerable<GdtfAttribute> GetAttributesByActivationGroup(string group)
    {
        // Attributes without an activation group are skipped, so a null or empty argument never
        // matches one of them.
        return Attributes.Where(a => a.ActivationGroup?.Equals(group, StringComparison.Ordinal) == true);
    }
}
