namespace RALBENOR.Utils;

/// <summary>
/// Rules for folder names as Windows opens them: Windows drops trailing dots and spaces from a
/// name and compares names without regard to letter case.
/// </summary>
public static class FolderNames
{
    /// <summary>Compares folder names as Windows does: ignoring letter case.</summary>
    public static StringComparer Comparer { get; } = StringComparer.OrdinalIgnoreCase;

    /// <summary>The name Windows opens for <paramref name="name"/>: without trailing dots and spaces; empty when it is only dots and spaces.</summary>
    public static string AsWindowsOpensIt(string name) => name.TrimEnd('.', ' ');

    /// <summary>Whether Windows opens a folder of this name under the name itself.</summary>
    public static bool OpensOnWindows(string name) => name.Length > 0 && AsWindowsOpensIt(name) == name;

    /// <summary>Whether <paramref name="name"/> is among <paramref name="taken"/>, as Windows compares names.</summary>
    public static bool IsTaken(IEnumerable<string> taken, string name) => taken.Contains(name, Comparer);

    /// <summary>The first name <paramref name="candidate"/> makes, from <paramref name="start"/> on, that is not taken.</summary>
    public static string FirstFree(IEnumerable<string> taken, Func<int, string> candidate, int start)
    {
        var names = new HashSet<string>(taken, Comparer);
        for (var n = start; ; n++)
        {
            var name = candidate(n);
            if (!names.Contains(name)) return name;
        }
    }
}
