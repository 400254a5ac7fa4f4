/*
 * Capture reads a GPU texture back into a reused RGBA byte buffer and marks it dirty. Update then
 * converts that buffer row by row into two bitmaps, cover and light. Draw paints cover normally
 * and light additively over it. Capture and Update share the buffer, its size and the dirty flag
 * under _sync, so they may run on different threads. Draw shows nothing until an Update after a
 * Capture has created both bitmaps.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Outputs;

/// <summary>
/// UI-only CPU preview image. This class is intentionally not an
/// IPlatformDisplayOutput and does not participate in the external display
/// output manager.
/// </summary>
public sealed class ReadbackImage : IDisposable
{
    private const int BytesPerPixel = 4;

    private static readonly RenderOptions PreviewRenderOptions = new()
    {
        BitmapBlendingMode = BitmapBlendingMode.Plus
    };

    private readonly object _sync = new();
    private byte[] _rgba = [];
    private PixelSize _rgbaSize;
    private bool _dirty;
    private WriteableBitmap? _cover;
    private WriteableBitmap? _light;
    private bool _disposed;

    public PixelSize Size => _cover?.PixelSize ?? default;

    public void Capture(IRhi rhi, TextureHandle texture, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(rhi);
        lock (_sync)
        {
            // Checked arithmetic makes an oversized width*height*4 throw instead of wrapping. For
            // example, 1920x1080 gives 8,294,400 bytes, and the buffer is reallocated only when
            // that length changes.
            int length = checked(width * height * 4);
            if (_rgba.Length != length)
                _rgba = new byte[length];
            rhi.ReadbackTexture2D(texture, _rgba);
            _rgbaSize = new PixelSize(width, height);
            _dirty = true;
        }
    }

    public unsafe bool Update()
    {
        lock (_sync)
        {
            if (!_dirty || _disposed)
                return false;
            // Clearing the flag first means each Capture yields at most one conversion, and false
            // tells the caller nothing new is ready.
            _dirty = false;

            PixelSize size = _rgbaSize;
            EnsureBitmap(ref _cover, size);
            EnsureBitmap(ref _light, size);

            using ILockedFramebuffer cover = _cover!.Lock();
            using ILockedFramebuffer light = _light!.Lock();
            // The source rows are tightly packed. Destination rows use each framebuffer's own
            // RowBytes, which may be wider, and the long multiply keeps large offsets from
            // overflowing int.
            int rowBytes = size.Width * 4;
            for (int y = 0; y < size.Height; y++)
            {
                Split(
                    _rgba.AsSpan(y * rowBytes, rowBytes),
                    new Span<byte>(
                        (void*)(cover.Address + (nint)((long)y * cover.RowBytes)),
                        rowBytes),
                    new Span<byte>(
                        (void*)(light.Address + (nint)((long)y * light.RowBytes)),
                        rowBytes));
            }
        }
        return true;
    }

    public void Draw(DrawingContext context, Rect destination)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (_cover is null || _light is null)
            return;

        var sourceRect = new Rect(0, 0, _cover.PixelSize.Width, _cover.PixelSize.Height);
        context.DrawImage(_cover, sourceRect, destination);
        // Light pixels carry alpha 0, so Plus blending adds their color on top of the cover image
        // rather than covering it.
        using (context.PushRenderOptions(PreviewRenderOptions))
            context.DrawImage(_light, sourceRect, destination);
    }

    /// <summary>
    /// Converts straight-alpha RGBA output into a classic additive split:
    /// <c>cover=min(rgb,a)</c> with the source alpha, and <c>light=rgb-cover</c>
    /// with alpha=0.
    /// </summary>
    public static void Split(ReadOnlySpan<byte> rgba, Span<byte> cover, Span<byte> light)
    {
        if (cover.Length < rgba.Length || light.Length < rgba.Length)
            throw new ArgumentException("Split destinations must be at least as large as the source.");

        for (int i = 0; i + 4 <= rgba.Length; i += 4)
        {
            byte alpha = rgba[i + 3];
            for (int channel = 0; channel < 3; channel++)
            {
                byte color = rgba[i + channel];
                // Example: pixel (200,50,0,100) gives cover (100,50,0,100) and light (100,0,0,0).
                // Channels at or below alpha go entirely to cover.
                byte pedestal = Math.Min(color, alpha);
                cover[i + channel] = pedestal;
                light[i + channel] = (byte)(color - pedestal);
            }

            cover[i + 3] = alpha;
            light[i + 3] = 0;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // The flag is set under the lock, so a concurrent Update either finishes first or sees
            // it and skips the released bitmaps.
            _disposed = true;
            _cover?.Dispose();
            _light?.Dispose();
            _cover = null;
            _light = null;
        }
    }

    private static void EnsureBitmap([NotNull] ref WriteableBitmap? bitmap, PixelSize size)
    {
        if (bitmap is not null && bitmap.PixelSize == size)
            return;

        bitmap?.Dispose();
        bitmap = new WriteableBitmap(
            size,
            new Vector(96, 96),
            PixelFormat.Rgba8888,
            AlphaFormat.Premul);
    }
}
