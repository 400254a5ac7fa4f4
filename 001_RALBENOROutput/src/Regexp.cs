/*
 * Exposes a source-generated regex that finds four dot-separated groups of one to three digits
 * anywhere in text.
 */
namespace RALBENOR.Output;

using System.Text.RegularExpressions;

internal static partial class Regexp
{
    public static Regex IpAddress() => s_ipAddress();

    [GeneratedRegex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}")]
    private static partial Regex s_ipAddress();
}
