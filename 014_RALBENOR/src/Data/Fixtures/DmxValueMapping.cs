using System.Xml.Serialization;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Fader thumb text: the first matching <see cref="DmxValueMapping"/>'s
/// value (Alphabetical types only) wins, otherwise a named
/// <see cref="ChannelPreset"/>; <see cref="ThumbText"/> caps it at 12 chars.
/// </summary>
public static class FaderValueText
{
    /// <summary>Thumb text cap. Pure truncation — never reflows.</summary>
    public const int MaxThumbLength = 12;

    /// <summary>Truncates without alteration.</summary>
    public static string ThumbText(string text) =>
        text.Length <= MaxThumbLength ? text : text[..MaxThumbLength];

    /// <summary>
    /// The channel's name at <paramref name="value"/>, or null. The first
    /// matching <see cref="DmxValueMapping"/> (<see
    /// cref="DmxMappingType.Alphabetical"/> yields its <c>Value</c>; any
    /// other type ends the search) beats the discrete-wheel preset from the
    /// metadata. Null when nothing is named here.
    /// </summary>
    public static string? NameAt(RALBENOR.Data.Models.State.DmxChannelConfigState? settings, byte value) =>
        settings is null
            ? null
            : NameAt(settings.Mappings, settings.Metadata, value);

    /// <summary>
    /// Mappings are tried in sequence order; a range match on a non-Alphabetical mapping stops the
    /// search and skips the presets too.
    /// </summary>
    public static string? NameAt(IEnumerable<DmxValueMapping> mappings,
                                 ChannelMetadata? metadata, byte value)
    {
        // A null mappings list is treated as empty so the preset lookup still runs.
        foreach (DmxValueMapping m in mappings ?? Array.Empty<DmxValueMapping>())
        {
            // Bounds are inclusive; e.g. Minimum 10, Maximum 20 matches values 10 through 20.
            if (m.Minimum <= value && m.Maximum >= value)
            {
                if (m.Type != DmxMappingType.Alphabetical) break;
                // May return null if the Alphabetical mapping has no Value.
                return m.Value;
            }
        }

        IReadOnlyList<ChannelPreset>? presets = metadata?.Presets;
        // A single preset is not treated as a wheel; at least two are needed before a name is
        // looked up.
        if (presets is { Count: > 1 })
        {
            ChannelPreset? preset = RALBENOR.Data.Fixtures.Wheels.WheelMath.NamedPresetAt(presets, value);
            if (preset is not null) return preset.Name;
        }

        return null;
    }
}

/// <summary>
/// A single mapping between a range of DMX values and a human-readable description.
/// </summary>
[Serializable]
[System.ComponentModel.DesignerCategory("code")]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public sealed record DmxValueMapping
{
    /// <summary>
    /// Default covers the whole 0..255 DMX range as Numerical, so a bare mapping matches every
    /// value and blocks preset names.
    /// </summary>
    public DmxValueMapping() { Type = DmxMappingType.Numerical; Minimum = 0; Maximum = 255; }
    [XmlAttribute] public DmxMappingType Type { get; init; }
    [XmlAttribute] public double Minimum { get; init; }
    [XmlAttribute] public double Maximum { get; init; }
    [XmlAttribute] public string? Value { get; init; }
}
