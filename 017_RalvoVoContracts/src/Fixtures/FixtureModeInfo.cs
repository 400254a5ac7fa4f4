/*
 * Immutable records describe one fixture mode as a tree: a mode lists channel entries, each entry
 * may carry wheel slots and functions, and each function may carry named DMX presets. Required
 * members must be set in the object initializer, while the lists are nullable, so absent data
 * stays null rather than empty.
 */
using System.Collections.Generic;

namespace RalvoVo.Contracts.Fixtures;

public sealed record FixtureModeInfo
{
    public required string Name { get; init; }
    public required int ChannelCount { get; init; }
    public List<ChannelMapEntry>? Channels { get; init; }
}

public sealed record ChannelMapEntry
{
    /// <summary>
    /// Offset is held as text, not as a number.
    /// </summary>
    public required string Offset { get; init; }
    public required string Name { get; init; }
    public required string ChannelType { get; init; }
    public List<WheelSlotInfo>? WheelSlots { get; init; }
    public List<ChannelFunctionInfo>? Functions { get; init; }
    public int? DefaultValue { get; init; }
}

public sealed record ChannelFunctionInfo
{
    public required string Name { get; init; }
    public required int DmxFrom { get; init; }
    /// <summary>
    /// DmxTo is optional, so a function can give only its starting DMX value.
    /// </summary>
    public int? DmxTo { get; init; }
    public List<ChannelPresetInfo>? Presets { get; init; }
}

public sealed record ChannelPresetInfo
{
    public required string Name { get; init; }
    public required int Dmx { get; init; }
}

public sealed record WheelSlotInfo
{
    public required string Name { get; init; }
    public string? ColorHex { get; init; }
    public string? ImageBase64 { get; init; }
}
