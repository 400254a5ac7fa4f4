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
    /// Bytes the frame covers: NV12 holds a full luma plane plus a half-size chroma plane, the
    /// RGB/BGR formats three bytes a pixel, the 16-bit RGBA formats eight, every other format four.
    /// </summary>
    public int TotalBytes => GetTotalBytes(Format, Width, Height);

    /// <summary>Bytes a frame of the given format and size covers (see <see cref="TotalBytes"/>).</summary>
    public static int GetTotalBytes(PixelFormat format, int width, int height) => format switch
    {
        PixelFormat.NV12 => width * height * 3 / 2,
        PixelFormat.RGB or PixelFormat.BGR or PixelFormat.Rgb8 or PixelFormat.Bgr8 => width * height * 3,
        PixelFormat.Rgba16 or PixelFormat.Rgba16Float => width * height * 8,
        _ => width * height * 4,
    };

    /// <summary>True when the frame holds no pixels (a GPU-only decoder or no frame yet).</summary>
    public bool IsEmpty => Width == 0 || Height == 0 || Pixels.IsEmpty;
}
