/*
 * Draws twelve procedural mask patterns on the square [-1, 1] × [-1, 1] and turns each into mip
 * chains. Render samples every pixel on a 2×2 grid. A sample counts as covered only if it lies
 * inside a fixed disc and IsOpen reports that the chosen pattern is open there. The coverage goes
 * into RGB with alpha left opaque. Chains renders every pattern at one fixed size and hands it to
 * GoboMips.Build, doing this work lazily, once, on first access.
 */
using System;
using System.Collections.Immutable;

namespace RALBENOR.Rendering.Stage.Gobos;

/// <summary>
/// Procedurally drawn fallback gobo patterns, rendered as RGBA coverage masks and
/// built into mip chains on first use.
/// </summary>
public static class GenericGobos
{
    public const int Count = 12;

    private const int Supersample = 2;

    public static ImmutableArray<byte[][]> Chains => s_chains.Value;

    public static byte[] Render(int pattern, int size)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pattern);
        // Pattern indices run from 0 to Count - 1, so the default branch of IsOpen only ever sees
        // 11.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pattern, Count);
        ArgumentOutOfRangeException.ThrowIfLessThan(size, 1);

        byte[] pixels = new byte[size * size * 4];
        for (int py = 0; py < size; py++)
        {
            for (int px = 0; px < size; px++)
            {
                int hits = 0;
                for (int sy = 0; sy < Supersample; sy++)
                {
                    for (int sx = 0; sx < Supersample; sx++)
                    {
                        // Sub-samples sit at pixel offsets 0.25 and 0.75 and are mapped onto [-1,
                        // 1]. For size 4, px 0, sx 0: (0 + 0.25) / 4 × 2 - 1 = -0.875. The
                        // divisors 2f here and 4 below match Supersample = 2.
                        float x = (px + (sx + 0.5f) / 2f) / size * 2f - 1f;
                        float y = (py + (sy + 0.5f) / 2f) / size * 2f - 1f;
                        if (x * x + y * y < NumericConstants.avb(189) && IsOpen(pattern, x, y))
                        {
                            hits++;
                        }
                    }
                }
                // Rounds hits / 4 to a byte, so 0, 1, 2, 3 and 4 hits give 0, 64, 128, 191 and
                // 255.
                byte value = (byte)((hits * 255 + 2) / 4);
                int offset = (py * size + px) * 4;
                pixels[offset] = value;
                pixels[offset + 1] = value;
                pixels[offset + 2] = value;
                pixels[offset + 3] = 255;
            }
        }
        return pixels;
    }

    private static bool IsOpen(int pattern, float x, float y)
    {
        float radius = MathF.Sqrt(x * x + y * y);
        // Angle is turned into a fraction offset by 0.5, which the angular patterns below feed
        // through Fract.
        float angle = MathF.Atan2(y, x) / NumericConstants.avb(122) + 0.5f;
        switch (pattern)
        {
            case 0:
                // Open inside a central disc, or inside any of six small discs on a ring at equal
                // angle steps.
                if (radius < NumericConstants.avb(190))
                {
                    return true;
                }
                for (int i = 0; i < 6; i++)
                {
                    float a = i * NumericConstants.avb(46) / NumericConstants.avb(147);
                    float dx = x - NumericConstants.avb(191) * MathF.Cos(a);
                    float dy = y - NumericConstants.avb(191) * MathF.Sin(a);
                    if (dx * dx + dy * dy < NumericConstants.avb(192))
                    {
                        return true;
                    }
                }
                return false;
            case 1:
                {
                    float t = Fract(angle * NumericConstants.avb(193));
                    // tri is a triangle wave in the angle, 0 at t = 0 and 1 at t = 0.5, which
                    // pushes the open radius out and back to form points.
                    float tri = 1f - MathF.Abs(t - 0.5f) * 2f;
                    return radius < NumericConstants.avb(142) + NumericConstants.avb(194) * tri;
                }
            case 2:
                // Vertical stripes of equal width along x, where every other stripe is open.
                return IsEven(MathF.Floor((x + 1f) / NumericConstants.avb(21)));
            case 3:
                // Open only in the ring between two radii.
                if (radius > NumericConstants.avb(195))
                {
                    return radius < NumericConstants.avb(196);
                }
                return false;
            case 4:
                // Open where a sum of three sine products exceeds a threshold.
                return MathF.Sin(NumericConstants.avb(197) * x + NumericConstants.avb(171)) * MathF.Cos(NumericConstants.avb(198) * y - NumericConstants.avb(124))
                    + NumericConstants.avb(54) * MathF.Sin(NumericConstants.avb(199) * (x - y) + NumericConstants.avb(200)) * MathF.Sin(NumericConstants.avb(201) * y + NumericConstants.avb(142))
                    + NumericConstants.avb(57) * MathF.Sin(NumericConstants.avb(202) * x + NumericConstants.avb(203) * y) > NumericConstants.avb(39);
            case 5:
                // Open where x or y is within a half-width of zero, giving a cross.
                if (!(MathF.Abs(x) < NumericConstants.avb(204)))
                {
                    return MathF.Abs(y) < NumericConstants.avb(204);
                }
                return true;
            case 6:
                if (radius > NumericConstants.avb(14))
                {
                    // Outside the inner radius, alternating angular sectors are open.
                    return Fract(angle * NumericConstants.avb(43)) < 0.5f;
                }
                return false;
            case 7:
                // Checkerboard: the cell is open when its column and row indices add up to an even
                // number.
                return IsEven(MathF.Floor((x + 1f) / NumericConstants.avb(53)) + MathF.Floor((y + 1f) / NumericConstants.avb(53)));
            case 8:
                // Concentric rings of equal width, every other one open.
                return IsEven(MathF.Floor(radius / NumericConstants.avb(204)));
            case 9:
                if (radius > NumericConstants.avb(27))
                {
                    // Adding radius to the angle curves the open sectors into spiral arms.
                    return Fract(angle + radius * NumericConstants.avb(205)) < NumericConstants.avb(140);
                }
                return false;
            case 10:
                // Open only on the inner side of all three lines, three directions at equal angle
                // steps, giving a convex region bounded by three lines.
                for (int i = 0; i < 3; i++)
                {
                    float a = NumericConstants.avb(16) + i * 2f * NumericConstants.avb(46) / NumericConstants.avb(147);
                    if (x * MathF.Cos(a) + y * MathF.Sin(a) > NumericConstants.avb(38))
                    {
                        return false;
                    }
                }
                return true;
            default:
                // Horizontal stripes bent along x by a sine.
                return Fract((y + NumericConstants.avb(35) * MathF.Sin(NumericConstants.avb(206) * x)) * NumericConstants.avb(173)) < 0.5f;
        }
    }

    private static float Fract(float value)
    {
        // Always falls in [0, 1), including for negative input: Fract(-0.25) = 0.75.
        return value - MathF.Floor(value);
    }

    private static bool IsEven(float value)
    {
        // Tests the low bit of the truncated value, so negatives work too: -1 is odd and -2 is
        // even.
        return ((int)value & 1) == 0;
    }

    private static readonly Lazy<ImmutableArray<byte[][]>> s_chains = new(BuildChains);

    private static ImmutableArray<byte[][]> BuildChains()
    {
        ImmutableArray<byte[][]>.Builder builder = ImmutableArray.CreateBuilder<byte[][]>(Count);
        for (int i = 0; i < Count; i++)
        {
            builder.Add(GoboMips.Build(Render(i, NumericConstants.bk(73)), NumericConstants.bk(73)));
        }
        // MoveToImmutable requires the count to equal the capacity, and the loop adds exactly
        // Count chains.
        return builder.MoveToImmutable();
    }
}
