using System.IO;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;

/// <summary>
///   Renames fixture folders, and the group folders below them that hold a
///   bank.xml, whose names do not open on Windows to the name Windows would
///   open them under. A name already taken gets the next free "(n)" suffix.
///   Returns every rename it made.
/// </summary>
internal static class FolderNameRepair
{
    public static IReadOnlyList<RenamedFolder> GetRenamedFolders(string showDir)
    {
        var renamed = new List<RenamedFolder>();
        // A missing show folder yields an empty list rather than an exception.
        foreach (var path in Directory.Exists(showDir) ? Directory.GetDirectories(showDir) : [])
        {
            // A failure on one fixture folder is logged and skipped, so the other fixtures are
            // still repaired.
            try
            {
                var name = Path.GetFileName(path);
                if (!FolderNames.OpensOnWindows(name))
                {
                    // A fixture folder's name rules the group folders below,
                    // so it is repaired first.
                    var newName = RepairName(showDir, name);
                    if (newName is null) continue;
                    renamed.Add(new(name, newName, null));
                    name = newName;
                }

                // Uses the repaired name, since the old path no longer exists after the move.
                var fixtureDir = Path.Combine(showDir, name);
                foreach (var groupPath in Directory.GetDirectories(fixtureDir))
                {
                    var groupName = Path.GetFileName(groupPath);
                    if (FolderNames.OpensOnWindows(groupName)) continue;
                    // Only group folders holding a bank.xml are renamed; other subfolders keep
                    // their names.
                    if (!File.Exists(LongPath(Path.Combine(groupPath, "bank.xml")))) continue;
                    var newName = RepairName(fixtureDir, groupName);
                    // Show records the fixture folder's name after its own repair.
                    if (newName is not null)
                        renamed.Add(new(groupName, newName, name));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Serilog.Log.Warning("ShowFolderNameRepair: could not rename '" + path + "': " + e.Message);
            }
        }
        return renamed;
    }

    /// <summary>
    ///   Renames one folder to its name as Windows opens it, disambiguated
    ///   when that name is taken. Null when the name is only dots and spaces;
    ///   such a folder is left as it is.
    /// </summary>
    static string? RepairName(string containerDir, string name)
    {
        var showsAs = FolderNames.AsWindowsOpensIt(name);
        if (showsAs.Length is 0)
        {
            Serilog.Log.Warning($"ShowFolderNameRepair: '{name}' in '{containerDir}' is " +
                                "only dots and spaces, left as it is");
            return null;
        }
        // Read fresh on every call, so a name this pass has just taken counts as taken.
        var taken = Directory.GetDirectories(containerDir).Select(Path.GetFileName).OfType<string>().ToList();
        // Suffixes start at 2, so the first clash of "A" becomes "A(2)".
        var newName = FolderNames.IsTaken(taken, showsAs)
            ? FolderNames.FirstFree(taken, n => $"{showsAs}({n})", 2)
            : showsAs;
        Directory.Move(LongPath(Path.Combine(containerDir, name)), LongPath(Path.Combine(containerDir, newName)));
        Serilog.Log.Information($"ShowFolderNameRepair: renamed '{name}' to '{newName}' in '{containerDir}'");
        return newName;
    }

    /// <summary>
    ///   On Windows, the extended-length form of a path, so that paths past
    ///   the classic 260-character limit can be used.
    /// </summary>
    static string LongPath(string path)
    {
        // Off Windows the path is used unchanged.
        if (!OperatingSystem.IsWindows()) return path;
        // A UNC path "\\server\share" becomes "\\?\UNC\server\share".
        return path.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + path[2..]
            : @"\\?\" + path;
    }
}
