using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures.Gdtf;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Metadata for a fixture channel.
/// </summary>
public sealed record ChannelMetadata
{
    /// <summary>Display name of the channel.</summary>
    public required string Name { get; init; }

    /// <summary>Semantic channel type.</summary>
    public required ChannelType ChannelType { get; init; }

    /// <summary>Derived category for UI filtering and display.</summary>
    public AttributeCategory Category => ChannelType.GetCategory();

    /// <summary>TalvoliaChannel id (for reverse lookup).</summary>
    public int? TalvoliaChannelId { get; init; }

    /// <summary>TalvoliaType id (for reverse lookup).</summary>
    public int? TalvoliaTypeId { get; init; }

    /// <summary>TalvoliaType name.</summary>
    public string? TalvoliaTypeName { get; init; }

    /// <summary>Attribute id of the channel.</summary>
    public int? AttribId { get; init; }

    /// <summary>Default DMX value.</summary>
    public byte DefaultValue { get; init; }

    /// <summary>True if this channel is the coarse (8-bit) component of a 16-bit pair.</summary>
    public bool Is16BitCoarse { get; init; }

    /// <summary>True if this channel is the fine (8-bit) component of a 16-bit pair.</summary>
    public bool Is16BitFine { get; init; }

    /// <summary>True if this channel is part of a 16-bit pair.</summary>
    public bool Is16Bit => Is16BitCoarse || Is16BitFine;

    /// <summary>Channel id of the paired channel, if 16-bit.</summary>
    public int? PairedChannelId { get; init; }

    /// <summary>
    /// Named preset values for this channel.
    /// </summary>
    public IReadOnlyList<ChannelPreset> Presets { get; init; } = [];

    /// <summary>
    /// GDTF ModeMaster function groups of this channel.
    /// </summary>
    public IReadOnlyList<GdtfChannelFunctionGroup> FunctionGroups { get; init; } = [];

    /// <summary>
    /// The presets that apply at the given master DMX value: those of the first function
    /// group active for it, else <see cref="Presets"/>.
    /// </summary>
    public IReadOnlyList<ChannelPreset> GetActivePresets(byte masterDmxValue)
        => FunctionGroups?.FirstOrDefault(g => g.IsActiveForMasterValue(masterDmxValue))?.Presets
           ?? Presets;

    /// <summary>
    /// True only when at least one function group reports a mode master; a null or empty
    /// FunctionGroups list gives false, because the null-conditional result is compared with true.
    /// </summary>
    public bool HasModeMaster => FunctionGroups?.Any(g => g.HasModeMaster) == true;

    /// <summary>True if this channel has named presets.</summary>
    public bool HasPresets => Presets.Count > 0;

    /// <summary>True if this channel has more than one preset (discrete values shown as buttons).</summary>
    public bool HasDiscretePresets => Presets.Count > 1;

    /// <summary>
    /// DMX channel id of the channel.
    /// </summary>
    public string? DmxChannelId { get; init; }
}
