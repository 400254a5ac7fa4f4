using System.Text;
using System.Text.RegularExpressions;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// A restore waiting to be applied to a unit: the backup file, the backup it holds, what checking it found,
/// and a description of any damage.
/// </summary>
public sealed record DinPixiePendingRestore(
    string Path, DinPixieUnitBackup Backup, DinPixieDataCheck Check, string Damage)
{
    /// <summary>True when the backup could not be checked.</summary>
    public bool CouldNotCheck { get; init; }
}

/// <summary>
/// A DIN Pixie's firmware version, as read from the footer of a firmware image.
/// </summary>
public readonly record struct DinPixieFirmwareVersion(byte Major, byte Minor, byte Beta)
{
    /// <summary>
    /// Matched right to left, so the last version text in the footer wins; the beta group is
    /// optional and needs "com" before it.
    /// </summary>
    private static readonly Regex d = new(
        @"Read\s+UP_Ver\s+(\d+)\s+Minor\s+(\d+)(?:com\s+(\d+)\s+Beta)?", RegexOptions.Compiled | RegexOptions.RightToLeft | RegexOptions.IgnoreCase);

    /// <summary>The lowest major version of the V2 family.</summary>
    public const byte V2MinMajor = 3;

    /// <summary>True for the V2 family.</summary>
    public bool IsV2
        => Major >= V2MinMajor;

    /// <summary>
    /// A zero beta is left out, so 2.5.0 prints as "2.5" and 2.5.3 as "2.5.3".
    /// </summary>
    public override string ToString()
        => Beta is not 0 ? $"{Major}.{Minor}.{Beta}" : $"{Major}.{Minor}";

    /// <summary>
    /// Reads the version from a firmware footer, with the beta number taken as zero when it is absent.
    /// </summary>
    public static bool TryParseFooter(ReadOnlySpan<byte> footer, out DinPixieFirmwareVersion version)
    {
        // The out value stays default on every failed path.
        version = default;

        // The footer text stops at the first zero byte or lowercase 'p'; with neither present the
        // whole footer is read.
        int end = footer.IndexOfAny((byte)0, (byte)'p');
        ReadOnlySpan<byte> u = end < 0 ? footer : footer[..end];
        if (u.IsEmpty)
        {
            return false;
        }

        // Hyphens are dropped before matching, so a footer written as "Read-UP_Ver" still matches
        // the pattern.
        string text = Encoding.ASCII.GetString(u).Replace("-", string.Empty);
        Match match = d.Match(text);
        // Numbers above 255 fail here, since each part is stored as a byte.
        if (!match.Success
            || !byte.TryParse(match.Groups[1].ValueSpan, out byte major)
            || !byte.TryParse(match.Groups[2].ValueSpan, out byte minor))
        {
            return false;
        }

        byte beta = 0;
        // A beta group that is present but does not fit in a byte fails the parse instead of
        // falling back to zero.
        if (match.Groups[3].Success && !byte.TryParse(match.Groups[3].ValueSpan, out beta))
        {
            return false;
        }

        version = new(major, minor, beta);
        return true;
    }
}

/// <summary>
/// The waits used against the bootloader's replies.
/// </summary>
public sealed record DinPixieBootloaderTimings
{
    /// <summary>Wait for a single page.</summary>
    public TimeSpan Page { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Wait for a block of pages.</summary>
    public TimeSpan SectorPage { get; init; } = TimeSpan.FromSeconds(37);

    /// <summary>Wait against the controller's ping reply.</summary>
    public TimeSpan Ping { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Wait for the hardware-version reply.</summary>
    public TimeSpan HardwareVersion { get; init; } = TimeSpan.FromSeconds(1);
}

/// <summary>What the controller answered to a hardware-version query, separated from the decision on what
/// that implies.</summary>
public sealed record DinPixieBootloaderHardwareReply(DinPixieBootloaderWriteStatus Status, byte? HardwareVersion);

/// <summary>What a programming sequence reported: its status, the pages acknowledged, the page in flight
/// when it ended, and a detail text.</summary>
public sealed record DinPixieBootloaderWriteResult(
    DinPixieBootloaderWriteStatus Status, int PagesAcknowledged, int PageInFlight, string Detail)
{
    /// <summary>
    /// True for a write that ended on the last page.
    /// </summary>
    public bool EndedOnTheLastPage
        => PageInFlight is DinPixieBootloaderClient.HardwarePageCount - 1;
}
