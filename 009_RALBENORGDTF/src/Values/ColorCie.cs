using System.Globalization;

namespace RALBENOR.GDTF.Values;

/// <summary>
/// Represents a color in CIE xyY color space.
/// </summary>
/// <param name="X">The CIE x coordinate (0-1).</param>
/// <param name="Y">The CIE y coordinate (0-1).</param>
/// <param name="Luminance">The luminance value.</param>
public readonly record struct ColorCie(float X, float Y, float Luminance)
{
    /// <summary>
    /// Parses a color from GDTF XYZ format (x,y,luminance).
    /// </summary>
    /// <param name="value">String in format "x,y,luminance".</param>
    /// <returns>A new <see cref="ColorCie"/> instance.</returns>
    public static ColorCie Parse(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        // Exactly three comma-separated parts are required. The invariant culture fixes '.' as the
        // decimal separator, so "0,3127" style numbers cannot appear inside a part.
        var parts = value.Split(',');
        if (parts.Length != 3)
        {
            throw new FormatException($"Invalid CIE color format: {value}");
        }

        var x = float.Parse(parts[0], CultureInfo.InvariantCulture);
        var y = float.Parse(parts[1], CultureInfo.InvariantCulture);
        var lum = float.Parse(parts[2], CultureInfo.InvariantCulture);

        return new ColorCie(x, y, lum);
    }

    /// <summary>
    /// Attempts to parse a color from GDTF XYZ format.
    /// </summary>
    /// <param name="value">String in format "x,y,luminance".</param>
    /// <param name="result">The parsed color if successful.</param>
    /// <returns>True if parsing succeeded, false otherwise.</returns>
    public static bool TryParse(string? value, out ColorCie result)
    {
        result = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var parts = value.Split(',');
        if (parts.Length != 3)
        {
            return false;
        }

        // If any part fails to parse, the method returns false and result stays default (0,0,0).
        if (float.TryParse(parts[0], CultureInfo.InvariantCulture, out var x) &&
            float.TryParse(parts[1], CultureInfo.InvariantCulture, out var y) &&
            float.TryParse(parts[2], CultureInfo.InvariantCulture, out var lum))
        {
            result = new ColorCie(x, y, lum);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Converts this CIE color to approximate RGB values (0-255).
    /// </summary>
    /// <returns>A tuple containing the R, G, B values.</returns>
    public (byte R, byte G, byte B) ToRgb()
    {
        // Simplified CIE xyY to RGB conversion
        // This is an approximation - for accurate conversion, use a proper color library
        var y = Luminance / 100.0f;
        // Converts xyY to XYZ with X = x/y·Y and Z = (1−x−y)/y·Y. Luminance is read on a 0–100
        // scale, so 100 maps to Y = 1. Example: x=0.3127, y=0.3290, lum 100 gives X≈0.950 and
        // Z≈1.089, which comes out near (255,255,255).
        var x = X / Y * y;
        var z = (1 - X - Y) / Y * y;

        // This is the linear sRGB matrix. Colors outside the sRGB gamut give channels below 0 or
        // above 1, which the final clamp absorbs.
        var r = (x * 3.2406f + y * -1.5372f + z * -0.4986f);
        var g = (x * -0.9689f + y * 1.8758f + z * 0.0415f);
        var b = (x * 0.0557f + y * -0.2040f + z * 1.0570f);

        // Gamma correction
        r = r <= 0.0031308f ? 12.92f * r : 1.055f * MathF.Pow(r, 1 / 2.4f) - 0.055f;
        g = g <= 0.0031308f ? 12.92f * g : 1.055f * MathF.Pow(g, 1 / 2.4f) - 0.055f;
        b = b <= 0.0031308f ? 12.92f * b : 1.055f * MathF.Pow(b, 1 / 2.4f) - 0.055f;

        // Each channel is truncated toward zero and then clamped, so 0.999 becomes 254 and
        // negative channels become 0.
        return (
            (byte)Math.Clamp((int)(r * 255), 0, 255),
            (byte)Math.Clamp((int)(g * 255), 0, 255),
            (byte)Math.Clamp((int)(b * 255), 0, 255)
        );
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"{X.ToString("F6", CultureInfo.InvariantCulture)},{Y.ToString("F6", CultureInfo.InvariantCulture)},{Luminance.ToString("F6", CultureInfo.InvariantCulture)}";
}
