using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RALBENOR.Data;
using Serilog;

namespace RALBENOR.Utils;

/// <summary>
/// Loads and saves preferences/settings JSON files durably.
/// <para>
/// <b>Loading</b> walks the backup chain (<c>.bak</c>, <c>.bak.2</c>, <c>.bak.3</c>)
/// when the primary file is missing, empty, suspiciously small, or unparseable — so
/// a corrupted preferences file degrades to the last good copy instead of silent
/// defaults. Unparseable files are preserved as <c>.corrupt-&lt;timestamp&gt;</c>.
/// </para>
/// <para>
/// <b>Saving</b> writes to a temp file with <c>FileOptions.WriteThrough</c>,
/// rolls the backup chain (primary is never deleted before the new copy is
/// safely in place), and retries transient <see cref="IOException" />s. An
/// <b>escalation</b> rule leaves the backup chain untouched when a serialization
/// shrinks the file by more than ~15% relative to the larger of the existing file
/// and its backup — the protection against a partially-populated in-memory object
/// nuking the user's preferences.
/// </para>
/// </summary>
public static class SettingsFileService
{
    /// <summary>
    /// A new size below 85% of the reference counts as a shrink. Against 10,000 bytes, 8,400 is
    /// suspect and 8,600 is not.
    /// </summary>
    private const double SuspiciousShrinkMultiplier = 0.85;

    /// <summary>
    /// References of 256 bytes or less never trigger the shrink rule, so tiny or fresh files save
    /// normally.
    /// </summary>
    private const int SuspectShrinkFloor = 256;

    /// <summary>
    /// This is the total number of tries, including the first. With BackoffDelay the waits are 50,
    /// 100 and 150 ms.
    /// </summary>
    private const int SaveAttempts = 4;

    /// <summary>
    /// Only Save takes this lock. It is one lock for every path.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>
    /// Last-resort hook fired when preserved preferences are at serious risk —
    /// serialization failure, suspicious shrink, load fallback to a backup, or a
    /// corrupt/torn file parked aside.
    /// </summary>
    public static Action<string, IDictionary<string, object>?, string[]?>? OnPreferencesAtRisk { get; set; }

    /// <summary>
    /// Load and save share these options, so enums round-trip as strings. Null properties are
    /// omitted on write, and names match case-insensitively on read.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Waits a little longer after each failed write attempt.
    /// </summary>
    private static void BackoffDelay(int attempt) => Thread.Sleep(50 * attempt);

    /// <summary>
    /// Loads the settings at <paramref name="path"/>, falling back to the first
    /// valid backup generation (promoting it back to the primary) and finally to
    /// fresh defaults.
    /// </summary>
    public static T Load<T>(string path) where T : class, new()
    {
        var fileName = Path.GetFileName(path);

        // Load-state snapshot, emitted unconditionally on entry.
        var primarySize = SizeOf(path);
        // SizeOf gives 0 for a missing file, so a missing and an empty primary both skip straight
        // to the backup walk.
        var bak1Size = SizeOf(BackupPath(path, 1));
        var bak2Size = SizeOf(BackupPath(path, 2));
        var bak3Size = SizeOf(BackupPath(path, 3));
        ClaudeDebugLog.Write($"[Settings.Load] enter file={fileName} primary={primarySize}b bak={bak1Size}b bak2={bak2Size}b bak3={bak3Size}b");

        // Suspicious-primary check: if the primary is significantly smaller than the
        // newest backup, fall back rather than parsing the small primary.
        if (primarySize > 0)
        {
            // A suspect primary is never parsed; only the backups, then defaults, are tried.
            // Example: .bak at 10,000 bytes and primary at 5,000 is suspect.
            if (bak1Size > SuspectShrinkFloor && primarySize < bak1Size * SuspiciousShrinkMultiplier)
            {
                ClaudeDebugLog.Write($"[Settings.Load] PRIMARY SUSPECT (smaller than .bak) file={fileName} primary={primarySize} bak={bak1Size} — preferring .bak");
                RALBENOR.Utils.Analytics.Breadcrumbs.Drop("Config", "Settings.PrimarySuspect", $"{fileName} primary={primarySize} bak={bak1Size}");
                RaiseAtRisk($"Settings primary suspiciously small vs .bak: {fileName} primary={primarySize} bak={bak1Size}", new Dictionary<string, object>
                {
                    ["path"] = path,
                    ["primary_size"] = primarySize,
                    ["bak_size"] = bak1Size,
                    ["ratio"] = (double)primarySize / bak1Size
                }, ["settings-primary-suspect", fileName]);
            }
            else if (TryDeserialize<T>(path) is { } primaryResult)
            {
                // An unparseable primary has already been copied aside and falls through to the
                // backups.
                ClaudeDebugLog.Write($"[Settings.Load] primary OK file={fileName}");
                return primaryResult;
            }
        }

        // Newest generation first. Missing generations are skipped, and unparseable ones are
        // skipped after being copied aside as .corrupt files.
        for (var generation = 1; generation <= 3; generation++)
        {
            var candidate = BackupPath(path, generation);
            if (!File.Exists(candidate))
            {
                continue;
            }
            if (TryDeserialize<T>(candidate) is not { } backupResult)
            {
                continue;
            }
            ClaudeDebugLog.Write($"[Settings.Load] FALLBACK to {Path.GetFileName(candidate)} file={fileName} gen={generation}");
            Log.Warning("Settings restored from backup gen {Gen}: {Path}", generation, candidate);
            RALBENOR.Utils.Analytics.Breadcrumbs.Drop("Config", "Settings.LoadFromBak", $"{fileName} gen={generation}");
            RaiseAtRisk($"Settings primary missing/corrupt — restored from .bak (gen {generation}): {fileName}", new Dictionary<string, object>
            {
                ["path"] = path,
                ["bak_path"] = candidate,
                ["bak_gen"] = generation,
                ["bak_size"] = SizeOf(candidate),
                ["primary_existed"] = File.Exists(path),
                ["primary_size"] = primarySize
            }, ["settings-load-from-bak", fileName, $"gen-{generation}"]);
            // Promote the recovered generation back to the primary slot.
            try
            {
                // A failed copy is only logged. The recovered value is still returned, and the
                // next load walks the chain again.
                File.Copy(candidate, path, overwrite: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to restore primary from backup gen {Gen}", generation);
            }
            return backupResult;
        }

        ClaudeDebugLog.Write($"[Settings.Load] FRESH DEFAULTS file={fileName} primary_exists={File.Exists(path)}");
        RALBENOR.Utils.Analytics.Breadcrumbs.Drop("Config", "Settings.LoadDefaults", fileName);
        // Defaults are not written, so the files on disk stay as they are until the next Save.
        return new T();
    }

    /// <summary>
    /// Saves <paramref name="obj"/> to <paramref name="path"/>. A serialization that
    /// would drastically shrink the file overwrites the primary without rolling the
    /// backup chain, so the prior generations survive.
    /// </summary>
    public static void Save<T>(T obj, string path)
    {
        lock (Lock)
        {
            var fileName = Path.GetFileName(path);
            var threadId = Environment.CurrentManagedThreadId;
            ClaudeDebugLog.Write($"[Settings.Save] enter file={fileName} thread={threadId}");
            RALBENOR.Utils.Analytics.Breadcrumbs.Drop("Config", "Settings.SaveStart", fileName);

            string json;
            try
            {
                // Serializing before touching the disk means a throwing object leaves every file
                // untouched.
                json = JsonSerializer.Serialize(obj, JsonOptions);
                ClaudeDebugLog.Write($"[Settings.Save] serialized file={fileName} bytes={json.Length}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Settings serialization failed: {Path}", path);
                ClaudeDebugLog.Write($"[Settings.Save] SERIALIZE THREW file={fileName} {ex.GetType().Name}: {ex.Message}");
                RALBENOR.Utils.Analytics.Breadcrumbs.Drop("Config", "Settings.SerializeFailed", fileName);
                RaiseAtRisk($"Settings serialize failed for {fileName} — on-disk file untouched", new Dictionary<string, object>
                {
                    ["path"] = path,
                    ["exception"] = ex.GetType().Name,
                    ["message"] = ex.Message
                }, ["settings-serialize-failed", fileName]);
                return;
            }

            // Write failures are caught and reported below, so Save does not throw for them.
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (directory is not null && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var newLength = json.Length;
                var existingSize = SizeOf(path);
                // Compare against the LARGER of existing file vs its backup, not just
                // existing — if the user already had a corrupted small primary, comparing
                // against the original .bak preserves the protection.
                var bak1Size = SizeOf(BackupPath(path, 1));
                // Example: existing 2,000 bytes, .bak 10,000, new 3,000. The comparison is against
                // 10,000, and 3,000 < 8,500, so it is suspect.
                var compareAgainst = Math.Max(existingSize, bak1Size);
                var suspicious = compareAgainst > SuspectShrinkFloor && newLength < compareAgainst * SuspiciousShrinkMultiplier;
                ClaudeDebugLog.Write($"[Settings.Save] sizes file={fileName} existing={existingSize} bak={bak1Size} new={newLength} suspect={suspicious}");
                // The name is fixed per path; the lock keeps two saves from writing it at once.
                var tempPath = path + ".tmp";

                // Each attempt rewrites the temp file from scratch, so a retry never moves a
                // half-written one.
                void commitMove()
                {
                    EnsureDirectoryExists(path);
                    WriteTempFile(tempPath, json);
                    // The write escalated — do NOT displace. The prior generations stay intact.
                    File.Move(tempPath, path, overwrite: true);
                }

                void commitReplace()
                {
                    EnsureDirectoryExists(path);
                    WriteTempFile(tempPath, json);
                    // File.Replace needs an existing destination, hence the plain move on a first
                    // save.
                    if (File.Exists(path))
                    {
                        // Atomic replace preserves the old primary as .bak.
                        File.Replace(tempPath, path, BackupPath(path, 1), ignoreMetadataErrors: true);
                        return;
                    }
                    // No primary to displace.
                    File.Move(tempPath, path, overwrite: false);
                }

                if (suspicious)
                {
                    Log.Warning("Settings save shrunk suspiciously ({Old} → {New} bytes vs bak {Bak}) — preserving all backups: {Path}", existingSize, newLength, bak1Size, path);
                    ClaudeDebugLog.Write($"[Settings.Save] SUSPECT SHRINK file={fileName} existing={existingSize} bak={bak1Size} new={newLength} — preserving backups");
                    RALBENOR.Utils.Analytics.Breadcrumbs.Drop("Config", "Settings.SuspectShrink", $"{fileName} {existingSize}→{newLength} (bak={bak1Size})");
                    RaiseAtRisk($"Settings shrunk suspiciously: {fileName} existing={existingSize} bak={bak1Size} new={newLength} — backups preserved", new Dictionary<string, object>
                    {
                        ["path"] = path,
                        ["existing_size"] = existingSize,
                        ["bak_size"] = bak1Size,
                        ["new_size"] = newLength,
                        ["compare_against"] = compareAgainst,
                        ["shrink_ratio"] = compareAgainst > 0 ? (double)newLength / compareAgainst : 0d
                    }, ["settings-suspect-shrink", fileName]);
                    RetryOnIOError(commitMove, SaveAttempts, BackoffDelay);
                }
                else
                {
                    // Roll the decaying backup chain (oldest dropped), then atomically
                    // replace the primary — the old primary becomes .bak, the old .bak
                    // moves up to .bak.2, and so on down the chain.
                    RollBackups(path);
                    // RollBackups runs once, outside the retry, so a retried replace does not
                    // shift the chain again. After a successful roll, .bak is free for
                    // File.Replace to fill with the old primary.
                    RetryOnIOError(commitReplace, SaveAttempts, BackoffDelay);
                }

                ClaudeDebugLog.Write($"[Settings.Save] DONE file={fileName} bytes={json.Length}");
                RALBENOR.Utils.Analytics.Breadcrumbs.Drop("Config", "Settings.SaveDone", $"{fileName} {json.Length}b");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save settings: {Path}", path);
                ClaudeDebugLog.Write($"[Settings.Save] WRITE THREW file={fileName} {ex.GetType().Name}: {ex.Message}");
                RALBENOR.Utils.Analytics.Breadcrumbs.Drop("Config", "Settings.SaveFailed", fileName);
                RaiseAtRisk($"Settings save failed for {fileName}: {ex.GetType().Name}", new Dictionary<string, object>
                {
                    ["path"] = path,
                    ["exception"] = ex.GetType().Name,
                    ["message"] = ex.Message
                }, ["settings-save-failed", fileName]);
            }
        }
    }

    /// <summary>
    /// Deserializes the file at <paramref name="path"/>, preserving unparseable
    /// files as <c>.corrupt-&lt;timestamp&gt;</c> rather than overwriting them.
    /// </summary>
    internal static T? TryDeserialize<T>(string path) where T : class
    {
        // A missing file returns null without being copied aside or reported.
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            // Any failure here, including read errors, counts as unparseable and triggers the
            // .corrupt copy.
            var text = File.ReadAllText(path);
            var loaded = JsonSerializer.Deserialize<T>(text, JsonOptions);
            // Torn-write guard: a save cut short can still parse as valid JSON whose
            // defaulted fields look legitimate, so parse-validity alone is not
            // integrity. Versioned settings carry SchemaVersion >= 1.
            var versioned = loaded as IVersionedSettings;
            // Types that do not implement IVersionedSettings skip this check.
            if (versioned is not null && versioned.SchemaVersion < 1)
            {
                Log.Warning("Settings parsed but SchemaVersion={V} < 1 (torn write signature): {Path}",
                    versioned.SchemaVersion, path);
                ClaudeDebugLog.Write($"[Settings.Load] schema-version reject file={Path.GetFileName(path)} version={versioned.SchemaVersion}");
                RALBENOR.Utils.Analytics.Breadcrumbs.Drop("Config", "Settings.LoadSchemaReject", Path.GetFileName(path));
                RaiseAtRisk($"Settings rejected — SchemaVersion={versioned.SchemaVersion} (torn write): {Path.GetFileName(path)}", new Dictionary<string, object>
                {
                    ["path"] = path,
                    ["schema_version"] = versioned.SchemaVersion,
                    ["size"] = SizeOf(path)
                }, ["settings-schema-reject", Path.GetFileName(path)]);
                PreserveCorrupt(path);
                return null;
            }
            // A file holding the JSON literal null yields null here without a .corrupt copy.
            return loaded;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to deserialize settings: {Path}", path);
            ClaudeDebugLog.Write($"[Settings.Load] PARSE FAILED file={Path.GetFileName(path)} {ex.GetType().Name}: {ex.Message}");
            RALBENOR.Utils.Analytics.Breadcrumbs.Drop("Config", "Settings.LoadParseFailed", Path.GetFileName(path));
            RaiseAtRisk($"Settings parse failed: {Path.GetFileName(path)} ({ex.GetType().Name})", new Dictionary<string, object>
            {
                ["path"] = path,
                ["exception"] = ex.GetType().Name,
                ["message"] = ex.Message,
                ["size"] = SizeOf(path)
            }, ["settings-parse-failed", Path.GetFileName(path)]);
            PreserveCorrupt(path);
            return null;
        }
    }

    /// <summary>
    /// Writes the serialized settings to the temp file with write-through so the
    /// data is on disk before the atomic replace.
    /// </summary>
    private static void WriteTempFile(string tempPath, string json)
    {
        // FileMode.Create truncates a temp file left by an earlier failed attempt. FileShare.None
        // keeps other openers out during the write.
        using var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, FileOptions.WriteThrough);
        var bytes = Encoding.UTF8.GetBytes(json);
        stream.Write(bytes, 0, bytes.Length);
        // Flush(true) pushes OS buffers to the device before the file is moved into place.
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Runs <paramref name="action"/>, retrying on transient
    /// <see cref="IOException"/> / <see cref="UnauthorizedAccessException"/> up to
    /// <paramref name="retryCount"/> total attempts.
    /// </summary>
    internal static void RetryOnIOError(Action action, int retryCount, Action<int> onRetry)
    {
        // The loop ends on success or when the filter lets the final exception through.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < retryCount)
            {
                // Only IOException and UnauthorizedAccessException are retried, and only before
                // the last attempt, so onRetry gets 1 to retryCount - 1. Other exceptions and the
                // final failure propagate.
                onRetry(attempt);
            }
        }
    }

    /// <summary>
    /// This is called inside each attempt, so a directory removed between attempts is recreated.
    /// </summary>
    private static void EnsureDirectoryExists(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (directory is not null && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    /// <summary>
    /// Shifts every backup generation down one slot (the oldest is dropped) so the
    /// chain of prior primaries keeps decaying rather than being displaced outright.
    /// </summary>
    private static void RollBackups(string path)
    {
        // Oldest first: .bak.2 must move to .bak.3 before .bak overwrites .bak.2. The previous
        // .bak.3 is lost.
        MoveBackupIfExists(BackupPath(path, 2), BackupPath(path, 3));
        MoveBackupIfExists(BackupPath(path, 1), BackupPath(path, 2));
    }

    private static void MoveBackupIfExists(string source, string dest)
    {
        if (!File.Exists(source))
        {
            return;
        }
        try
        {
            // A failed roll is logged and the save continues.
            File.Move(source, dest, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to roll backup {Source} → {Dest}", source, dest);
        }
    }

    /// <summary>
    /// Path of backup generation <paramref name="generation"/> for
    /// <paramref name="path"/>. Generation 1 is the classic <c>&lt;path&gt;.bak</c>.
    /// </summary>
    private static string BackupPath(string path, int generation) =>
        generation == 1 ? path + ".bak" : $"{path}.bak.{generation}";

    private static long SizeOf(string path)
    {
        try
        {
            // Missing or unreadable files report 0, the same as empty ones.
            return File.Exists(path) ? new FileInfo(path).Length : 0L;
        }
        catch
        {
            return 0L;
        }
    }

    /// <summary>
    /// Copies an unparseable file aside as <c>.corrupt-&lt;timestamp&gt;</c> so the
    /// user's data survives for forensics / manual recovery. Never overwrites or
    /// deletes the file itself. A destination that already exists (timestamp
    /// collision within the same second) is left untouched to avoid clobbering an
    /// earlier snapshot.
    /// </summary>
    private static void PreserveCorrupt(string path)
    {
        string? corruptPath = null;
        try
        {
            // The stamp is UTC to the second, so a second failure within the same second keeps
            // only the first copy.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            corruptPath = path + ".corrupt-" + stamp;
            if (File.Exists(corruptPath))
            {
                return;
            }
            File.Copy(path, corruptPath, overwrite: false);
            Log.Warning("Corrupt settings preserved for forensics: {Path}", corruptPath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to preserve corrupt settings file: {Path}", path);
        }
    }

    /// <summary>
    /// Fires the <see cref="OnPreferencesAtRisk"/> hook, swallowing any handler
    /// failure so the at-risk signal can never crash the load/save path it serves.
    /// </summary>
    private static void RaiseAtRisk(string message, IDictionary<string, object>? extras, string[]? tags)
    {
        try
        {
            OnPreferencesAtRisk?.Invoke(message, extras, tags);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "OnPreferencesAtRisk handler threw");
        }
    }

}
