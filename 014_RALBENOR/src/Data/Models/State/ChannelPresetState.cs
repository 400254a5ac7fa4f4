/*
 * Holds a value-equal copy of a channel preset's fields with init-only setters, so a snapshot
 * cannot be changed after it is taken for Undo/Redo. Two conversion pairs feed it. FromPreset and
 * ToPreset copy every field one to one. FromDmxChannelPreset and ToDmxChannelPreset translate
 * between this record's nullable fields and the DMX preset's plain values. On the DMX side a zero,
 * a false HasPhysicalRange or a null mode master becomes null here, and null becomes zero again on
 * the way out.
 */
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Immutable snapshot of a <see cref="ChannelPreset"/> for Undo/Redo.
/// </summary>
public sealed record ChannelPresetState
{
    /// <summary>
    /// Defaults to an empty string rather than null, so an object initializer that omits Name still
    /// yields a non-null value.
    /// </summary>
    public string Name
    {
        get; init;
    } = string.Empty;
    public byte MinValue
    {
        get; init;
    }
    public byte MaxValue
    {
        get; init;
    }
    /// <summary>
    /// Null means no attribute. From a DMX preset any AttribId of zero or below becomes null, and
    /// ToDmxChannelPreset writes null back as 0, so an AttribId of -3 comes back as 0 after a round
    /// trip.
    /// </summary>
    public int? AttribId
    {
        get; init;
    }
    public ChannelFunctionCategory Category
    {
        get; init;
    }
    public string? ColorHex
    {
        get; init;
    }
    public string? SecondaryColorHex
    {
        get; init;
    }
    public string? WheelName
    {
        get; init;
    }
    /// <summary>
    /// Follows the same rule as AttribId: a DMX slot index of 0 or below is stored as null and
    /// restored as 0.
    /// </summary>
    public int? WheelSlotIndex
    {
        get; init;
    }
    /// <summary>
    /// Both physical bounds are null unless the DMX preset's HasPhysicalRange is true. On
    /// conversion back, each null becomes 0f.
    /// </summary>
    public float? PhysicalFrom
    {
        get; init;
    }
    public float? PhysicalTo
    {
        get; init;
    }
    public string? ModeMasterChannelId
    {
        get; init;
    }
    /// <summary>
    /// From a DMX preset, both mode bounds are kept only while ModeMasterChannelId is non-null, and
    /// null bounds go back to the DMX preset as 0.
    /// </summary>
    public byte? ModeFromDmx
    {
        get; init;
    }
    public byte? ModeToDmx
    {
        get; init;
    }

    /// <summary>
    /// Creates a state snapshot from an existing <see cref="ChannelPreset"/>.
    /// </summary>
    public static ChannelPresetState FromPreset(ChannelPreset preset) => new()
    {
        Name = preset.Name,
        MinValue = preset.MinValue,
        MaxValue = preset.MaxValue,
        AttribId = preset.AttribId,
        Category = preset.Category,
        ColorHex = preset.ColorHex,
        SecondaryColorHex = preset.SecondaryColorHex,
        WheelName = preset.WheelName,
        WheelSlotIndex = preset.WheelSlotIndex,
        PhysicalFrom = preset.PhysicalFrom,
        PhysicalTo = preset.PhysicalTo,
        ModeMasterChannelId = preset.ModeMasterChannelId,
        ModeFromDmx = preset.ModeFromDmx,
        ModeToDmx = preset.ModeToDmx,
    };

    /// <summary>
    /// Reconstructs a <see cref="ChannelPreset"/> from this state snapshot.
    /// </summary>
    public ChannelPreset ToPreset() => new()
    {
        Name = Name,
        MinValue = MinValue,
        MaxValue = MaxValue,
        AttribId = AttribId,
        Category = Category,
        ColorHex = ColorHex,
        SecondaryColorHex = SecondaryColorHex,
        WheelName = WheelName,
        WheelSlotIndex = WheelSlotIndex,
        PhysicalFrom = PhysicalFrom,
        PhysicalTo = PhysicalTo,
        ModeMasterChannelId = ModeMasterChannelId,
        ModeFromDmx = ModeFromDmx,
        ModeToDmx = ModeToDmx,
    };

    /// <summary>
    /// Creates a state snapshot from an existing <see cref="DmxChannelPreset"/>.
    /// </summary>
    /// <param name="preset">Source preset.</param>
    public static ChannelPresetState FromDmxChannelPreset(DmxChannelPreset preset) => new()
    {
        Name = preset.Name,
        MinValue = preset.MinValue,
        MaxValue = preset.MaxValue,
        AttribId = preset.AttribId > 0 ? preset.AttribId : null,
        Category = preset.Category,
        ColorHex = preset.ColorHex,
        SecondaryColorHex = preset.SecondaryColorHex,
        WheelName = preset.WheelName,
        WheelSlotIndex = preset.WheelSlotIndex > 0 ? preset.WheelSlotIndex : null,
        PhysicalFrom = preset.HasPhysicalRange ? preset.PhysicalFrom : null,
        PhysicalTo = preset.HasPhysicalRange ? preset.PhysicalTo : null,
        ModeMasterChannelId = preset.ModeMasterChannelId,
        ModeFromDmx = preset.ModeMasterChannelId != null ? preset.ModeFromDmx : null,
        ModeToDmx = preset.ModeMasterChannelId != null ? preset.ModeToDmx : null,
    };

    /// <summary>
    /// Creates a <see cref="DmxChannelPreset"/> from this state snapshot (inverse of FromDmxChannelPreset).
    /// </summary>
    public DmxChannelPreset ToDmxChannelPreset() => new()
    {
        Name = Name,
        MinValue = MinValue,
        MaxValue = MaxValue,
        AttribId = AttribId ?? 0,
        Category = Category,
        ColorHex = ColorHex,
        SecondaryColorHex = SecondaryColorHex,
        WheelName = WheelName,
        WheelSlotIndex = WheelSlotIndex ?? 0,
        PhysicalFrom = PhysicalFrom ?? 0f,
        PhysicalTo = PhysicalTo ?? 0f,
        ModeMasterChannelId = ModeMasterChannelId,
        ModeFromDmx = ModeFromDmx ?? 0,
        ModeToDmx = ModeToDmx ?? 0,
    };
}
