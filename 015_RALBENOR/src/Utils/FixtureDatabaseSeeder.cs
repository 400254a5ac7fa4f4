using RALBENOR.Data.Logger;
using RALBENOR.Fixtures.DBNew;

namespace RALBENOR.Utils;

/// <summary>
/// Puts a fixture database at the writable location on first start: a copy of the bundled
/// database, or the generic database when none is bundled.
/// </summary>
public static class FixtureDatabaseSeeder
{
    /// <summary>
    /// Seeds <paramref name="destination"/> when it does not exist yet: copies <paramref name="source"/>
    /// when that exists, else creates the generic fixture database there.
    /// </summary>
    public static void EnsureSeeded(string source, string destination, IRalbenorLogger? logger)
    {
        if (File.Exists(destination))
            return;

        if (File.Exists(source))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
            File.Copy(source, destination);
            // A database in WAL mode keeps its latest pages in the "-wal" file beside it.
            if (File.Exists(source + "-wal"))
                File.Copy(source + "-wal", destination + "-wal");
            logger?.LogInfo($"Fixture database seeded from '{source}' to '{destination}'");
        }
        else if (GenericFixtureDatabase.EnsureCreated(destination))
        {
            logger?.LogInfo($"No bundled fixture database at '{source}'; generic database created at '{destination}'");
        }
    }
}
