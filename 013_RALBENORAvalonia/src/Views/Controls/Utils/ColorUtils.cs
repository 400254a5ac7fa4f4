/*
 * Helpers for colours: random opaque colours in both the System.Drawing and Avalonia types, and a
 * fixed ARGB colour derived from a Guid.
 */
using System;
using Avalonia.Media;

namespace RALBENOR.Avalonia.Views.Controls.Utils {
    public static class ColorUtils {
        public static Color GetRandomAvaloniaColor() {
            var c = GetRandomSystemColor();
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public static System.Drawing.Color GetRandomSystemColor() {
            // Next(255) returns 0..254, so a channel never reaches 255. Alpha is always 255.
            var rnd = new System.Random();
            var r = rnd.Next(255);
            var g = rnd.Next(255);
            var b = rnd.Next(255);
            return System.Drawing.Color.FromArgb(255, (byte)r, (byte)g, (byte)b);
        }
        
        public static uint DeterministicArgb(Guid key)
        {
            // The hash is scaled by a fixed fraction, and the fractional part is turned into a hue
            // in 0..360. Example: hash 1 gives about 222.5 degrees, which through HsvToArgb
            // becomes R 85, G 131, B 242.
            double hue = (((uint)key.GetHashCode() * 0.618033988749895) % 1.0) * 360.0;
            return HsvToArgb(hue);
        }

        private static uint HsvToArgb(double h, double s = 0.65, double v = 0.95)
        {
            double c = v * s;
            double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
            double m = v - c;

            double r = 0, g = 0, b = 0;

            // h / 60 picks one of six 60-degree sectors. For h = 222.5 this is sector 3, so blue
            // gets c and green gets x. The default branch covers sector 5.
            switch ((int)(h / 60.0) % 6)
            {
                case 0: r = c; g = x; break;
                case 1: r = x; g = c; break;
                case 2: g = c; b = x; break;
                case 3: g = x; b = c; break;
                case 4: r = x; b = c; break;
                default: r = c; b = x; break;
            }

            byte R = (byte)Math.Round((r + m) * 255);
            byte G = (byte)Math.Round((g + m) * 255);
            byte B = (byte)Math.Round((b + m) * 255);

            // Packs the value as 0xAARRGGBB with alpha fixed at 0xFF.
            return 0xFF000000u | ((uint)R << 16) | ((uint)G << 8) | (uint)B;
        }
    }
}
