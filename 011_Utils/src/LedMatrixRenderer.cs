using System;
using RALBENOR.Data.Models.LedMapping;

/// <summary>
/// Draws the LED layout of a trace frame as a PNG: each visible LED is a small square at its
/// mapped position (scaled to fit), coloured by the merged output where the merge had a
/// contribution for it, otherwise by the colour the layout holds.
/// </summary>
internal static class LedMatrixRenderer
{
    private const int MaxSide = 512;
    private const int Dot = 3;

    public static byte[] Encode(
        ReadOnlySpan<LedPixelData> pixels,
        int count,
        ReadOnlySpan<ushort> mergedR,
        ReadOnlySpan<ushort> mergedG,
        ReadOnlySpan<ushort> mergedB,
        ReadOnlySpan<bool> mergedHasContributions)
    {
        count = Math.Min(count, pixels.Length);
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < count; i++)
        {
            if (!pixels[i].IsVisible) continue;
            minX = Math.Min(minX, pixels[i].X); maxX = Math.Max(maxX, pixels[i].X);
            minY = Math.Min(minY, pixels[i].Y); maxY = Math.Max(maxY, pixels[i].Y);
        }
        if (minX > maxX)
        {
            minX = minY = 0;
            maxX = maxY = 0;
        }

        float spanX = Math.Max(maxX - minX, 1e-3f), spanY = Math.Max(maxY - minY, 1e-3f);
        float scale = (MaxSide - Dot) / Math.Max(spanX, spanY);
        int width = Math.Max(Dot, (int)MathF.Ceiling(spanX * scale) + Dot);
        int height = Math.Max(Dot, (int)MathF.Ceiling(spanY * scale) + Dot);
        var rgba = new byte[width * height * 4];

        for (int i = 0; i < count; i++)
        {
            ref readonly var p = ref pixels[i];
            if (!p.IsVisible) continue;
            bool merged = i < mergedHasContributions.Length && mergedHasContributions[i]
                          && i < mergedR.Length && i < mergedG.Length && i < mergedB.Length;
            byte r = merged ? (byte)(mergedR[i] >> 8) : p.R;
            byte g = merged ? (byte)(mergedG[i] >> 8) : p.G;
            byte b = merged ? (byte)(mergedB[i] >> 8) : p.B;
            int x0 = (int)((p.X - minX) * scale), y0 = (int)((p.Y - minY) * scale);
            for (int y = y0; y < Math.Min(y0 + Dot, height); y++)
            for (int x = x0; x < Math.Min(x0 + Dot, width); x++)
            {
                int o = (y * width + x) * 4;
                rgba[o] = r; rgba[o + 1] = g; rgba[o + 2] = b; rgba[o + 3] = 255;
            }
        }

        return PngEncoder.Encode(rgba, width, height);
    }
}
