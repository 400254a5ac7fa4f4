namespace RALBENOR.GDTF.Values;

/// <summary>
/// Represents a DMX value with optional resolution.
/// Supports 1- to 4-byte DMX values.
/// </summary>
/// <param name="Value">The DMX value.</param>
/// <param name="Resolution">The resolution in bytes (1 to 4).</param>
public readonly record struct DmxValue(long Value, int Resolution = 1)
{
    /// <summary>
    /// Gets the 8-bit value (for 16-bit DMX, this is the high byte).
    /// </summary>
    public int To8Bit => (int)(Resolution switch
    {
        1 => Value,
        2 => Value / 256,
        3 => Value / 65536,
        4 => Value / 16777216,
        _ => Value,
    });

    /// <summary>
    /// Gets the 16-bit value (for 8-bit DMX, this is the value scaled up).
    /// </summary>
    public int To16Bit => (int)(Resolution switch
    {
        1 => Value * 256,
        2 => Value,
        3 => Value / 256,
        4 => Value / 65536,
        _ => Value,
    });

    /// <summary>
    /// Gets the normalized value (0.0 to 1.0).
    /// </summary>
    public float ToNormalized => Resolution switch
    {
        1 => Value / 255.0f,
        2 => Value / 65535.0f,
        3 => Value / 16777215.0f,
        4 => Value / 4294967295.0f,
        _ => Value / 255.0f,
    };

    /// <summary>
    /// Parses a DMX value from GDTF format (e.g., "255/1" or "65535/2").
    /// </summary>
    /// <param name="value">String in format "value/resolution".</param>
    /// <returns>A new <see cref="DmxValue"/> instance.</returns>
    public static DmxValue Parse(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        // Only the first slash splits the text. In "1/1/2" the resolution text is "1/2", which
        // does not parse. Example: "32768/2" gives Value 32768 and Resolution 2, so To8Bit is 128
        // and ToNormalized is about 0.5.
        var slashIndex = value.IndexOf('/');
        // With no slash the resolution defaults to 1 byte, so "255" equals "255/1".
        if (slashIndex < 0)
        {
            // No resolution specified, assume 1 byte
            return new DmxValue(long.Parse(value));
        }

        var valueSpan = value.AsSpan(0, slashIndex);
        // Resolution is not range-checked. Values outside 1–4 are kept, and the conversion
        // properties then treat them like 1 byte.
        var resolutionSpan = value.AsSpan(slashIndex + 1);

        return new DmxValue(
            long.Parse(valueSpan),
            int.Parse(resolutionSpan)
        );
    }

    /// <summary>
    /// Attempts to parse a DMX value from GDTF format.
    /// </summary>
    /// <param name="value">String in format "value/resolution".</param>
    /// <param name="result">The parsed DMX value if successful.</param>
    /// <returns>True if parsing succeeded, false otherwise.</returns>
    public static bool TryParse(string? value, out DmxValue result)
    {
        result = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var slashIndex = value.IndexOf('/');
        if (slashIndex < 0)
        {
            if (long.TryParse(value, out var simpleValue))
            {
                result = new DmxValue(simpleValue);
                return true;
            }
            return false;
        }

        var valueSpan = value.AsSpan(0, slashIndex);
        var resolutionSpan = value.AsSpan(slashIndex + 1);

        if (long.TryParse(valueSpan, out var val) &&
            int.TryParse(resolutionSpan, out var res))
        {
            // This follows the same split rule as Parse. On failure, result is default, which has
            // Resolution 0 rather than the constructor default of 1.
            result = new DmxValue(val, res);
            return true;
        }

        return false;
    }

    /// <inheritdoc/>
    public override string ToString() => $"{Value}/{Resolution}";
}
