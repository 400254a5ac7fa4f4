using System;

namespace RALBENOR.Data.ColorScience
{
    /// <summary>
    /// Provides static methods for converting between RGB and CIE 1931 color spaces.
    /// </summary>
    public static class CieColorConverter
    {
        /// <summary>
        /// Decodes a gamma-encoded normalized sRGB component into linear light.
        /// </summary>
        /// <param name="value">Normalized sRGB component in the range from <c>0.0</c> to <c>1.0</c>.</param>
        /// <returns>Linear light value in the range from <c>0.0</c> to <c>1.0</c>.</returns>
        public static double GammaDecode(double value)
        {
            // Below 0.04045 the curve is linear with slope 1/12.92, avoiding the steep power near
            // zero; 0.5 decodes to about 0.214.
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// Encodes a linear-light normalized sRGB component into the sRGB transfer function.
        /// </summary>
        /// <param name="value">Linear-light normalized component in the range from <c>0.0</c> to <c>1.0</c>.</param>
        /// <returns>sRGB-encoded component in the range from <c>0.0</c> to <c>1.0</c>.</returns>
        public static double GammaEncode(double value)
        {
            // Inverse of GammaDecode; the 0.0031308 threshold is the decoded image of 0.04045, so
            // the two pieces meet without a jump.
            return value <= 0.0031308 ? value * 12.92 : 1.055 * Math.Pow(value, 1.0 / 2.4) - 0.055;
        }

        /// <summary>
        /// Converts normalized linear-light sRGB to CIE 1931 XYZ using a D65 reference.
        /// </summary>
        /// <param name="r">Linear red component in the range from <c>0.0</c> to <c>1.0</c>.</param>
        /// <param name="g">Linear green component in the range from <c>0.0</c> to <c>1.0</c>.</param>
        /// <param name="b">Linear blue component in the range from <c>0.0</c> to <c>1.0</c>.</param>
        /// <returns>CIE 1931 XYZ values.</returns>
        public static (double X, double Y, double Z) RgbToXyz(double r, double g, double b)
        {
            // D65 sRGB matrix; with r = g = b = 1 the rows sum to X 0.9505, Y 1.0, Z 1.089, which
            // is the white that ColorDistance divides by.
            double x = 0.4124 * r + 0.3576 * g + 0.1805 * b;
            double y = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            double z = 0.0193 * r + 0.1192 * g + 0.9505 * b;
            return (x, y, z);
        }

        /// <summary>
        /// Converts CIE 1931 XYZ to normalized linear-light sRGB using a D65 reference.
        /// </summary>
        /// <param name="x">CIE 1931 X component.</param>
        /// <param name="y">CIE 1931 Y component.</param>
        /// <param name="z">CIE 1931 Z component.</param>
        /// <returns>Linear-light sRGB values in the range from <c>0.0</c> to <c>1.0</c>.</returns>
        public static (double R, double G, double B) XyzToRgb(double x, double y, double z)
        {
            // Inverse of the RgbToXyz matrix; results can fall below 0 or above 1 for XYZ outside
            // the sRGB gamut and are not clamped here.
            double r = 3.2406 * x - 1.5372 * y - 0.4986 * z;
            double g = -0.9689 * x + 1.8758 * y + 0.0415 * z;
            double b = 0.0557 * x - 0.2040 * y + 1.0570 * z;
            return (r, g, b);
        }

        /// <summary>
        /// Converts normalized RGB color values to the CMY color space.
        /// </summary>
        /// <param name="r">The red component of the color, represented as a value between 0.0 and 1.0.</param>
        /// <param name="g">The green component of the color, represented as a value between 0.0 and 1.0.</param>
        /// <param name="b">The blue component of the color, represented as a value between 0.0 and 1.0.</param>
        /// <returns>
        /// A tuple containing the corresponding CMY color values, each ranging from 0.0 to 1.0.
        /// </returns>
        public static (double C, double M, double Y) RgbToCmy(double r, double g, double b)
        {
            // Plain subtractive complement with no clamping, so inputs outside 0 to 1 give
            // components outside 0 to 1.
            return (1.0 - r, 1.0 - g, 1.0 - b);
        }
    }
}
