using System;
using System.IO;

internal class Program
{
    static int Main(string[] args)
    {
        // Extra arguments beyond two are ignored.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: RalbenorVstInstaller <sourceDir> <targetDir>");
            return 1;
        }

        var source = args[0];
        var target = args[1];

        if (!Directory.Exists(source))
        {
            Console.Error.WriteLine("Source directory not found: " + source);
            return 1;
        }

        try
        {
            // Any failure stops the sync partway, leaving the target partly updated.
            SyncDirectory(source, target);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Failed: " + ex.Message);
            return 1;
        }
    }

    internal static void SyncDirectory(string source, string target)
    {
        // Creates any missing parent folders and does nothing if the target already exists.
        Directory.CreateDirectory(target);

        // Copy files
        foreach (var file in Directory.EnumerateFiles(source))
        {
            var name = Path.GetFileName(file);
            var destFile = Path.Combine(target, name);
            if (Directory.Exists(destFile)) Directory.Delete(destFile, recursive: true);
            File.Copy(file, destFile, overwrite: true);
        }

        // Copy directories recursively
        foreach (var dir in Directory.EnumerateDirectories(source))
        {
            var name = Path.GetFileName(dir);
            var targetDir = Path.Combine(target, name);
            if (File.Exists(targetDir)) File.Delete(targetDir);
            // Recursion mirrors each subfolder before deletion runs at this level.
            SyncDirectory(dir, targetDir);
        }

        // Remove files/dirs in target not present in source
        foreach (var file in Directory.EnumerateFiles(target))
        {
            var name = Path.GetFileName(file);
            if (!File.Exists(Path.Combine(source, name)))
            {
                File.Delete(file);
            }
        }

        // Removal runs after copying, so every name checked here already came from the source. A
        // name that is a file in one tree and a folder in the other was already cleared before
        // copying.
        foreach (var dir in Directory.EnumerateDirectories(target))
        {
            var name = Path.GetFileName(dir);
            if (!Directory.Exists(Path.Combine(source, name)))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
    }
}
