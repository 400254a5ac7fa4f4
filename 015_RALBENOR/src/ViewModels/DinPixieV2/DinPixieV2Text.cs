using System;
using System.Linq;

namespace RALBENOR.ViewModels.DinPixieV2
{
    /// <summary>
    /// Text helpers for the DinPixie v2 pages, kept static so a page needs
    /// nothing injected to use them.
    /// </summary>
    internal static class DinPixieV2Text
    {
        /// <summary>
        /// Milliseconds as minutes:seconds.
        /// </summary>
        public static string FormatClock(uint duration)
        {
            TimeSpan elapsed = TimeSpan.FromMilliseconds(duration);

            // TotalMinutes is not wrapped at an hour, so 3,725,000 ms shows as 62:05.
            return $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        }

        /// <summary>
        /// A slot name as the wire takes it: printable ASCII, trimmed, 128 at
        /// most.
        /// </summary>
        public static string CleanSlotName(string name)
        {
            // A null name gives an empty string. Tabs, newlines and non-ASCII characters are
            // removed rather than replaced.
            var clean = new string((name ?? string.Empty).Where(ch => ch is >= ' ' and <= '~').ToArray()).Trim();

            // Trimming again after the cut drops a space that would otherwise be left at the end.
            return clean.Length > 128 ? clean[..128].TrimEnd() : clean;
        }

        /// <summary>
        /// Replaces characters a file name may not carry with a dash.
        /// </summary>
        public static string ToFileName(string name)
        {
            // The colon is added because the platform list does not always include it, and it is
            // not valid on every file system.
            var invalid = System.IO.Path.GetInvalidFileNameChars().Append(':').ToHashSet();

            return new string(name.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
        }
    }
}
