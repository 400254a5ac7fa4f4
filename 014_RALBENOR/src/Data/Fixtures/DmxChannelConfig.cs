/*
 * Describes one DMX channel of a fixture as an immutable record that XmlSerializer reads and
 * writes, with value mappings and presets as nested arrays. WithMetadata builds a copy whose
 * channel kind, 16-bit role, ids, default value and presets come from a ChannelMetadata, while
 * Name and Mappings carry over. Metadata and Category are not serialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace RALBENOR.Data.Fixtures;

[Serializable]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public sealed record DmxChannelConfig
{
    [XmlAttribute]
    public string Name { get; init; } = string.Empty;

    [System.Obsolete("Use ChannelType enum instead. This property is kept only for XML serialization compatibility.")]
    public string Type { get; init; } = string.Empty;

    /// <summary>
    /// XmlSerializer honours the ShouldSerialize pattern, so returning false means Type is never
    /// written, while a file that still contains it can be read.
    /// </summary>
    public bool ShouldSerializeType() => false;

    /// <summary>
    /// Each value mapping is written as an element named "n" inside the Mappings array.
    /// </summary>
    [XmlArrayItem("n", IsNullable = false)]
    public List<DmxValueMapping> Mappings { get; init; } = [];
    
    [XmlAttribute]
    public ChannelType ChannelType { get; init; } = ChannelType.Unknown;
    
    [XmlAttribute]
    public bool Is16BitCoarse { get; init; } = false;
    
    [XmlAttribute]
    public bool Is16BitFine { get; init; } = false;
    
    [XmlAttribute]
    public int AttribId { get; init; } = 0;
    
    [XmlAttribute]
    public int PairedChannelId { get; init; } = 0;
    
    [XmlAttribute]
    public int TalvoliaChannelId { get; init; } = 0;
    
    [XmlAttribute]
    public byte DefaultValue { get; init; } = 0;
    
    [XmlArrayItem("p", IsNullable = false)]
    public List<DmxChannelPreset> Presets { get; init; } = [];
    
    [XmlIgnore]
    public ChannelMetadata? Metadata { get; init; }
    
    /// <summary>
    /// Category is worked out from ChannelType on each read, so it never needs to be stored.
    /// </summary>
    [XmlIgnore]
    public AttributeCategory Category => ChannelType.GetCategory();
    
    // Helper properties
    [XmlIgnore]
    public bool Is16Bit => Is16BitCoarse || Is16BitFine;

    #region Factory Methods
    /// <summary>
    /// Create a new configuration channel from metadata
    /// </summary>
    public DmxChannelConfig WithMetadata(ChannelMetadata metadata)
    {
        // The with expression copies the record and leaves the original unchanged. For a fine
        // channel, ChannelType becomes its fine variant, or stays as given when FineVariant
        // returns null. Missing ids become 0, and missing presets become an empty list.
        return this with
        {
            ChannelType   = metadata.Is16BitFine
                                ? metadata.ChannelType.FineVariant() ?? metadata.ChannelType
                                : metadata.ChannelType,
            Is16BitCoarse = metadata.Is16BitCoarse,
            Is16BitFine   = metadata.Is16BitFine,
            AttribId      = metadata.AttribId ?? 0,
            PairedChannelId = metadata.PairedChannelId ?? 0,
            TalvoliaChannelId = metadata.TalvoliaChannelId ?? 0,
            DefaultValue  = metadata.DefaultValue,
            Presets       = [.. metadata.Presets
                                       ?.Select(DmxChannelPreset.FromPreset) ?? []],
            Metadata = metadata
        };
    }
    #endregion
}
