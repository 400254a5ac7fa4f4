namespace RALBENOR.GDTF.Values;

/// <summary>
/// Represents a GDTF version number (major.minor).
/// </summary>
/// <param name="Major">The major version number.</param>
/// <param name="Minor">The minor version number.</param>
public readonly record struct GdtfVersion(int Major, int Minor) : IComparable<GdtfVersion>
{
    /// <summary>
    /// Parses a version string in the format "major.minor".
    /// </summary>
    /// <param name="value">The version string to parse.</param>
    /// <returns>A new <see cref="GdtfVersion"/> instance.</returns>
    public static GdtfVersion Parse(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        // Only the first dot splits the text, so "1.2.3" fails because "2.3" is not an integer.
        var dotIndex = value.IndexOf('.');
        // A bare major number such as "1" is read as 1.0.
        if (dotIndex < 0)
        {
            // No minor version, assume 0
            return new GdtfVersion(int.Parse(value), 0);
        }

        var majorSpan = value.AsSpan(0, dotIndex);
        var minorSpan = value.AsSpan(dotIndex + 1);

        return new GdtfVersion(
            int.Parse(majorSpan),
            int.Parse(minorSpan)
        );
    }

    /// <summary>
    /// Attempts to parse a version string.
    /// </summary>
    /// <param name="value">The version string to parse.</param>
    /// <param name="result">The parsed version if successful.</param>
    /// <returns>True if parsing succeeded, false otherwise.</returns>
    public static bool TryParse(string? value, out GdtfVersion result)
    {
        // On failure result is 0.0, which compares below V1_0.
        result = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var dotIndex = value.IndexOf('.');
        if (dotIndex < 0)
        {
            if (int.TryParse(value, out var major))
            {
                result = new GdtfVersion(major, 0);
                return true;
            }
            return false;
        }

        var majorSpan = value.AsSpan(0, dotIndex);
        var minorSpan = value.AsSpan(dotIndex + 1);

        // Both parts must parse. "1." and ".2" return false because an empty span is not an
        // integer.
        if (int.TryParse(majorSpan, out var maj) &&
            int.TryParse(minorSpan, out var min))
        {
            result = new GdtfVersion(maj, min);
            return true;
        }

        return false;
    }

    /// <inheritdoc/>
    public int CompareTo(GdtfVersion other)
    {
        // Major decides and minor only breaks ties, compared as numbers. So 1.10 is greater than
        // 1.2, and "1.02" equals "1.2".
        var result = Major.CompareTo(other.Major);
        return result != 0 ? result : Minor.CompareTo(other.Minor);
    }

    /// <summary>
    /// Gets the version 1.0.
    /// </summary>
    public static GdtfVersion V1_0 { get; } = new(1, 0);

    /// <summary>
    /// Gets the version 1.1.
    /// </summary>
    public static GdtfVersion V1_1 { get; } = new(1, 1);

    /// <summary>
    /// Gets the version 1.2.
    /// </summary>
    public static GdtfVersion V1_2 { get; } = new(1, 2);

    /// <summary>
    /// Determines whether the specified version is less than another.
    /// </summary>
    /// <param name="left">The first version.</param>
    /// <param name="right">The second version.</param>
    /// <returns>True if the first version is less than the second; otherwise, false.</returns>
    public static bool operator <(GdtfVersion left, GdtfVersion right) => left.CompareTo(right) < 0;

    /// <summary>
    /// Determines whether the specified version is greater than another.
    /// </summary>
    /// <param name="left">The first version.</param>
    /// <param name="right">The second version.</param>
    /// <returns>True if the first version is greater than the second; otherwise, false.</returns>
    public static bool operator >(GdtfVersion left, GdtfVersion right) => left.CompareTo(right) > 0;

    /// <summary>
    /// Determines whether the specified version is less than or equal to another.
    /// </summary>
    /// <param name="left">The first version.</param>
    /// <param name="right">The second version.</param>
    /// <returns>True if the first version is less than or equal to the second; otherwise, false.</returns>
    public static bool operator <=(GdtfVersion left, GdtfVersion right) => left.CompareTo(right) <= 0;

    /// <summary>
    /// Determines whether the specified version is greater than or equal to another.
    /// </summary>
    /// <param name="left">The first version.</param>
    /// <param name="right">The second version.</param>
    /// <returns>True if the first version is greater than or equal to the second; otherwise, false.</returns>
    public static bool operator >=(GdtfVersion left, GdtfVersion right) => left.CompareTo(right) >= 0;

    /// <inheritdoc/>
    public override string ToString() => $"{Major}.{Minor}";
}
