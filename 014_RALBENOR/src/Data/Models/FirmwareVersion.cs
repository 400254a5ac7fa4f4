/*
 * Orders two-part firmware versions by major, then minor, and builds the relational operators on
 * that ordering.
 */
namespace RALBENOR.Data.Models;

/// <summary>
/// A two-part firmware version, comparable to another version. Displayed as
/// "v{Major}.{Minor}", e.g. v2.1.
/// </summary>
public readonly record struct FirmwareVersion(int Major, int Minor)
    : IComparable<FirmwareVersion>
{
    /// <summary>
    /// Minor decides only when the majors match, so 1.9 sorts below 2.0, and because the parts are
    /// integers, 2.10 sorts above 2.9.
    /// </summary>
    public int CompareTo(FirmwareVersion other) {
        int cmp = Major.CompareTo(other.Major);
        return cmp != 0 ? cmp : Minor.CompareTo(other.Minor);
    }

    /// <summary>
    /// Equality comes from the record struct itself; these operators add only ordering.
    /// </summary>
    public static bool operator >(FirmwareVersion left, FirmwareVersion right) => left.CompareTo(right) > 0;
    public static bool operator <(FirmwareVersion left, FirmwareVersion right) => left.CompareTo(right) < 0;
    public static bool operator >=(FirmwareVersion left, FirmwareVersion right) => left.CompareTo(right) >= 0;
    public static bool operator <=(FirmwareVersion left, FirmwareVersion right) => left.CompareTo(right) <= 0;

    public override string ToString() => $"v{Major}.{Minor}";
}
