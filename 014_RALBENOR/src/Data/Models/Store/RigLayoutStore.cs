using RALBENOR.Data.Models.State;
using RALBENOR.Utils;
using System.Collections.Immutable;
using System.Xml.Serialization;

namespace RALBENOR.Data.Models.Store;

/// <summary>
/// The on-disk shape of fixture↔frozen-LED mappings.
/// </summary>
[Serializable]
[XmlRoot("RigLayoutStore")]
public sealed class RigLayoutStore
{
    /// <summary>
    /// Stored as an <b>attribute</b> on the root rather than as an element.
    /// </summary>
    [XmlAttribute]
    public bool UseSharedRigLayout { get; set; }

    [XmlArray]
    public FixtureLedMappingStore[] FixtureMappings { get; set; } = Array.Empty<FixtureLedMappingStore>();

    /// <summary>
    /// Throws when rig is null; the shared flag is written as a root attribute.
    /// </summary>
    public static RigLayoutStore FromState(bool useSharedRigLayout, RigLayoutState rig)
    {
        ArgumentNullException.ThrowIfNull(rig);
        return new RigLayoutStore
        {
            UseSharedRigLayout = useSharedRigLayout,
            FixtureMappings = rig.FixtureMappings.Select(FixtureLedMappingStore.FromState).ToArray()
        };
    }

    /// <summary>
    /// Converts each stored mapping in order; duplicates are not filtered here.
    /// </summary>
    public RigLayoutState ToState() => new()
    {
        FixtureMappings = FixtureMappings
            .Select(static m => m.ToState())
            .ToImmutableList()
            .WithValueSemantics()
    };
}
