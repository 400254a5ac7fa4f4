using System;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.ColorScience
{
    /// <summary>
    /// Provides methods for calculating the perceptual distance between colors.
    /// </summary>
    public static class ColorDistance
    {
        /// <summary>
        /// White is taken from the same matrix used for conversion, so pure white maps to L 100, a
        /// 0, b 0 without rounding drift.
        /// </summary>
        private static readonly
            (double X, double Y, double Z) D65White = CieColorConverter.RgbToXyz(1.0, 1.0, 1.0);

        /// <summary>
        /// Converts an RGB color to the CIE L*a*b* color space.
        /// </summary>
        /// <param name="color">The color to convert.</param>
        /// <returns>The L* (lightness), a* (green-red), and b* (blue-yellow) components of the converted color.</returns>
        private static (double L, double A, double B) RgbToLab(RgbIntent color)
        {
            // Clamping keeps the power in GammaDecode from receiving negative bases, which would
            // give NaN.
            var sR = Math.Clamp(color.R, 0.0, 1.0);
            var sG = Math.Clamp(color.G, 0.0, 1.0);
            var sB = Math.Clamp(color.B, 0.0, 1.0);

            var linearR = CieColorConverter.GammaDecode(sR);
            var linearG = CieColorConverter.GammaDecode(sG);
            var linearB = CieColorConverter.GammaDecode(sB);

            var (x, y, z) = CieColorConverter.RgbToXyz(linearR, linearG, linearB);

            var xr = x / D65White.X;
            var yr = y / D65White.Y;
            var zr = z / D65White.Z;
            var fx = FPivot(xr);
            var fy = FPivot(yr);
            var fz = FPivot(zr);

            // Y is already relative to white, so L runs from 0 for black to 100 for white.
            var l = 116.0 * fy - 16.0;
            var a = 500.0 * (fx - fy);
            var bLab = 200.0 * (fy - fz);
            return (l, a, bLab);
        }

        /// <summary>
        /// Lab companding: the cube root above (6/29)^3, about 0.008856, and a linear segment below
        /// that meets it at the threshold.
        /// </summary>
        private static double FPivot(double t)
        {
            const double Delta = 6.0 / 29.0;
            return t > Delta * Delta * Delta
                ? Math.Cbrt(t)
                : t / (3.0 * Delta * Delta) + 4.0 / 29.0;
        }

        /// <summary>
        /// Calculates the CIE ΔE color difference between two RGB colors using gamma decoding and the CIELAB color space.
        /// </summary>
        /// <param name="a">The first color.</param>
        /// <param name="b">The second color.</param>
        /// <returns>The CIE ΔE color difference between <paramref name="a"/> and <paramref name="b"/>.</returns>
        public static double DeltaE(RgbIntent a, RgbIntent b)
        {
            var (l1, a1, b1) = RgbToLab(a);
            var (l2, a2, b2) = RgbToLab(b);

            var dL = l1 - l2;
            var da = a1 - a2;
            var db = b1 - b2;

            // Plain Euclidean distance in Lab (CIE76); black against white gives 100.
            return Math.Sqrt(dL * dL + da * da + db * db);
        }
    }
}
