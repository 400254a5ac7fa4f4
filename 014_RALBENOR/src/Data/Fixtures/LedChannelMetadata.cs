using System.Diagnostics.CodeAnalysis;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Per-channel metadata for an LED-style fixture element.
/// </summary>
public sealed record LedChannelMetadata
{
    /// <summary>Display name of the channel (e.g. "Red", "White", "Dimmer").</summary>
    public required string Name { get; init; }

    /// <summary>The channel function classification.</summary>
    public required ChannelType Function { get; init; }

    /// <summary>Default value when the channel is unset (typically 0).</summary>
    public byte DefaultValue { get; init; }

    /// <summary>Minimum valid channel value (default 0).</summary>
    public byte MinValue { get; init; }

    /// <summary>Maximum valid channel value (default 255).</summary>
    public byte MaxValue { get; init; } = 255;

    // Predefined metadata for standard LED channel types
    /// <summary>Red LED channel metadata (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata Red = new()
    {
        Name = "Red",
        Function = ChannelType.Red,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>Green LED channel metadata (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata Green = new()
    {
        Name = "Green",
        Function = ChannelType.Green,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>Blue LED channel metadata (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata Blue = new()
    {
        Name = "Blue",
        Function = ChannelType.Blue,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>White LED channel metadata (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata White = new()
    {
        Name = "White",
        Function = ChannelType.White,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>Amber LED channel metadata (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata Amber = new()
    {
        Name = "Amber",
        Function = ChannelType.Amber,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>UV LED channel metadata (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata UV = new()
    {
        Name = "UV",
        Function = ChannelType.Uv,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>Dimmer channel metadata (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata Dimmer = new()
    {
        Name = "Dimmer",
        Function = ChannelType.Dimmer,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    // Fine variants for 16-bit color
    /// <summary>Red Fine channel metadata for 16-bit color (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata RedFine = new()
    {
        Name = "Red Fine",
        Function = ChannelType.RedFine,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>Green Fine channel metadata for 16-bit color (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata GreenFine = new()
    {
        Name = "Green Fine",
        Function = ChannelType.GreenFine,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>Blue Fine channel metadata for 16-bit color (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata BlueFine = new()
    {
        Name = "Blue Fine",
        Function = ChannelType.BlueFine,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>White Fine channel metadata for 16-bit color (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata WhiteFine = new()
    {
        Name = "White Fine",
        Function = ChannelType.WhiteFine,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>Amber Fine channel metadata for 16-bit color (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata AmberFine = new()
    {
        Name = "Amber Fine",
        Function = ChannelType.AmberFine,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>UV Fine channel metadata for 16-bit color (8-bit, range 0-255).</summary>
    public static readonly LedChannelMetadata UVFine = new()
    {
        Name = "UV Fine",
        Function = ChannelType.UvFine,
        DefaultValue = 0,
        MinValue = 0,
        MaxValue = 255
    };

    /// <summary>Whether this channel is a color channel.</summary>
    public bool IsColorChannel => Function.IsColorChannel();

    /// <summary>Whether this channel is a fine variant (16-bit).</summary>
    public bool IsFineChannel => Function.IsFineVariant();

    /// <summary>Returns the fine variant metadata for a color primary, or <c>null</c> otherwise.</summary>
    public LedChannelMetadata? FineVariant => Function switch
    {
        ChannelType.Red => RedFine,
        ChannelType.Green => GreenFine,
        ChannelType.Blue => BlueFine,
        ChannelType.White => WhiteFine,
        ChannelType.Amber => AmberFine,
        ChannelType.Uv => UVFine,
        _ => null
    };
}
