using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using RALBENOR.Utils.RecycleBin;

namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

/// <summary>
/// RALBENOR's own on-disk store of per-unit backups. Each snapshot is a JSON archive with the
/// unit's settings, and the running show sits beside it in an .eum file. Only RALBENOR reads
/// these back.
/// </summary>
public sealed partial class DinPixieUnitBackupStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    // Set by the constructor or later by AttachRecycleBin, and always read through Volatile.
    private IRecycleBinQueue? recycleBin;
    private readonly string directory;
    private readonly Lock directoryLock = new();

    public DinPixieUnitBackupStore(string directory, IRecycleBinQueue? recycleBin = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        this.directory = directory;
        this.recycleBin = recycleBin;
    }

    /// <summary>
    /// Hook the recycle queue in once it exists.
    /// </summary>
    public void AttachRecycleBin(IRecycleBinQueue recycleBin) { ArgumentNullException.ThrowIfNull(recycleBin); Volatile.Write(ref this.recycleBin, recycleBin); }

    private bool IsPending(string path) => Volatile.Read(in recycleBin)?.IsPending(path) == true;

    /// <summary>The folder this store lives in — the one place the browser ever looks.</summary>
    public string Directory => directory;

    /// <summary>
    /// The unit's folder inside the store: the canonical serial, with the unique id
    /// appended when the serial carries no stamp of its own.
    /// </summary>
    public static string FolderFor(string serial, string uniqueId)
    {
        string model = DinPixieSerial.Canonical(serial);
        // Unstamped serials can repeat across units, so the lower-cased unique id keeps each unit
        // in its own folder. With an empty id the folder is the canonical serial alone.
        return !DinPixieSerial.IsStamped(serial) && !string.IsNullOrEmpty(uniqueId) ? model + '-' + uniqueId.ToLowerInvariant() : model;
    }

    /// <summary>
    /// Write a snapshot into the unit's folder: the show first, then the JSON, each to a
    /// temporary file that is only committed once both are whole.
    /// </summary>
    public async Task<string> SaveAsync(DinPixieUnitBackup backup, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(backup);
        string serial = backup.UsbSerial;
        // The serial becomes a folder name, so a serial with path characters is refused here
        // before anything touches the disk.
        if (!DinPixieSerial.IsPortableName(serial))
            throw new ArgumentException($"The serial '{serial}' cannot be used as a folder name — refusing to save a backup under it.", nameof(backup));

        string folder = Path.Combine(Directory, FolderFor(serial, backup.UniqueId));
        System.IO.Directory.CreateDirectory(folder);
        // The stamp is in UTC and invariant culture, for example 2024-03-05 14:07:09 UTC becomes
        // "20240305T140709Z", so the names sort in time order whatever the local zone.
        string stamp = backup.TakenUtc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        string id = Guid.NewGuid().ToString("N");
        string jsonTmp = Path.Combine(folder, $"{stamp}-{id}.eumbak.tmp");
        string showTmp = Path.Combine(folder, $"{stamp}-{id}.eum.tmp");
        try
        {
            if (backup.Show is { } show)
            {
                // CreateNew fails if the name already exists. The GUID in the name keeps two saves
                // within the same second from colliding.
                await using (FileStream file = new(showTmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await file.WriteAsync(show.Bytes, ct).ConfigureAwait(false);
                    file.Flush(flushToDisk: true);
                }
            }

            // The show lives in its own file, so the JSON carries only its descriptor.
            DinPixieUnitBackup stored = backup.Show is { } descriptor ? backup with { Show = descriptor with { Bytes = [] } } : backup;
            await using (FileStream json = new(jsonTmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializerOptions options = Json;
                DinPixieUnitBackupStore.Envelope envelope = new()
                {
                    Format = "ralbenor.dinpixie.unit-backup",
                    FormatVersion = 2,
                    Backup = stored
                };
                await JsonSerializer.SerializeAsync(json, envelope, options, ct).ConfigureAwait(false);
                json.Flush(flushToDisk: true);
            }
            // Checked once more before the commit, so a cancellation that arrives after both files
            // are written still leaves nothing behind.
            ct.ThrowIfCancellationRequested();
            lock (this.directoryLock)
            {
                // Prune runs under the same lock as Commit, so a show being committed in this call
                // cannot be taken for an orphan. Shows whose recycle is pending are left for the
                // queue.
                Prune(folder);
                return Commit(folder, stamp, backup.Show is null ? null : showTmp, jsonTmp);
            }
        }
        finally
        {
            File.Delete(jsonTmp);
            File.Delete(showTmp);
        }
    }

    /// <summary>True when <paramref name="path"/> names a file or a directory.</summary>
    private static bool Exists(string path) => File.Exists(path) || System.IO.Directory.Exists(path);

    /// <summary>Remove the .eum shows in <paramref name="folder"/> whose JSON is gone,
    /// unless a recycle of them is still pending.</summary>
    private void Prune(string folder)
    {
        foreach (string show in System.IO.Directory.EnumerateFiles(folder, "*.eum"))
        {
            if (File.Exists(Path.ChangeExtension(show, ".eumbak")) || IsPending(show)) continue;
            RemoveOrphan(show);
        }
    }

    /// <summary>
    /// Read an archive whole: the JSON and the settings, and the running show checked
    /// against its length and checksum.
    /// </summary>
    public static DinPixieUnitBackup Load(string path) => Load(path, includeShow: true);

    private static DinPixieUnitBackup Load(string path, bool includeShow)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        DinPixieUnitBackupStore.Envelope envelope = Deserialize(path);
        DinPixieUnitBackup loaded = envelope.Backup!;

        DinPixieBackupShow? show = loaded.Show;
        if (show is null) return loaded;

        // Format 2 and later keep the show out of the JSON, so an empty or missing Bytes there
        // means "look for the .eum beside it". Older archives, or exports that inline the show,
        // carry the bytes in the JSON and are checked directly.
        if (envelope.FormatVersion >= 2 && show.Bytes is not { Length: > 0 })
        {
            // A caller that does not want the show gets the descriptor as stored, with no read of
            // the companion file and no checksum check.
            if (!includeShow) return loaded;

            // From format 2 on the show is kept in an .eum file beside the JSON.
            string companion = Path.ChangeExtension(path, ".eum");
            if (!File.Exists(companion))
                throw new InvalidDataException($"'{path}' holds no show and its .eum companion is missing — the archive is incomplete.");

            return Verified(path, loaded, File.ReadAllBytes(companion));
        }

        // Inline shows are still verified against length and CRC when included; when excluded, the
        // bytes are cleared so the caller only ever sees the descriptor.
        return !includeShow ? loaded with { Show = show with { Bytes = [] } } : Verified(path, loaded, show.Bytes);
    }

    /// <summary>
    /// Write the whole unit, show included, to a file of the caller's choosing.
    /// </summary>
    public static async Task ExportAsync(DinPixieUnitBackup backup, string path, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentException.ThrowIfNullOrEmpty(path);
        // An export writes the show inline, so a show whose bytes do not match its own length and
        // CRC is refused rather than written out as if valid.
        if (backup.Show is { } show && (show.Bytes.Length != show.Length || Crc32Mpeg2.Compute(show.Bytes) != show.Crc32))
            throw new ArgumentException("The running show does not check out against its own CRC32 — refusing to export it.", nameof(backup));

        // Write-then-move: an interrupted export must not replace the target with
        // something half there.
        string tmp = $"{path}.export.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (FileStream json = new(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializerOptions options = Json;
                DinPixieUnitBackupStore.Envelope envelope = new()
                {
                    Format = "ralbenor.dinpixie.unit-backup",
                    FormatVersion = 2,
                    Backup = backup
                };
                await JsonSerializer.SerializeAsync(json, envelope, options, ct).ConfigureAwait(false);
                json.Flush(flushToDisk: true);
            }
            ct.ThrowIfCancellationRequested();
            // The move replaces the target only once the temporary file is whole and flushed.
            File.Move(tmp, path, overwrite: true);
        }
        finally { File.Delete(tmp); }
    }

    private static DinPixieUnitBackup Verified(string path, DinPixieUnitBackup loaded, byte[] show)
    {
        DinPixieBackupShow descriptor = loaded.Show!;
        if (show.Length != descriptor.Length || Crc32Mpeg2.Compute(show) != descriptor.Crc32)
            throw new InvalidDataException($"'{path}'s running show does not check out against its checksum — the file was cut short, or it was never its companion.");

        return loaded with { Show = descriptor with { Bytes = show } };
    }

    private static Envelope Deserialize(string path)
    {
        Envelope? envelope;
        try { envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(path), Json); }
        catch (JsonException e) { throw new InvalidDataException($"'{path}' is not readable as a unit backup: {e.Message}", e); }

        if (envelope is null || envelope.Format != "ralbenor.dinpixie.unit-backup")
            throw new InvalidDataException($"'{path}' is not a unit backup file (read format '{envelope?.Format}', need 'ralbenor.dinpixie.unit-backup').");
        // Older versions are accepted, and Load decides per version where the show lives. Newer
        // ones are refused.
        if (envelope.FormatVersion > 2)
            throw new InvalidDataException($"'{path}' is format {envelope.FormatVersion}; this build reads up to 2 and refuses to guess at anything newer.");
        return envelope.Backup is not null ? envelope : throw new InvalidDataException($"'{path}' has no backup in it.");
    }

    /// <summary>
    /// Give an archive your own name. Write-then-move, and only over the file it came
    /// from: a rename that could be interrupted mid-write must not replace the archive
    /// with something half there.
    /// </summary>
    public void Rename(string path, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        using Lock.Scope _ = this.directoryLock.EnterScope();
        Envelope envelope = Deserialize(path);
        // Renaming also changes Kind to Named, which takes the archive out of PruneAuto's reach.
        Envelope withName = envelope with { Backup = envelope.Backup! with { Name = name.Trim(), Kind = DinPixieBackupKind.Named } };
        string tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(withName, Json));
            // Only the JSON is rewritten. The .eum companion keeps the same base name, so it still
            // pairs with the archive.
            File.Move(tmp, path, overwrite: true);
        }
        finally { File.Delete(tmp); }
    }

    private sealed record Envelope
    {
        [JsonPropertyName("format")] public string? Format { get; init; }
        [JsonPropertyName("formatVersion")] public int FormatVersion { get; init; }
        [JsonPropertyName("backup")] public DinPixieUnitBackup? Backup { get; init; }
    }

    /// <summary>
    /// Every file an archive consists of: the JSON, plus the .eum show beside it when
    /// there is one.
    /// </summary>
    public IReadOnlyList<string> FilesOf(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        string show = Path.ChangeExtension(path, ".eum");
        return File.Exists(show) ? [path, show] : [path];
    }

    /// <summary>
    /// Move an archive and its show through the recycle queue, like every other file the
    /// app removes.
    /// </summary>
    public Task<RecycleOutcome> RecycleAsync(string path) => Queue().RecycleAsync(FilesOf(path));

    /// <summary>Delete an archive and its show for good through the recycle queue.</summary>
    public Task<RecycleOutcome> DeletePermanentlyAsync(string path) => Queue().DeletePermanentlyAsync(FilesOf(path));

    /// <summary>
    /// Recycling and permanent deletion both need the queue. Before AttachRecycleBin is called they
    /// throw instead of deleting directly.
    /// </summary>
    private IRecycleBinQueue Queue() => Volatile.Read(in recycleBin) ?? throw new InvalidOperationException("The recycle queue is not attached.");

    /// <summary>
    /// Retention for the snapshots RALBENOR writes itself: all automatic snapshots in
    /// <paramref name="folder"/> past the first <paramref name="keep"/> are deleted.
    /// Anything else is never touched.
    /// </summary>
    /// <param name="protect">Spared outright.</param>
    public IReadOnlyList<string> PruneAuto(string folder, int keep, string? protect)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        // A keep of zero is allowed and removes every automatic snapshot in the folder except the
        // protected one.
        ArgumentOutOfRangeException.ThrowIfNegative(keep);

        // This assumes List() returns newest first, so Skip(keep) keeps the newest. Protect is
        // applied after Skip, so a protected snapshot beyond the first keep is spared without
        // anything else being kept in its place.
        var removed = List()
            .Where(i => string.Equals(i.Folder, folder, StringComparison.OrdinalIgnoreCase) && i.Backup?.Kind == DinPixieBackupKind.Auto)
            .Skip(keep).Select(i => i.Path)
            .Where(p => protect is null || !string.Equals(Path.GetFullPath(p), Path.GetFullPath(protect), StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (string path in removed)
            lock (this.directoryLock)
            {
                File.Delete(path);
                File.Delete(Path.ChangeExtension(path, ".eum"));
            }
        return removed;
    }
}
