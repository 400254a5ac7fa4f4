/*
 * Extracts every archive entry under a destination folder. A first pass resolves all entry paths,
 * so an entry that would land outside the folder throws before anything is written. A second pass
 * creates the directories and copies the file contents.
 */
using SharpCompress.Archives;

internal static class ArchiveExtractor
{
    public static int Extract(string archivePath, string destinationDirectory)
    {
        var fullPath = Path.GetFullPath(destinationDirectory);
        var rootWithSeparator = fullPath;
        // The trailing separator stops a sibling such as /out2 from passing the prefix check for
        // root /out.
        if (!Path.EndsInDirectorySeparator(rootWithSeparator))
        {
            rootWithSeparator += Path.DirectorySeparatorChar;
        }
        using var reader = ArchiveFactory.Open(archivePath);
        var entries = reader.Entries.ToArray();
        foreach (var entry in entries)
        {
            ResolveEntryPath(fullPath, rootWithSeparator, entry.Key);
        }
        foreach (var entry in entries)
        {
            if (string.IsNullOrEmpty(entry.Key))
            {
                continue;
            }
            var destinationPath = ResolveEntryPath(fullPath, rootWithSeparator, entry.Key);
            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            using var src = entry.OpenEntryStream();
            using var dest = File.Create(destinationPath);
            src.CopyTo(dest);
        }

        // The count includes directories and entries skipped for an empty key.
        return entries.Length;
    }

    private static string ResolveEntryPath(string root, string rootWithSeparator, string? entryKey)
    {
        if (string.IsNullOrEmpty(entryKey))
        {
            return root;
        }
        var text = Path.GetFullPath(Path.Combine(root, entryKey));
        // Example: root /out with key ../x normalizes to /x, which neither starts with /out/ nor
        // equals /out, so it throws.
        if (!text.StartsWith(rootWithSeparator, StringComparison.Ordinal) && text != root)
        {
            throw new InvalidDataException("The archive entry '" + entryKey + "' would be extracted outside the target folder.");
        }

        return text;
    }
}
