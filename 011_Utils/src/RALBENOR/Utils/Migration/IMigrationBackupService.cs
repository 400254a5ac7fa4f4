namespace RALBENOR.Utils.Migration;

/// <summary>Backs the shows folder up into a zip once, before data of an older format is migrated.</summary>
public interface IMigrationBackupService
{
    bool NeedsBackup(string showsFolder);

    Task<MigrationBackupResult> BackupIfNeededAsync(
        string showsFolder,
        IProgress<MigrationBackupProgress>? progress,
        CancellationToken cancellationToken);
}
