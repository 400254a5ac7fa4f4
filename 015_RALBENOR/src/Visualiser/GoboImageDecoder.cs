using System;
using System.Collections.Generic;
using System.Collections.Immutable;

using RALBENOR.Rendering.Stage.Gobos;

using SkiaSharp;

namespace RALBENOR.Visualiser;

/// <summary>
/// Decodes gobo image bytes into grey mip chains ready for the renderer.
/// </summary>
/// <remarks><para>
/// Each image is decoded with Skia, scaled to fit a square of the requested size and centred on it.
/// It is then converted to luma and, for drawings with clean edges, binarised. <see cref="GoboMips.Build"/>
/// then builds the mip chain. Only the resulting <c>byte[][]</c> chains are handed on, so the render side
/// never decodes images itself.
/// </para><para>
/// Binarising is skipped for images with a narrow tonal range or with many mid-tones, such as photographs.
/// For the rest, the edges are blurred in proportion to the scale the image was drawn at and re-thresholded
/// with a smooth step, so outlines stay crisp and do not break into rings across the mip levels.
/// </para></remarks>
public static class GoboImageDecoder
{
    /// <summary>Breadcrumb operation recorded when an image's bytes do not decode to a mip chain; the slot shows the generic gobo.</summary>
    public const string UndecodableOperation = "Gobo.ImageUndecodable";

    /// <summary>The largest fraction of pixels that may lie in the middle of the tonal range before the image counts as a
    /// picture rather than a drawing, and is left as it is.</summary>
    private const double MaxMidToneFraction = 0.15;

    /// <summary>The smallest distance between the dark and the bright end of the histogram that binarising needs.</summary>
    private const int MinLevelSpan = 64;

    /// <summary>The bias added to the normalised blurred level before the smooth step.</summary>
    private const float EdgeBias = 0.08f;

    /// <summary>Decodes every image, keyed by its sha256, into a mip chain of the default size.
    /// An image whose bytes do not decode is recorded as a breadcrumb and stored with a <c>null</c> chain.</summary>
    public static ImmutableDictionary<string, byte[][]> DecodeAll(IEnumerable<KeyValuePair<string, byte[]>> images)
    {
        ArgumentNullException.ThrowIfNull(images);
        ImmutableDictionary<string, byte[][]>.Builder builder = ImmutableDictionary.CreateBuilder<string, byte[][]>(StringComparer.Ordinal);
        foreach ((string Key, byte[] Bytes) in images)
        {
            byte[][]? mips = DecodeMipChain(Bytes);
            if (mips is null)
            {
                RALBENOR.Utils.Analytics.Breadcrumbs.Drop("UI", UndecodableOperation, $"{Bytes.Length} bytes, sha256 {Key}; its slots show the generic gobo");
            }
            // A null chain is still stored, so the key is present and its slots fall back to the
            // generic gobo.
            builder[Key] = mips!;
        }
        return builder.ToImmutable();
    }

    internal static void Binarise(byte[] alpha, int size, float scale)
    {
        Span<int> histogram = stackalloc int[256];
        histogram.Clear();
        foreach (byte value in alpha)
        {
            histogram[value]++;
        }

        // Levels holding no more than one pixel in 5000 count as noise, so for 512 by 512 up to 52
        // stray pixels at each end are ignored when finding d and f.
        int v = alpha.Length / 5000;
        int d = 0, f = 255, h = histogram[0];
        while (h <= v && d < 255) h += histogram[++d];
        int j = histogram[255];
        while (j <= v && f > 0) j += histogram[--f];
        int n = f - d;
        if (n < MinLevelSpan) return;

        int r = 0;
        // The middle three fifths of the span count as mid-tones; for d = 0 and f = 255 that is
        // levels 51 to 204.
        for (int c = d + n / 5; c <= f - n / 5; c++) r += histogram[c];
        if (r > alpha.Length * MaxMidToneFraction) return;

        // The blur radius follows the drawing scale, so an image enlarged four times gets radius
        // 3; it stays at least 1 and at most a sixteenth of the edge.
        int ar = Math.Clamp((int)MathF.Round(0.7f * scale - 0.5f), 1, size / 16);

        float[] buf = new float[alpha.Length], mid = new float[alpha.Length];
        for (int i = 0; i < alpha.Length; i++) buf[i] = alpha[i];
        // Three box blur passes in each direction give a bell-shaped blur that is much smoother
        // than a single box.
        for (int pass = 0; pass < 3; pass++)
        { BoxBlurPass(buf, mid, size, ar, true); BoxBlurPass(mid, buf, size, ar, false); }

        // The threshold sits halfway between the dark and bright levels found above, so a blurred
        // edge pixel near the middle lands at the centre of the smooth step.
        float thr = (d + f) * 0.5f;
        for (int i = 0; i < alpha.Length; i++)
        {
            // The bias shifts the step towards the dark side and the divisor sets its width to
            // 0.16 of the span; t runs from 0 to 1 over that band.
            float t = Math.Clamp(((buf[i] - thr) / n + EdgeBias) / 0.16f, 0f, 1f);
            // The smooth step maps t back onto the span from d to f, so the output keeps the
            // image's own dark and bright levels instead of pure black and white.
            alpha[i] = (byte)MathF.Round(d + n * (t * t * (3f - 2f * t)));
        }
    }

    private static void BoxBlurPass(float[] src, float[] dst, int size, int radius, bool horizontal)
    {
        int stride = horizontal ? 1 : size, step = horizontal ? size : 1, w = 2 * radius + 1;
        for (int i = 0; i < size; i++)
        {
            int origin = i * step;
            float acc = 0f;
            // The window is primed with edge samples clamped into the row, so pixels near the
            // border repeat the first value instead of reading past it.
            for (int k = -radius; k <= radius; k++) acc += src[origin + Math.Clamp(k, 0, size - 1) * stride];
            for (int l = 0; l < size; l++)
            {
                dst[origin + l * stride] = acc / w;
                // The running sum adds the sample entering the window and drops the one leaving
                // it, so each pixel costs the same whatever the radius.
                acc += src[origin + Math.Min(l + radius + 1, size - 1) * stride] - src[origin + Math.Max(l - radius, 0) * stride];
            }
        }
    }

    /// <summary>Decodes one image into a mip chain whose largest level is <paramref name="size"/> square.</summary>
    /// <param name="size">The edge length of the largest level.</param>
    /// <returns>The chain, or <c>null</c> when the bytes are empty or do not decode to an image.</returns>
    public static byte[][] DecodeMipChain(byte[] imageBytes, int size = 512)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        // The size is checked before any decoding, so an invalid size throws even for empty bytes
        // instead of returning null.
        GoboMips.Count(size);
        if (imageBytes.Length is 0) return null;
        try
        {
            using SKBitmap src = SKBitmap.Decode(imageBytes);
            if (src is null || src.Width <= 0 || src.Height <= 0) return null;

            using SKBitmap target = new(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
            float r = Math.Min((float)size / src.Width, (float)size / src.Height);
            using (SKCanvas g = new(target))
            {
                g.Clear(SKColors.Transparent);
                float w = src.Width * r, h = src.Height * r;
                using SKPaint paint = new() { FilterQuality = SKFilterQuality.High };
                g.DrawBitmap(src, SKRect.Create((size - w) / 2f, (size - h) / 2f, w, h), paint);
            }
            ReadOnlySpan<byte> span = target.GetPixelSpan();
            byte[] l = new byte[size * size];
            for (int i = 0; i < l.Length; i++)
            {
                int o = i * 4;
                // These integer weights sum to 256, so the shift divides by 256 and the added 128
                // rounds to nearest.
                l[i] = (byte)((span[o] * 54 + span[o + 1] * 183 + span[o + 2] * 19 + 128) >> 8);
            }
            // The scale factor passes on how much the source was enlarged, which sets the blur
            // radius used on the edges.
            Binarise(l, size, r);

            var b = new byte[size * size * 4];
            for (int i = 0; i < l.Length; i++)
            {
                int o = i * 4;
                b[o] = b[o + 1] = b[o + 2] = l[i];
                b[o + 3] = 255;
            }
            return GoboMips.Build(b, size);
        }
        catch (Exception)
        {
            // Bad image bytes must not break the caller; the slot falls back to the generic gobo.
            return null;
        }
    }
}
