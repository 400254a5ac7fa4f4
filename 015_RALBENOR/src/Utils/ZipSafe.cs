using System.IO.Compression;

namespace RALBENOR.Utils;

/// <summary>Extracts a zip archive while keeping every entry inside the target folder.</summary>
public static class ZipSafe
{
    /// <summary>
    /// Extracts <paramref name="zipPath"/> into <paramref name="folder"/> and returns the number of
    /// files written. An entry whose path would land outside the folder is refused.
    /// </summary>
    public static int ExtractToDirectory(string zipPath, string folder)
    {
        var root = Path.GetFullPath(folder);
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        var count = 0;
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!target.StartsWith(rootWithSeparator, StringComparison.Ordinal))
            {
                throw new IOException($"Zip entry '{entry.FullName}' lies outside the target folder");
            }
            // Entries ending in a separator are folders.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
            count++;
        }
        return count;
    }
}
