namespace RALBENOR.Rendering.Models;

/// <summary>
/// One raster frame handed out by a pixel source or a video decoder. The pixels are borrowed
/// from the producer and stay valid only until its next frame.
/// </summary>
public readonly ref struct PixelFrame
{
    public ReadOnlySpan<byte> Pixels { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public PixelFormat Format { get; init; }

    /// <summary>
    /// Bytes the frame covers: NV12 holds a full luma plane plus a half-size chroma plane,
    /// every other format four bytes a pixel.
    /// </summary>
    public int TotalBytes => Format == PixelFormat.NV12
        ? Width * Height * 3 / 2
        : Width * Height * 4;

    /// <summary>True when the frame holds no pixels (a GPU-only decoder or no frame yet).</summary>
    public bool IsEmpty => Width == 0 || Height == 0 || Pixels.IsEmpty;
}
