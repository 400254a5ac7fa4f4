using System.Drawing;

namespace RALBENOR.Avalonia.Views.Controls.ColorTools;

/// <summary>
/// A colour as hue (degrees, wrapped into 0-360), saturation and lightness (0-1), with an alpha
/// carried over unchanged.
/// </summary>
public readonly record struct HslColor(byte A, double H, double S, double L)
{
    public (double r, double g, double b) ToRgbNormalized()
    {
        var s = Math.Clamp(S, 0, 1);
        var l = Math.Clamp(L, 0, 1);
        var chroma = (1 - Math.Abs(2 * l - 1)) * s;
        return ColorMath.FromChroma(H, chroma, l - chroma / 2);
    }

    public Color ToRgbColor() => ColorMath.ToColor(A, ToRgbNormalized());
}

/// <summary>A colour as hue (degrees, wrapped into 0-360), saturation and value (0-1); opaque.</summary>
public readonly record struct HsvColor(double H, double S, double V)
{
    public (double r, double g, double b) ToRgbNormalized()
    {
        var v = Math.Clamp(V, 0, 1);
        var chroma = v * Math.Clamp(S, 0, 1);
        return ColorMath.FromChroma(H, chroma, v - chroma);
    }

    public Color ToRgbColor() => ColorMath.ToColor(255, ToRgbNormalized());
}

internal static class ColorMath
{
    /// <summary>The shared last step of HSL and HSV to RGB: place the chroma by hue sector, add the floor.</summary>
    public static (double r, double g, double b) FromChroma(double hue, double chroma, double floor)
    {
        var h = ((hue % 360) + 360) % 360 / 60;
        var x = chroma * (1 - Math.Abs(h % 2 - 1));
        var (r, g, b) = (int)h switch
        {
            0 => (chroma, x, 0d),
            1 => (x, chroma, 0d),
            2 => (0d, chroma, x),
            3 => (0d, x, chroma),
            4 => (x, 0d, chroma),
            _ => (chroma, 0d, x),
        };
        return (r + floor, g + floor, b + floor);
    }

    public static Color ToColor(byte alpha, (double r, double g, double b) rgb) =>
        Color.FromArgb(alpha, Channel(rgb.r), Channel(rgb.g), Channel(rgb.b));

    private static int Channel(double value) => (int)Math.Round(Math.Clamp(value, 0, 1) * 255);
}
