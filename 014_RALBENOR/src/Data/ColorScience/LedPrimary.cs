using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.ColorScience;

/// <summary>
///     Represents a single LED primary emitter in the CIE 1931 color space.
///     Defines the 2-degree observer chromaticity coordinates (X, Y, Z) for its dominant wavelength.
/// </summary>
public sealed class LedPrimary
{
    /// <summary>
    /// Private constructor: only the static primaries below exist, so reference identity per
    /// channel type holds.
    /// </summary>
    private LedPrimary(ChannelType channelType, double x, double y, double z)
    {
        ChannelType = channelType;
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>
    ///     The DMX channel type this primary maps to.
    /// </summary>
    public ChannelType ChannelType { get; }

    /// <summary>
    ///     CIE 1931 2-degree observer X tristimulus coordinate.
    ///     Normalized such that Y = 1.0 for reference white (D65).
    /// </summary>
    public double X { get; }

    /// <summary>
    ///     CIE 1931 2-degree observer Y tristimulus coordinate (luminance).
    /// </summary>
    public double Y { get; }

    /// <summary>
    ///     CIE 1931 2-degree observer Z tristimulus coordinate.
    ///     Normalized such that Y = 1.0 for reference white (D65).
    /// </summary>
    public double Z { get; }

    /// <summary>
    ///     Whether this channel type is visible to the human eye.
    ///     UV is considered invisible and is excluded from color mixing.
    /// </summary>
    public bool IsVisible => ChannelType != ChannelType.Uv;

    // ======================== Emitter Definitions (CIE 1931 2-degree) ========================
    // These coordinates are calibrated against sRGB primaries.

    /// <summary>RGB Red primary (IEC 61966-2-1 sRGB standard).</summary>
    public static readonly LedPrimary Red = new(ChannelType.Red, 0.4100, 0.2100, 0.0200);

    /// <summary>RGB Green primary (IEC 61966-2-1 sRGB standard).</summary>
    public static readonly LedPrimary Green = new(ChannelType.Green, 0.3600, 0.7100, 0.1200);

    /// <summary>RGB Blue primary (IEC 61966-2-1 sRGB standard).</summary>
    public static readonly LedPrimary Blue = new(ChannelType.Blue, 0.1800, 0.0700, 0.9500);

    /// <summary>RGBW White channel (approximately the D65 white point).</summary>
    public static readonly LedPrimary White = new(ChannelType.White, 0.9500, 1.0000, 1.0900);

    /// <summary>RGBWA Amber channel (590nm dominant).</summary>
    public static readonly LedPrimary Amber = new(ChannelType.Amber, 0.5400, 0.4200, 0.0500);

    /// <summary>RGBWA Mint channel (505nm dominant, blue-green).</summary>
    public static readonly LedPrimary Mint = new(ChannelType.Mint, 0.2600, 0.5000, 0.3500);

    /// <summary>RGBWA UV channel (365nm dominant). Mixed indirectly; not visible in common color renderings.</summary>
    public static readonly LedPrimary Uv = new(ChannelType.Uv, 0.1700, 0.0100, 0.1000);

    /// <summary>CMY Cyan primary (complementary to Red, approximately inverse).</summary>
    public static readonly LedPrimary Cyan = new(ChannelType.Cyan, 0.2300, 0.3600, 0.8500);

    /// <summary>CMY Magenta primary (complementary to Green, approximately inverse).</summary>
    public static readonly LedPrimary Magenta = new(ChannelType.Magenta, 0.3800, 0.1600, 0.6000);

    /// <summary>CMY Yellow primary (complementary to Blue, approximately inverse).</summary>
    public static readonly LedPrimary Yellow = new(ChannelType.Yellow, 0.5000, 0.5200, 0.0800);

    /// <summary>RGBAL Lime primary (blend of Green and Amber).</summary>
    public static readonly LedPrimary Lime = new(ChannelType.Lime, 0.3200, 0.6000, 0.1000);

    /// <summary>
    ///     Gets the standard LED primary for the specified <see cref="ChannelType" />,
    ///     or <c>null</c> if the channel type does not contribute directly to mixed light.
    /// </summary>
    public static LedPrimary? FromChannelType(ChannelType channelType)
    {
        // Any channel type not listed, such as Cto or Ctb, maps to null.
        return channelType switch
        {
            ChannelType.Red => Red,
            ChannelType.Green => Green,
            ChannelType.Blue => Blue,
            ChannelType.White => White,
            ChannelType.Amber => Amber,
            ChannelType.Mint => Mint,
            ChannelType.Uv => Uv,
            ChannelType.Cyan => Cyan,
            ChannelType.Magenta => Magenta,
            ChannelType.Yellow => Yellow,
            ChannelType.Lime => Lime,
            _ => null
        };
    }
}
