/*
 * Scores how steady a stage render is by reading rendered frames back from the GPU and counting
 * suspect pixels. Measure renders the scene once from the camera and once through a camera nudged
 * sideways, then flags pixels whose colour has no close match nearby in the nudged frame. For each
 * fixture that draws a beam, it renders that fixture alone with and without haze and flags pixels
 * much dimmer in haze than their surroundings. Both flag masks are reduced to clustered pixels,
 * counted, and optionally painted over the first frame.
 */
using System;
using System.Linq;
using System.Numerics;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Stage.Gpu;
using static System.ArgumentNullException;
using static System.ArgumentOutOfRangeException;

namespace RALBENOR.Rendering.Stage;

public static class SteadinessMeter
{
    /// <summary>
    /// Divided by the target width to give the jitter passed to JitteredCamera; its Projection
    /// shows how that maps to screen pixels.
    /// </summary>
    public const float ShiftPixels = 0.1f;
    internal const float UnitWeight = 1f;
    internal const int PatternSize = 24;
    internal const int SearchRadius = 3;
    internal const int BlockSize = 6;
    internal const int MinNeighbours = 3;
    internal const int ShadowSpread = 2;

    public static DrawnSteadiness Measure(IRhi rhi, StageScene scene, ICamera camera, int width, int height, bool withPicture = false) =>
        MeasureSteadiness(rhi, scene, camera, width, height, null, null, withPicture);

    /// <summary>
    /// Callers may pass drift and lit masks of width*height to collect flags. Flags are only ever
    /// set, never cleared, and lit accumulates across every fixture. The renderer is disposed only
    /// after all readbacks finish.
    /// </summary>
    internal static DrawnSteadiness MeasureSteadiness(IRhi rhi, StageScene scene, ICamera camera, int width, int height, bool[] drift, bool[] lit, bool withPicture = false)
    {
        ThrowIfNull(rhi, nameof(rhi));
        ThrowIfNull(scene, nameof(scene));
        ThrowIfNull(camera, nameof(camera));
        ThrowIfLessThan(width, 1, nameof(width));
        ThrowIfLessThan(height, 1, nameof(height));

        using var renderer = new StageRenderer(rhi, 4);
        var image = Readback(rhi, renderer, scene, camera, width, height);
        var forward = Readback(rhi, renderer, scene, new JitteredCamera(camera, ShiftPixels / width), width, height);
        drift ??= new bool[width * height];
        lit ??= new bool[width * height];
        CountStablePixels(image, forward, width, height, drift);

        // Single-fixture renders drop the grid, and the clear pass also zeroes haze, so the hazed
        // minus cleared difference holds only that fixture's haze.
        var gridless = scene.Look with { Grid = false };
        var hazeless = gridless with { HazeDensity = 0 };
        foreach (var fixture in scene.Fixtures)
        {
            if (!StageRenderer.DrawsBeam(in fixture, scene.Look))
                continue;
            var single = scene with { Fixtures = [fixture], Look = gridless };
            var hazed = Readback(rhi, renderer, single, camera, width, height);
            var clearScene = single with { Look = hazeless };
            var cleared = Readback(rhi, renderer, clearScene, camera, width, height);
            CountFlickerPixels(hazed, cleared, width, height, lit);
        }
        var driftGroups = new bool[width * height];
        var litGroups = new bool[width * height];
        // window and twins count clustered pixels only; the raw counts returned by
        // CountStablePixels and CountFlickerPixels are discarded.
        var window = CountClusteredPixels(drift, width, height, driftGroups);
        var twins = CountClusteredPixels(lit, width, height, litGroups);
        var picture = withPicture ? PaintMasks(image, driftGroups, litGroups) : null;
        return new DrawnSteadiness(window, twins, picture);
    }

    /// <summary>
    /// Pixel i occupies bytes 4i to 4i+3. Drift wins over lit: drift pixels get channel 0 full and
    /// channels 1 and 2 zero, lit pixels get the reverse, and other pixels copy the image. Alpha is
    /// always set to 255.
    /// </summary>
    private static byte[] PaintMasks(byte[] image, bool[] drift, bool[] lit)
    {
        var picture = new byte[image.Length];
        for (var i = 0; i < drift.Length; i++)
        {
            var p = i * 4;
            if (drift[i])
            {
                picture[p] = 255;
                picture[p + 1] = 0;
                picture[p + 2] = 0;
            }
            else if (lit[i])
            {
                picture[p] = 0;
                picture[p + 1] = 255;
                picture[p + 2] = 255;
            }
            else
            {
                picture[p] = image[p];
                picture[p + 1] = image[p + 1];
                picture[p + 2] = image[p + 2];
            }
            picture[p + 3] = 255;
        }
        return picture;
    }

    /// <summary>
    /// Each call allocates a fresh width*height*4 buffer, four bytes per pixel, and copies the
    /// rendered texture into it.
    /// </summary>
    private static byte[] Readback(IRhi rhi, StageRenderer renderer, StageScene scene, ICamera camera, int width, int height)
    {
        var tex = renderer.Render(scene, camera, width, height);
        var bytes = new byte[width * height * 4];
        rhi.ReadbackTexture2D(tex, bytes);
        return bytes;
    }

    /// <summary>
    /// Counts and flags pixels that have no match: an interior pixel is steady if any of the nine
    /// forward pixels in its 3x3 neighbourhood lies within 1 in linear-RGB L1 distance. The
    /// one-pixel border is never tested, so images under 3 pixels wide or high return 0.
    /// </summary>
    internal static int CountStablePixels(ReadOnlySpan<byte> image, ReadOnlySpan<byte> forward, int width, int height, bool[] drift = null)
    {
        var count = 0;
        for (var y = 1; y < height - 1; y++)
        {
            for (var x = 1; x < width - 1; x++)
            {
                var steady = false;
                for (var dy = -1; dy <= 1 && !steady; dy++)
                    for (var dx = -1; dx <= 1 && !steady; dx++)
                        steady = Separation(image, (y * width + x) * 4, forward, ((y + dy) * width + x + dx) * 4) <= 1f;
                if (!steady)
                {
                    count++;
                    if (drift != null)
                        drift[y * width + x] = true;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// A pixel is flagged when at least six of its eight neighbours three pixels away are visible
    /// haze and its own difference is under half their mean. For example, eight neighbours summing
    /// to 320 flag a centre of 19 (304 &lt; 320) but not a centre of 20 (320). Centres of -1 are
    /// skipped, and a three-pixel margin is never tested.
    /// </summary>
    internal static int CountFlickerPixels(ReadOnlySpan<byte> hazed, ReadOnlySpan<byte> cleared, int width, int height, bool[] lit = null)
    {
        var (difference, visible) = HazeDifference(hazed, cleared, width, height);
        var count = 0;
        for (var y = 3; y < height - 3; y++)
        {
            for (var x = 3; x < width - 3; x++)
            {
                var centre = difference[y * width + x];
                if (centre < 0f)
                    continue;
                var neighbours = 0;
                var sum = 0f;
                for (var dy = -3; dy <= 3; dy += 3)
                {
                    for (var dx = -3; dx <= 3; dx += 3)
                    {
                        var q = (y + dy) * width + x + dx;
                        if ((dx != 0 || dy != 0) && visible[q])
                        {
                            neighbours++;
                            sum += difference[q];
                        }
                    }
                }
                if (neighbours >= 6 && 2f * centre * neighbours < sum)
                {
                    count++;
                    if (lit != null)
                        lit[y * width + x] = true;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Keeps a flagged pixel only if its 5x5 window, clipped at the image edges and including the
    /// pixel itself, holds at least three flagged pixels, meaning two or more flagged neighbours.
    /// </summary>
    internal static int CountClusteredPixels(bool[] mask, int width, int height, bool[] groups = null)
    {
        var count = 0;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (!mask[y * width + x])
                    continue;
                var q = 0;
                for (var dy = -2; dy <= 2; dy++)
                {
                    for (var dx = -2; dx <= 2; dx++)
                    {
                        var cx = x + dx;
                        var cy = y + dy;
                        if (cx >= 0 && cy >= 0 && cx < width && cy < height && mask[cy * width + cx])
                            q++;
                    }
                }
                if (q >= 3)
                {
                    count++;
                    if (groups != null)
                        groups[y * width + x] = true;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Pixels with nonzero alpha in the clear render get -1 and are never visible. Elsewhere the
    /// difference sums, per channel, the sRGB-encoded linear excess of hazed over cleared (0 to
    /// 765). A pixel is visible when its raw byte increase over the three channels totals 24 or
    /// more.
    /// </summary>
    private static (float[] Difference, bool[] Visible) HazeDifference(ReadOnlySpan<byte> hazed, ReadOnlySpan<byte> cleared, int width, int height)
    {
        var difference = new float[width * height];
        var visible = new bool[width * height];
        for (var i = 0; i < difference.Length; i++)
        {
            var p = i * 4;
            if (cleared[p + 3] != 0)
            {
                difference[i] = -1f;
            }
            else
            {
                var sum = 0f;
                var delta = 0;
                for (var c = 0; c < 3; c++)
                {
                    sum += ToSrgbLevel(LinearLevels[hazed[p + c]] - LinearLevels[cleared[p + c]]);
                    delta += hazed[p + c] - cleared[p + c];
                }
                difference[i] = sum;
                visible[i] = delta >= 24;
            }
        }
        return (difference, visible);
    }

    /// <summary>
    /// Encodes a linear value with the sRGB transfer curve scaled to 0-255. Negatives clamp to 0,
    /// so a channel that is darker with haze adds nothing.
    /// </summary>
    private static float ToSrgbLevel(float linear)
    {
        var c = Math.Clamp(linear, 0f, 1f);
        return 255f * (c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f);
    }

    /// <summary>
    /// Returns |dr|+|dg|+|db| in linear units, from 0 to 3; b and d are the byte offsets of the two
    /// pixels. For example, bytes 255,0,0 against 0,0,0 give exactly 1, which still counts as
    /// steady.
    /// </summary>
    private static float Separation(ReadOnlySpan<byte> a, int b, ReadOnlySpan<byte> c, int d)
    {
        var dr = LinearLevels[a[b]] - LinearLevels[c[d]];
        var dg = LinearLevels[a[b + 1]] - LinearLevels[c[d + 1]];
        var db = LinearLevels[a[b + 2]] - LinearLevels[c[d + 2]];
        return MathF.Abs(dr) + MathF.Abs(dg) + MathF.Abs(db);
    }

    /// <summary>
    /// Decodes each sRGB byte to a linear 0-1 value once; for example, 128 maps to about 0.216.
    /// </summary>
    private static readonly float[] LinearLevels = Enumerable.Range(0, 256).Select(level => { var v = level / 255f; return v <= 0.04045f ? v / 12.92f : MathF.Pow((v + 0.055f) / 1.055f, 2.4f); }).ToArray();

    /// <summary>
    /// Keeps the inner camera's view and position; only the projection is shifted.
    /// </summary>
    private sealed class JitteredCamera(ICamera inner, float nudge) : ICamera
    {
        public Matrix4x4 View => inner.View;
        /// <summary>
        /// With System.Numerics row vectors, adding nudge times the fourth column to the first adds
        /// nudge*w to clip x. That moves every point by nudge in normalized device x, which is
        /// nudge*width/2 pixels.
        /// </summary>
        public Matrix4x4 Projection(float aspect)
        {
            var m = inner.Projection(aspect);
            m.M11 += nudge * m.M14;
            m.M21 += nudge * m.M24;
            m.M31 += nudge * m.M34;
            m.M41 += nudge * m.M44;
            return m;
        }
        public Vector3 Position => inner.Position;
    }
}
