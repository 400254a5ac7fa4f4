/*
 * Carries a channel preset in a flat, attribute-only XML shape and converts it both ways with
 * ChannelPreset. FromPreset writes each absent optional value as zero, and ToPreset turns those
 * zeros back into null, so zero marks "unset" in the XML form.
 */
using System.Xml.Serialization;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// A single channel preset (fixed color / gobo / prism / speed value),
/// stored as XML attributes and converted to and from <see cref="ChannelPreset"/>.
/// </summary>
[Serializable]
[System.ComponentModel.DesignerCategory("code")]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public sealed record DmxChannelPreset
{
    /// <summary>
    /// Starts empty, so Name stays empty rather than null when the XML has no Name attribute.
    /// </summary>
    private readonly string _name = string.Empty;

    [XmlAttribute] public string Name { get => _name; init => _name = value; }
    [XmlAttribute] public byte MinValue { get; init; }
    [XmlAttribute] public byte MaxValue { get; init; }
    [XmlAttribute] public int AttribId { get; init; }
    [XmlAttribute] public ChannelFunctionCategory Category { get; init; }
    [XmlAttribute] public string? ColorHex { get; set; }
    [XmlAttribute] public string? SecondaryColorHex { get; set; }
    [XmlAttribute] public string? WheelName { get; set; }
    [XmlAttribute] public int WheelSlotIndex { get; set; }
    [XmlAttribute] public float PhysicalFrom { get; set; }
    [XmlAttribute] public float PhysicalTo { get; set; }
    /// <summary>
    /// Gates ModeFromDmx and ModeToDmx: when this is null, ToPreset sets both bytes to null
    /// whatever they hold.
    /// </summary>
    [XmlAttribute] public string? ModeMasterChannelId { get; set; }
    [XmlAttribute] public byte ModeFromDmx { get; set; }
    [XmlAttribute] public byte ModeToDmx { get; set; }

    /// <summary>True when a wheel is named or either physical bound is non-zero.</summary>
    [XmlIgnore]
    public bool HasPhysicalRange => WheelName is not null ||
                                    PhysicalFrom != 0f || PhysicalTo != 0f;

    public DmxChannelPreset() { }

    /// <summary>
    /// Unset optional fields become zero here; for example, a null WheelSlotIndex is written as 0
    /// and a null PhysicalFrom as 0f.
    /// </summary>
    public static DmxChannelPreset FromPreset(ChannelPreset preset) => new()
    {
        Name = preset.Name,
        MinValue = preset.MinValue,
        MaxValue = preset.MaxValue,
        AttribId = preset.AttribId ?? 0,
        Category = preset.Category,
        ColorHex = preset.ColorHex,
        SecondaryColorHex = preset.SecondaryColorHex,
        WheelName = preset.WheelName,
        WheelSlotIndex = preset.WheelSlotIndex ?? 0,
        PhysicalFrom = preset.PhysicalFrom ?? 0f,
        PhysicalTo = preset.PhysicalTo ?? 0f,
        ModeMasterChannelId = preset.ModeMasterChannelId,
        ModeFromDmx = preset.ModeFromDmx ?? 0,
        ModeToDmx = preset.ModeToDmx ?? 0,
    };

    /// <summary>
    /// Reverses FromPreset. An AttribId or WheelSlotIndex of 0 or below reads back as null. Both
    /// physical bounds stay null unless HasPhysicalRange holds, so a range of 0 to 0 with no wheel
    /// name gives null bounds.
    /// </summary>
    public ChannelPreset ToPreset() => new()
    {
        Name = Name,
        MinValue = MinValue,
        MaxValue = MaxValue,
        AttribId = AttribId > 0 ? AttribId : null,
        Category = Category,
        ColorHex = ColorHex,
        SecondaryColorHex = SecondaryColorHex,
        WheelName = WheelName,
        WheelSlotIndex = WheelSlotIndex > 0 ? WheelSlotIndex : null,
        PhysicalFrom = HasPhysicalRange ? PhysicalFrom : null,
        PhysicalTo = HasPhysicalRange ? PhysicalTo : null,
        ModeMasterChannelId = ModeMasterChannelId,
        ModeFromDmx = ModeMasterChannelId is not null ? ModeFromDmx : null,
        ModeToDmx = ModeMasterChannelId is not null ? ModeToDmx : null,
    };
}
