using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RALBENOR.Data.Fixtures.Gdtf;

/// <summary>
/// One DMX mode of the fixture; ChannelCount is stored as given and is not checked against
/// Channels.Count.
/// </summary>
public sealed record GdtfModeDefinition 
{
	public required string Name { get; init; }
	public required int ChannelCount { get; init; }
	public required List<GdtfChannelDefinition> Channels { get; init; }
}

public sealed record GdtfChannelDefinition
{
	public required string Name { get; init; }
	public required ChannelType ChannelType { get; init; }
	public required int DmxSlotIndex { get; init; }
	public required byte DefaultValue { get; init; }
	/// <summary>
	/// A 16-bit value spans a coarse and a fine channel; PairedSlotIndex can hold the slot of the
	/// other half.
	/// </summary>
	public required bool Is16BitCoarse { get; init; }
	public required bool Is16BitFine { get; init; }
	public int? PairedSlotIndex { get; init; }
	/// <summary>
	/// Defaults to an empty list, so Presets is empty rather than failing when no groups are set.
	/// </summary>
	public List<GdtfChannelFunctionGroup> FunctionGroups { get; init; } = [];

	/// <summary>
	/// Flat preset list derived from all FunctionGroups. Kept as a separate
	/// [JsonIgnore] property so consumers can still use it
	/// without re-walking the tree.
	/// </summary>
	[JsonIgnore]
	public List<ChannelPreset> Presets =>
		[.. this.FunctionGroups.SelectMany(g => g.Presets)];

	/// <summary>
	/// For NodePosition channels only: 0-based instance number.
	/// </summary>
	public int? InstanceNumber { get; init; }

	/// <summary>
	/// GDTF AttributeName of the channel.
	/// </summary>
	public required string GdtfAttributeName { get; init; }

	/// <summary>
	/// Optional DMX channel identifier.
	/// </summary>
	public string? DmxChannelId { get; init; }
}
