/*
 * Backs up a shows folder once before a format change. NeedsBackup only reports whether work
 * remains, while BackupIfNeededAsync zips every eligible file under the folder into a timestamped
 * archive in _backups, adds a JSON manifest inside it and a sidecar copy beside it, then writes
 * the marker file. That marker in the shows folder is the state both methods share: once it
 * exists, neither looks at the files again. A failed run deletes the zip and leaves the marker
 * unwritten, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Services.ShowPackage;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Utils.Migration;

public sealed class MigrationBackupService : IMigrationBackupService
{
    public bool NeedsBackup(string showsFolder)
    {
        Breadcrumbs.Drop("IO", "Migration.NeedsBackup.Start");
        // The marker is checked before the folder, so a marker left in place always wins even when
        // nothing else is there.
        var marker = Path.Combine(showsFolder, ShowPackageConstants.MigrationMarkerFileName);
        if (File.Exists(marker))
        {
            Breadcrumbs.Drop("IO", "Migration.NeedsBackup.Done", "marker-exists");
            return false;
        }
        if (!Directory.Exists(showsFolder))
        {
            Breadcrumbs.Drop("IO", "Migration.NeedsBackup.Done", "no-folder");
            return false;
        }
        Breadcrumbs.Drop("IO", "Migration.NeedsBackup.EnumerateAny");
        // EnumerateBackupable is lazy, so Any() stops at the first eligible file instead of
        // walking the whole tree.
        var any = EnumerateBackupable(showsFolder).Any();
        Breadcrumbs.Drop("IO", "Migration.NeedsBackup.Done", any ? "any" : "empty");
        return any;
    }

    public async Task<MigrationBackupResult> BackupIfNeededAsync(
        string showsFolder,
        IProgress<MigrationBackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        Breadcrumbs.Drop("IO", "Migration.Backup.Start");

        var marker = Path.Combine(showsFolder, ShowPackageConstants.MigrationMarkerFileName);
        if (File.Exists(marker))
        {
            Breadcrumbs.Drop("IO", "Migration.Backup.Done", "already-done");
            return new MigrationBackupResult(MigrationBackupOutcome.AlreadyDone, null, null);
        }

        // A missing folder is created here, then yields zero files below, so it ends as
        // SkippedEmpty with a marker rather than as a failure.
        if (!Directory.Exists(showsFolder)) Directory.CreateDirectory(showsFolder);

        Breadcrumbs.Drop("IO", "Migration.Backup.EnumerateStart");
        var files = EnumerateBackupable(showsFolder).ToList();
        Breadcrumbs.Drop("IO", "Migration.Backup.EnumerateDone", $"{files.Count} files");

        if (files.Count == 0)
        {
            // This write sits outside the try block, so an IO error or cancellation here is thrown
            // to the caller instead of returned as Failed.
            await File.WriteAllTextAsync(marker, "empty-folder", cancellationToken);
            Breadcrumbs.Drop("IO", "Migration.Backup.Done", "empty");
            return new MigrationBackupResult(MigrationBackupOutcome.SkippedEmpty, null, null);
        }

        var backupsDir = Path.Combine(showsFolder, "_backups");
        Directory.CreateDirectory(backupsDir);
        // The stamp has one-second resolution, and with FileMode.CreateNew below, a second run in
        // the same second throws and lands in the catch block.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var zipName = $"ralbenor-backup-format-v2-{stamp}.zip";
        var zipPath = Path.Combine(backupsDir, zipName);

        try
        {
            var entries = new List<BackupFileEntry>(files.Count);
            long totalBytes = 0;

            Breadcrumbs.Drop("IO", "Migration.Backup.ZipOpen", zipPath);
            using (var fs = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                for (int i = 0; i < files.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var absolute = files[i];
                    // Zip entry names use forward slashes, so "Show1\cue.json" on Windows is
                    // stored as "Show1/cue.json".
                    var relative = Path.GetRelativePath(showsFolder, absolute).Replace('\\', '/');

                    // Progress is reported before each copy with i counting files already done, so
                    // three files give (0,3,a), (1,3,b), (2,3,c) and then the final (3,3,null).
                    progress?.Report(new MigrationBackupProgress(i, files.Count, relative));

                    var fi = new FileInfo(absolute);
                    // TotalSizeBytes adds up the uncompressed source lengths taken before each copy,
                    // not the size of the archive.
                    totalBytes += fi.Length;

                    var entry = zip.CreateEntry(relative, CompressionLevel.Optimal);
                    await using (var entryStream = entry.Open())
                    await using (var source = File.OpenRead(absolute))
                    {
                        await source.CopyToAsync(entryStream, cancellationToken);
                    }

                    // The hash comes from a second read of the file after the copy, giving 64
                    // lowercase hex characters for the 32-byte SHA-256.
                    var sha = await ComputeShaOrEmptyAsync(absolute, cancellationToken);
                    entries.Add(new BackupFileEntry(
                        RelativePath: relative,
                        SizeBytes: fi.Length,
                        Sha256: sha,
                        LastModifiedUtc: fi.LastWriteTimeUtc));
                }

                // CreatedAtUtc is read after all files are copied, so it is later than the stamp
                // in the zip name.
                var manifest = new BackupManifest(
                    SchemaVersion: 1,
                    BackupType: "migration",
                    Reason: "Format change to v2; backup taken before first save on new build.",
                    CreatedAtUtc: DateTime.UtcNow,
                    Ralbenor: new BackupRalbenorInfo(
                        Version: typeof(MigrationBackupService).Assembly.GetName().Version?.ToString() ?? "unknown",
                        FormatVersion: 2,
                        PreviousFormatVersion: 1,
                        Platform: Environment.OSVersion.Platform.ToString()),
                    Source: new BackupSourceInfo(
                        ShowsFolder: showsFolder,
                        FileCount: files.Count,
                        TotalSizeBytes: totalBytes),
                    Files: entries);

                // The manifest entry is created after every file entry, so it is the last entry in
                // the archive.
                var manifestEntry = zip.CreateEntry("backup-manifest.json", CompressionLevel.Optimal);
                await using (var ms = manifestEntry.Open())
                    await JsonSerializer.SerializeAsync(ms, manifest, BackupManifest.JsonOptions, cancellationToken);

                // Also write a sidecar manifest.json next to the zip for quick listing.
                var sidecar = Path.ChangeExtension(zipPath, ".manifest.json");
                // ChangeExtension replaces only ".zip", so "ralbenor-backup-format-v2-{stamp}.zip" gets
                // "ralbenor-backup-format-v2-{stamp}.manifest.json" beside it. This file is written
                // while the archive is still open.
                await using (var sf = File.Create(sidecar))
                {
                    await JsonSerializer.SerializeAsync(sf, manifest, BackupManifest.JsonOptions, cancellationToken);
                }
            }

            // Reaching this line means both using blocks have disposed, which finishes the zip.
            // The marker is written only after that, so a marker from a completed run follows a
            // closed archive.
            Breadcrumbs.Drop("IO", "Migration.Backup.ZipClose");

            Breadcrumbs.Drop("IO", "Migration.Backup.MarkerWrite");
            await File.WriteAllTextAsync(marker, DateTime.UtcNow.ToString("O"), cancellationToken);

            progress?.Report(new MigrationBackupProgress(files.Count, files.Count, null));
            Breadcrumbs.Drop("IO", "Migration.Backup.Done", "completed");
            return new MigrationBackupResult(MigrationBackupOutcome.Completed, zipPath, null);
        }
        catch (Exception ex)
        {
            // Any exception, including OperationCanceledException from the token, is turned into a
            // Failed result carrying ex.Message rather than rethrown.
            Breadcrumbs.Drop("IO", "Migration.Backup.Done", $"failed:{ex.GetType().Name}");
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
            return new MigrationBackupResult(MigrationBackupOutcome.Failed, null, ex.Message);
        }
    }

    /// <summary>
    /// The search recurses into all subdirectories, and the order it yields is the order of both
    /// the archive entries and the manifest file list.
    /// </summary>
    private static IEnumerable<string> EnumerateBackupable(string showsFolder)
    {
        var backupsDir = Path.Combine(showsFolder, "_backups");
        // Files under _backups and files whose name starts with ".ralbenor-backup-format-v" are left
        // out, so earlier archives and their sidecars are never zipped into a new backup.
        return Directory.EnumerateFiles(showsFolder, "*", SearchOption.AllDirectories)
            .Where(p => !Path.GetFileName(p).StartsWith(".ralbenor-backup-format-v", StringComparison.Ordinal))
            .Where(p => !p.StartsWith(backupsDir, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Nothing here catches errors, so a failed open or read goes back up to the catch block in
    /// BackupIfNeededAsync.
    /// </summary>
    private static async Task<string> ComputeShaOrEmptyAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
