namespace RALBENOR.Data.Fixtures.Gdtf;

/// <summary>
/// Root of the <c>library.json</c> object graph: all GDTF fixture entries indexed by
/// manufacturer and fixture type ID. Written and read by <see cref="GdtfLibraryStore"/>.
/// </summary>
public sealed record GdtfLibraryFile
{
    /// <summary>
    /// Current on-disk schema version. Bumped when the serialised shape of
    /// <see cref="GdtfFixtureEntry"/> or <see cref="ChannelPreset"/> changes in a
    /// backward-incompatible way. Version 0 files predate the field; the store
    /// migrates them on first load by re-parsing their source GDTF files and
    /// writing the entries out at v1.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Schema version of the file; see <see cref="CurrentSchemaVersion"/>.</summary>
    public required int SchemaVersion
    {
        get;
        init;
    }

    /// <summary>All fixture entries from every registered GDTF source.</summary>
    public required System.Collections.Generic.List<GdtfFixtureEntry> Fixtures
    {
        get;
        init;
    }
}
