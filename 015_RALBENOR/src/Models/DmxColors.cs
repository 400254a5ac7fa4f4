namespace RALBENOR.Models;

/// <summary>
/// Colours of the DMX test patterns, one byte per channel in R, G, B, W order. A pattern copies
/// the first PixelSize bytes of a colour into each pixel, so an RGB pixel ignores the W byte.
/// </summary>
public static class DmxColors
{
    public static readonly byte[] Red = [255, 0, 0, 0];
    public static readonly byte[] Green = [0, 255, 0, 0];
    public static readonly byte[] Blue = [0, 0, 255, 0];
    public static readonly byte[] White = [255, 255, 255, 255];
    public static readonly byte[] Black = [0, 0, 0, 0];
    public static readonly byte[] Cyan = [0, 255, 255, 0];
    public static readonly byte[] Magenta = [255, 0, 255, 0];
    public static readonly byte[] Yellow = [255, 255, 0, 0];
    public static readonly byte[] Pink = [255, 64, 128, 0];
    public static readonly byte[] Orange = [255, 128, 0, 0];

    /// <summary>Red, orange, yellow, green, blue, indigo, violet as consecutive RGB pixels.</summary>
    public static readonly byte[] RainbowRgb =
    [
        255, 0, 0,
        255, 128, 0,
        255, 255, 0,
        0, 255, 0,
        0, 0, 255,
        75, 0, 130,
        148, 0, 211,
    ];

    /// <summary>The same rainbow as consecutive RGBW pixels, the W channel off.</summary>
    public static readonly byte[] RainbowRgbw =
    [
        255, 0, 0, 0,
        255, 128, 0, 0,
        255, 255, 0, 0,
        0, 255, 0, 0,
        0, 0, 255, 0,
        75, 0, 130, 0,
        148, 0, 211, 0,
    ];
}
