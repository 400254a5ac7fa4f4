using System.IO.Compression;
using RALBENOR.GDTF.Models;
using RALBENOR.GDTF.Parsing;

namespace RALBENOR.GDTF;

/// <summary>
/// Represents a GDTF (General Device Type Format) file.
/// Provides access to fixture type data and resources within the archive.
/// </summary>
public sealed class GdtfFile : IDisposable
{
    /// <summary>
    /// The archive stays open for the object's whole lifetime so the getters can read entries on
    /// demand. This class owns it and disposes it.
    /// </summary>
    private readonly ZipArchive _archive;
    private bool _disposed;

    /// <summary>
    /// Gets the parsed fixture type definition.
    /// </summary>
    public FixtureType FixtureType { get; }

    private GdtfFile(ZipArchive archive, FixtureType fixtureType)
    {
        _archive = archive;
        FixtureType = fixtureType;
    }

    #region Factory Methods

    /// <summary>
    /// Loads a GDTF file from the specified file path.
    /// </summary>
    /// <param name="filePath">The path to the GDTF file.</param>
    /// <returns>A new instance of <see cref="GdtfFile"/>.</returns>
    /// <exception cref="FileNotFoundException">The specified file was not found.</exception>
    /// <exception cref="GdtfParseException">The file could not be parsed as a valid GDTF file.</exception>
    public static GdtfFile Load(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"GDTF file not found: {filePath}", filePath);
        }

        var archive = ZipFile.OpenRead(filePath);
        try
        {
            var fixtureType = ParseDescriptionXml(archive);
            return new GdtfFile(archive, fixtureType);
        }
        catch
        {
            // Parsing failed, so no GdtfFile exists to take ownership of the archive. Disposing it
            // here releases the file handle, and the original exception is rethrown unchanged.
            archive.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Loads a GDTF file from the specified stream.
    /// </summary>
    /// <param name="stream">The stream containing GDTF data.</param>
    /// <param name="leaveOpen">If true, the stream is not closed when the <see cref="GdtfFile"/> is disposed.</param>
    /// <returns>A new instance of <see cref="GdtfFile"/>.</returns>
    /// <exception cref="GdtfParseException">The stream could not be parsed as a valid GDTF file.</exception>
    public static GdtfFile Load(Stream stream, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen);
        try
        {
            var fixtureType = ParseDescriptionXml(archive);
            return new GdtfFile(archive, fixtureType);
        }
        catch
        {
            // Same cleanup as the path overload. With leaveOpen false, disposing the archive also
            // closes the caller's stream.
            archive.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Loads a GDTF file from a byte array.
    /// </summary>
    /// <param name="data">The byte array containing GDTF data.</param>
    /// <returns>A new instance of <see cref="GdtfFile"/>.</returns>
    /// <exception cref="GdtfParseException">The data could not be parsed as a valid GDTF file.</exception>
    public static GdtfFile Load(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // The archive takes ownership of this stream because leaveOpen is false, so disposing the
        // returned GdtfFile closes it and no separate using is needed.
        var stream = new MemoryStream(data, writable: false);
        return Load(stream, leaveOpen: false);
    }

    private static FixtureType ParseDescriptionXml(ZipArchive archive)
    {
        // Lookup is by exact archive path, so the definition must sit at the archive root under
        // this name.
        var entry = archive.GetEntry("description.xml");
        if (entry is null)
        {
            throw new GdtfParseException("Invalid GDTF file: missing description.xml");
        }

        using var stream = entry.Open();
        return GdtfParser.Parse(stream);
    }

    #endregion

    #region File Access Methods

    /// <summary>
    /// Gets the binary data of a wheel image.
    /// </summary>
    /// <param name="mediaFileName">The name of the wheel image file without extension.</param>
    /// <returns>The image data, or null if not found.</returns>
    public byte[]? GetWheelImage(string mediaFileName)
    {
        ThrowIfDisposed();
        // The name is given without extension, and a PNG is preferred over an SVG of the same
        // name.
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaFileName);

        // Try PNG first, then SVG
        return GetEntryData($"wheels/{mediaFileName}.png")
            ?? GetEntryData($"wheels/{mediaFileName}.svg");
    }

    /// <summary>
    /// Gets the thumbnail image for the fixture.
    /// </summary>
    /// <returns>The thumbnail image data, or null if not available.</returns>
    public byte[]? GetThumbnail()
    {
        ThrowIfDisposed();

        var thumbnailName = FixtureType.Thumbnail;
        if (string.IsNullOrEmpty(thumbnailName))
        {
            return null;
        }

        // Thumbnail names carry no extension and are looked up at the archive root. If both a PNG
        // and an SVG exist, the PNG is returned.
        return GetEntryData($"{thumbnailName}.png")
            ?? GetEntryData($"{thumbnailName}.svg");
    }

    /// <summary>
    /// Gets the binary data of a model file.
    /// </summary>
    /// <param name="modelFileName">The model file name including extension.</param>
    /// <returns>The model data, or null if not found.</returns>
    public byte[]? GetModel(string modelFileName)
    {
        ThrowIfDisposed();
        // Folders are searched in a fixed order and the first match wins, so a same-named file
        // under models/3ds hides one under models/gltf.
        ArgumentException.ThrowIfNullOrWhiteSpace(modelFileName);

        // Try common model paths
        return GetEntryData($"models/3ds/{modelFileName}")
            ?? GetEntryData($"models/svg/{modelFileName}")
            ?? GetEntryData($"models/gltf/{modelFileName}")
            ?? GetEntryData($"models/{modelFileName}");
    }

    /// <summary>
    /// Opens a stream to read a resource file from the GDTF archive.
    /// </summary>
    /// <param name="path">The path to the resource within the archive.</param>
    /// <returns>A stream to read the resource, or null if not found.</returns>
    public Stream? OpenResource(string path)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var entry = _archive.GetEntry(path);
        // The caller owns the returned stream and must dispose it before this GdtfFile is
        // disposed.
        return entry?.Open();
    }

    /// <summary>
    /// Checks if a resource exists in the GDTF archive.
    /// </summary>
    /// <param name="path">The path to check within the archive.</param>
    /// <returns>True if the resource exists, false otherwise.</returns>
    public bool ResourceExists(string path)
    {
        ThrowIfDisposed();

        // Unlike the other accessors, a blank path returns false instead of throwing.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return _archive.GetEntry(path) is not null;
    }

    /// <summary>
    /// Lists all entries in the GDTF archive.
    /// </summary>
    /// <returns>A list of entry paths.</returns>
    public IReadOnlyList<string> ListEntries()
    {
        ThrowIfDisposed();
        // This is a snapshot copy. Each FullName includes its folder prefix, e.g.
        // "wheels/gobo1.png".
        return _archive.Entries.Select(e => e.FullName).ToList();
    }

    private byte[]? GetEntryData(string path)
    {
        var entry = _archive.GetEntry(path);
        if (entry is null)
        {
            return null;
        }

        using var stream = entry.Open();
        // entry.Length is the uncompressed size. Using it as the initial capacity avoids regrowing
        // the buffer during the copy.
        using var memory = new MemoryStream((int)entry.Length);
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    #endregion

    #region Dispose

    /// <summary>
    /// Releases all resources used by the <see cref="GdtfFile"/>.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before disposing so that repeat calls return early and later getters
        // throw ObjectDisposedException.
        _disposed = true;
        _archive.Dispose();
    }

    #endregion
}
