/*
 * Checks SettingsFileService and MigrationBackupService against a temp folder. Save keeps the
 * previous file as a ".bak" sibling. Load falls back to that backup when the primary is unreadable
 * or too small, and writes the good copy back as the primary. When nothing is on disk, Load
 * returns a new default instance. The migration backup zips a shows folder once, then records that
 * it is done, and an empty or missing folder also counts as done after the first call.
 */
using System.IO.Compression;
using System.Text.Json;
using RALBENOR.Utils;
using RALBENOR.Utils.Migration;
using Xunit;

namespace RALBENOR.Tests.Utils;

/// <summary>Settings files with their backup chain, and the one-time backup before a data migration.</summary>
public class SettingsAndMigrationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ralbenor-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Property defaults are what Load must return when no file exists.
    /// </summary>
    public sealed class Sample
    {
        public string Name { get; set; } = "default";
        public List<int> Values { get; set; } = new();
    }

    /// <summary>
    /// With 200 list entries the saved JSON is large; the small-primary check further down shows
    /// that a tiny but valid file is not trusted.
    /// </summary>
    private static Sample Big(string name) => new() { Name = name, Values = Enumerable.Range(0, 200).ToList() };

    [Fact]
    public void Settings_SaveThenLoad_RoundTrips_AndKeepsThePreviousVersionAsBackup()
    {
        var path = Path.Combine(_dir, "prefs.json");
        SettingsFileService.Save(Big("first"), path);
        // The second save must rotate the first file's content to prefs.json.bak before it writes
        // "second".
        SettingsFileService.Save(Big("second"), path);

        Assert.Equal("second", SettingsFileService.Load<Sample>(path).Name);
        Assert.Equal("first", JsonSerializer.Deserialize<Sample>(File.ReadAllText(path + ".bak"))!.Name);
    }

    [Fact]
    public void Settings_CorruptOrSuspiciouslySmallPrimary_FallsBackToTheBackup()
    {
        var path = Path.Combine(_dir, "prefs.json");
        SettingsFileService.Save(Big("good"), path);
        SettingsFileService.Save(Big("newer"), path);

        // After the two saves the backup holds "good"; corrupting the primary has to make Load use
        // it.
        File.WriteAllText(path, "{ not json");
        Assert.Equal("good", SettingsFileService.Load<Sample>(path).Name);
        // Load also restores the primary from the backup, so the file on disk reads "good" again.
        Assert.Equal("good", JsonSerializer.Deserialize<Sample>(File.ReadAllText(path))!.Name); // promoted back

        // This is well-formed JSON with only a Name, about 15 characters, yet Load still prefers
        // the backup's "good".
        File.WriteAllText(path, "{\"Name\":\"tiny\"}");
        Assert.Equal("good", SettingsFileService.Load<Sample>(path).Name);
    }

    [Fact]
    public void Settings_NothingOnDisk_GivesDefaults()
    {
        // Neither the file nor a ".bak" exists, so Load returns new Sample() with Name "default".
        Assert.Equal("default", SettingsFileService.Load<Sample>(Path.Combine(_dir, "absent.json")).Name);
    }

    [Fact]
    public async Task MigrationBackup_ZipsTheShowsOnce_ThenReportsAlreadyDone()
    {
        var shows = Path.Combine(_dir, "Shows");
        Directory.CreateDirectory(Path.Combine(shows, "My Show"));
        File.WriteAllText(Path.Combine(shows, "My Show", "show.xml"), "<Show/>");
        var service = new MigrationBackupService();

        // The folder holds one show file, so a backup is needed.
        Assert.True(service.NeedsBackup(shows));
        // The second argument is passed as null.
        var result = await service.BackupIfNeededAsync(shows, null, CancellationToken.None);

        Assert.Equal(MigrationBackupOutcome.Completed, result.Outcome);
        // Entry names are relative to the shows folder, so "My Show/show.xml" keeps the show's own
        // folder, and a manifest entry is added beside it.
        using (var zip = ZipFile.OpenRead(result.BackupZipPath))
        {
            Assert.NotNull(zip.GetEntry("My Show/show.xml"));
            Assert.NotNull(zip.GetEntry("backup-manifest.json"));
        }
        // A completed backup is recorded, so both the check and a second run report that no more
        // work is needed.
        Assert.False(service.NeedsBackup(shows));
        Assert.Equal(MigrationBackupOutcome.AlreadyDone, (await service.BackupIfNeededAsync(shows, null, CancellationToken.None)).Outcome);
    }

    [Fact]
    public async Task MigrationBackup_EmptyFolder_IsSkippedButMarked()
    {
        // The folder is never created, so this covers a missing path as well as an empty one.
        var shows = Path.Combine(_dir, "Empty");
        var service = new MigrationBackupService();

        Assert.False(service.NeedsBackup(shows));
        Assert.Equal(MigrationBackupOutcome.SkippedEmpty, (await service.BackupIfNeededAsync(shows, null, CancellationToken.None)).Outcome);
        // A skipped run still marks the backup as done, so the second call reports AlreadyDone,
        // not SkippedEmpty.
        Assert.Equal(MigrationBackupOutcome.AlreadyDone, (await service.BackupIfNeededAsync(shows, null, CancellationToken.None)).Outcome);
    }
}
