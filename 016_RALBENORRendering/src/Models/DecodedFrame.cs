using System.Buffers;
using RALBENOR.Rendering.Abstractions;

namespace RALBENOR.Rendering.Models;

/// <summary>
///     A single decoded video frame ready for GPU upload.
///     Owns a pooled CPU-side pixel buffer, filled either via
///     <see cref="FromPixelFrame" /> or via <see cref="Create" />.
///     Implements <see cref="IDisposable" /> to return the pooled buffer.
/// </summary>
public sealed class DecodedFrame : IDisposable
{
    private static readonly ArrayPool<byte> s_pool = ArrayPool<byte>.Shared;
    private byte[]? _pixels;
    private bool _disposed;

    /// <summary>Decoded pixel data in the configured <see cref="Format" />.</summary>
    public byte[] Pixels => _pixels ?? throw new ObjectDisposedException(nameof(DecodedFrame));

    /// <summary>Frame width in pixels.</summary>
    public int Width { get; }

    /// <summary>Frame height in pixels.</summary>
    public int Height { get; }

    /// <summary>Source pixel format.</summary>
    public PixelFormat Format { get; }

    /// <summary>Presentation timestamp in media seconds.</summary>
    public double PresentationTime { get; }

    /// <summary>Seek generation this frame was decoded for (for staleness detection).</summary>
    public int SeekGeneration { get; }

    /// <summary>Total bytes in the source pixel data.</summary>
    public int TotalBytes => PixelFrame.GetTotalBytes(Format, Width, Height);

    private DecodedFrame(byte[] pixels, int width, int height,
        PixelFormat format, double presentationTime, int seekGeneration)
    {
        _pixels = pixels;
        Width = width;
        Height = height;
        Format = format;
        PresentationTime = presentationTime;
        SeekGeneration = seekGeneration;
    }

    /// <summary>
    ///     Create a DecodedFrame by copying the contents of a <see cref="PixelFrame" /> into
    ///     a pool-backed buffer so the source frame's lifetime is independent of the decoded
    ///     frame.
    /// </summary>
    public static DecodedFrame FromPixelFrame(PixelFrame frame, double presentationTime, int seekGeneration)
    {
        // Empty frames are rejected because renting and copying zero bytes would produce a frame
        // with nothing to upload.
        if (frame.Width == 0 || frame.Height == 0 || frame.Pixels.IsEmpty)
        {
            throw new ArgumentException("PixelFrame must have non-zero dimensions and non-empty pixel data");
        }

        int totalBytes = frame.TotalBytes;
        // Rent may return a larger array, so Pixels can be longer than TotalBytes and readers must
        // limit themselves to TotalBytes.
        byte[] buf = s_pool.Rent(totalBytes);
        frame.Pixels.CopyTo(buf.AsSpan(0, totalBytes));

        return new DecodedFrame(buf, frame.Width, frame.Height, frame.Format, presentationTime, seekGeneration);
    }

    /// <summary>
    ///     Create a DecodedFrame by copying the contents of a byte array
    ///     into a pool-backed buffer so the source array's lifetime is independent of the decoded
    ///     frame.
    /// </summary>
    public static DecodedFrame Create(byte[] sourcePixels, int width, int height,
        PixelFormat format, double presentationTime, int seekGeneration)
    {
        // NV12 holds a full-resolution luma plane plus a half-size chroma plane, so 1920x1080
        // needs 3,110,400 bytes; three-byte formats need 6,220,800, four-byte formats 8,294,400
        // and 16-bit RGBA 16,588,800.
        int totalBytes = PixelFrame.GetTotalBytes(format, width, height);
        byte[] buf = s_pool.Rent(totalBytes);
        // sourcePixels must hold at least totalBytes bytes, otherwise BlockCopy throws and the
        // rented buffer is not returned to the pool.
        Buffer.BlockCopy(sourcePixels, 0, buf, 0, totalBytes);

        return new DecodedFrame(buf, width, height, format, presentationTime, seekGeneration);
    }

    /// <summary>Return the pooled buffer and mark as disposed.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        if (_pixels != null)
        {
            // The buffer is not cleared on return, so the next renter may see this frame's pixels.
            s_pool.Return(_pixels, false);
            // Nulling the field makes Pixels throw ObjectDisposedException rather than expose a
            // buffer the pool may have handed out again.
            _pixels = null;
        }

        _disposed = true;
    }
}
