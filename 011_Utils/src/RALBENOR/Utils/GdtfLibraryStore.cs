/*
 * Holds GDTF fixture entries in memory, keyed by FixtureTypeId, and saves them to a
 * gzip-compressed camelCase JSON file, by default inside the preferences folder. Initialize merges
 * the file's contents into the dictionary. AddOrUpdate, Remove and ClearAll change memory only,
 * and nothing reaches disk until PersistAsync writes a full snapshot. The concurrent dictionary
 * lets reads and edits overlap, while the semaphore lets only one persist run at a time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using Serilog;

namespace RALBENOR.Utils;

public sealed class GdtfLibraryStore : IGdtfFixtureLookup
{
    private readonly string filePath;
    private readonly ConcurrentDictionary<Guid, GdtfFixtureEntry> entries = new();
    private readonly SemaphoreSlim persistLock = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public GdtfLibraryStore() : this(Path.Combine(AppConstraints.PreferencesFolder, "gdtf-library.emulib"))
    {
    }

    internal GdtfLibraryStore(string path)
    {
        this.filePath = path;
    }

    public void Initialize()
    {
        // A missing file leaves the store empty without logging an error.
        if (!File.Exists(this.filePath))
        {
            return;
        }

        try
        {
            // The whole file is read into memory and decompressed into a second buffer before JSON
            // parsing.
            using var compressed = new MemoryStream(File.ReadAllBytes(this.filePath));
            using var gzip = new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionMode.Decompress);
            using var ms = new MemoryStream();
            gzip.CopyTo(ms);
            ms.Position = 0;

            var file = JsonSerializer.Deserialize<GdtfLibraryFile>(ms, JsonOptions);
            if (file is null)
            {
                return;
            }

            // Only a newer schema triggers a warning, and its fixtures are still loaded.
            if (file.SchemaVersion > 1)
            {
                Log.Warning(
                    "GDTF library file has newer schema version {Version}, expected {Expected}",
                    file.SchemaVersion,
                    1);
            }

            foreach (var entry in file.Fixtures)
            {
                // Entries are merged by id, so a later duplicate in the file overwrites an earlier
                // one and entries already in memory are kept.
                this.entries[entry.FixtureTypeId] = entry;
            }

            Log.Information("Loaded {Count} fixtures from GDTF library", this.entries.Count);
        }
        catch (Exception ex)
        {
            // Read, decompression and parse failures are logged and swallowed rather than thrown
            // to the caller.
            Log.Error(ex, "Failed to load GDTF library from {Path}", this.filePath);
        }
    }

    public void AddOrUpdate(GdtfFixtureEntry entry)
    {
        this.entries[entry.FixtureTypeId] = entry;
    }

    public bool Remove(Guid fixtureTypeId)
    {
        return this.entries.TryRemove(fixtureTypeId, out _);
    }

    public void ClearAll()
    {
        this.entries.Clear();
    }

    public IReadOnlyList<GdtfFixtureEntry> GetAll()
    {
        // Returns a copied list, so callers can iterate it while the dictionary changes.
        return this.entries.Values.ToList();
    }

    public GdtfFixtureEntry? GetById(Guid fixtureTypeId)
    {
        return this.entries.TryGetValue(fixtureTypeId, out var entry) ? entry : null;
    }

    public bool Contains(Guid fixtureTypeId)
    {
        return this.entries.ContainsKey(fixtureTypeId);
    }

    public IReadOnlyList<GdtfFixtureEntry> Search(string term)
    {
        // A null, empty or whitespace-only term returns every entry. Otherwise the term is matched
        // as a case-insensitive substring of the name or manufacturer.
        if (string.IsNullOrWhiteSpace(term))
        {
            return this.GetAll();
        }

        return this.entries.Values
            .Where(e => e.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || e.Manufacturer.Contains(term, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public IReadOnlyList<ChannelMetadata>? GetMetadataForMode(Guid fixtureTypeId, string modeName)
    {
        if (!this.entries.TryGetValue(fixtureTypeId, out var entry))
        {
            return null;
        }

        var mode = entry.Modes.FirstOrDefault(m => m.Name.Equals(modeName, StringComparison.OrdinalIgnoreCase));
        if (mode is null)
        {
            return null;
        }

        // Zero-based slot indices become one-based ids, so DmxSlotIndex 0 gives AttribId 1, and a
        // paired slot index of 3 gives PairedChannelId 4. Order follows mode.Channels, which
        // GdtfLibrary.Resolve relies on when pairing by index.
        return mode.Channels.Select(ch => new ChannelMetadata
        {
            Name = ch.Name,
            ChannelType = ch.ChannelType,
            DefaultValue = ch.DefaultValue,
            Is16BitCoarse = ch.Is16BitCoarse,
            Is16BitFine = ch.Is16BitFine,
            AttribId = ch.DmxSlotIndex + 1,
            PairedChannelId = ch.PairedSlotIndex.HasValue ? ch.PairedSlotIndex.Value + 1 : null,
            Presets = ch.Presets,
            FunctionGroups = ch.FunctionGroups,
            DmxChannelId = ch.DmxChannelId,
        }).ToList();
    }

    public async Task PersistAsync()
    {
        // Waits up to five seconds for a persist already in progress. On timeout this save is
        // dropped, not queued.
        var acquired = await this.persistLock.WaitAsync(TimeSpan.FromSeconds(5));
        if (!acquired)
        {
            Log.Warning("GDTF library persist skipped — another write in progress");
            return;
        }

        try
        {
            // Schema version 1 is the version Initialize accepts without a warning.
            var file = new GdtfLibraryFile
            {
                SchemaVersion = 1,
                Fixtures = this.entries.Values.ToList(),
            };

            var json = JsonSerializer.SerializeToUtf8Bytes(file, JsonOptions);

            var dir = Path.GetDirectoryName(this.filePath);
            if (dir is not null)
            {
                Directory.CreateDirectory(dir);
            }

            // FileMode.Create replaces any existing file with the new snapshot.
            using var stream = new FileStream(this.filePath, FileMode.Create, FileAccess.Write);
            using var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionLevel.Optimal);
            await gzip.WriteAsync(json);

            Log.Debug("Persisted {Count} fixtures to GDTF library", this.entries.Count);
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, and the finally block always releases the
            // lock.
            Log.Error(ex, "Failed to persist GDTF library");
        }
        finally
        {
            this.persistLock.Release();
        }
    }
}
