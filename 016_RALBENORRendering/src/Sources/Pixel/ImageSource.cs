using System.Buffers;
using System.Threading.Channels;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Security;

namespace RALBENOR.Rendering.Sources.Pixel;

/// <summary>
///     Pixel source that wraps a single static image file.
///     Decodes once on <see cref="Initialize()"/>, caches raw RGBA pixels, and
///     emits a single <see cref="IHasPixelContent.StateChanged"/> event.
/// </summary>
public sealed class ImageSource : IPixelContentSource
{
    /// <summary>
    /// The channel is unbounded, so writes never fail while it is open, and each notification
    /// carries this source.
    /// </summary>
    private readonly Channel<IContentSource> _stateChanged = Channel.CreateUnbounded<IContentSource>();
    private byte[]? _pixelData;
    private readonly ArrayPool<byte> _pool = ArrayPool<byte>.Shared;
    private bool _disposed;

    /// <inheritdoc />
    public required string Id { get; init; }

    /// <inheritdoc />
    public required string Name { get; init; }

    /// <inheritdoc />
    public SourceType Type => SourceType.Pixel;

    /// <inheritdoc />
    public PipelineType PipelineType => PipelineType.Pixel;

    /// <summary>Absolute or relative path to the image file.</summary>
    public required string FilePath { get; init; }

    /// <inheritdoc />
    public int Width { get; private set; }

    /// <inheritdoc />
    public int Height { get; private set; }

    /// <inheritdoc />
    public PixelFormat Format { get; private set; }

    /// <inheritdoc />
    public ChannelReader<IContentSource> StateChanged => _stateChanged.Reader;

    /// <inheritdoc />
    public void Initialize()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Validate file path and ensure it's an image file
        string validatedPath = InputValidator.ValidateFilePath(FilePath, AppDomain.CurrentDomain.BaseDirectory);
        FileHeaderValidator.ValidateImageFile(validatedPath);
        InputValidator.ValidateFileSize(validatedPath);

        using FileStream fs = File.OpenRead(validatedPath);
        StbImageSharp.ImageResult image =
            StbImageSharp.ImageResult.FromStream(
                fs, StbImageSharp.ColorComponents.RedGreenBlueAlpha);

        // A null result means decoding failed, so nothing is cached and no state-changed event is
        // written.
        if (image.Data == null)
            throw new InvalidDataException($"Failed to decode image file: {validatedPath}");

        Width = image.Width;
        Height = image.Height;
        Format = PixelFormat.RGBA8;

        // Four bytes per pixel because the decoder was asked for RGBA output; for example, a
        // 640x480 image needs 1,228,800 bytes.
        int requestedSize = Width * Height * 4;
        // The pooled array may be longer than requested, so readers must slice to Width * Height *
        // 4 and never use its length.
        _pixelData = _pool.Rent(requestedSize);
        // Copies only the decoded bytes; any extra tail left in the rented array holds stale data
        // from earlier renters.
        Array.Copy(image.Data, _pixelData, image.Data.Length);

        // The channel is unbounded, so every Initialize or Reload queues one more notification
        // until the reader drains them.
        _stateChanged.Writer.TryWrite(this);
    }

    /// <inheritdoc />
    public void Update(double deltaTime)
    {
        // Static images have no animation — nothing to update.
    }

    /// <inheritdoc />
    public PixelFrame GetCurrentFrame()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_pixelData == null)
            throw new InvalidOperationException($"Image source '{Id}' is not initialised.");

        int actualSize = Width * Height * 4;
        // Slicing to the exact frame size hides the oversized tail of the pooled array from
        // consumers.
        ReadOnlySpan<byte> pixels = new ReadOnlySpan<byte>(_pixelData, 0, actualSize);

        return new PixelFrame
        {
            Pixels = pixels,
            Width = Width,
            Height = Height,
            Format = Format
        };
    }

    /// <summary>Raise a new state-changed event, causing the compositor to re-upload the texture.</summary>
    public void Reload()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_pixelData != null)
        {
            // The buffer goes back to the pool before decoding again; if Initialize then throws,
            // the source stays uninitialised and GetCurrentFrame throws.
            _pool.Return(_pixelData, clearArray: false);
            _pixelData = null;
        }
        Initialize();
    }

    /// <summary>No unmanaged resources to release — we cache a managed byte array.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        if (_pixelData != null)
        {
            _pool.Return(_pixelData, clearArray: false);
            _pixelData = null;
        }
        // Completing the writer lets readers of StateChanged see the end of the stream after
        // disposal.
        _stateChanged.Writer.Complete();
        _disposed = true;
    }
}
