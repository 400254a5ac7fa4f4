using System;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Data.Services;
using RALBENOR.GDTF;
using RALBENOR.GDTF.Conversion;
using Serilog;

namespace RALBENOR.Services;

/// <summary>
/// Zip <c>.gdtf</c> ingestion: parses the file, converts it to an RALBENOR
/// fixture entry and stores it in the user's GDTF library.
/// </summary>
public sealed class GdtfImportService
{
    private readonly RALBENOR.Utils.GdtfLibraryStore _libraryStore;

    public GdtfImportService(RALBENOR.Utils.GdtfLibraryStore libraryStore)
    {
        _libraryStore = libraryStore;
    }

    /// <summary>
    /// Imports a .gdtf zip file. Returns the stored entry or null on
    /// failure (the caller surfaces a UI-level error).
    /// </summary>
    public GdtfFixtureEntry? Import(string gdtfFilePath)
    {
        try
        {
            // The using disposes the loaded file before returning, so the converted entry must not
            // depend on it staying open.
            using var gdtf = GdtfFile.Load(gdtfFilePath);
            var entry = GdtfToRalbenorConverter.Convert(gdtf);
            _libraryStore.AddOrUpdate(entry);
            // Persisting is fire-and-forget; the entry is already in the in-memory store, and a
            // failing write neither surfaces here nor turns the result into null.
            _ = _libraryStore.PersistAsync();
            Log.Information("Imported GDTF fixture: {Name} ({Manufacturer}) with {ModeCount} modes",
                entry.Name, entry.Manufacturer, entry.Modes.Count);
            return entry;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to import GDTF file: {Path}", gdtfFilePath);
            return null;
        }
    }
}
