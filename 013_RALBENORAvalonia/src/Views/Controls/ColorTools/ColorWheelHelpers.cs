namespace RALBENOR.Avalonia.Views.Controls.ColorTools;

using System.Collections.Generic;
using System.Drawing;
using System;

public static class ColorWheelHelpers
{
    /// <summary>
    /// Builds BGRA pixel data for a hue and saturation color wheel that fills
    /// a rectangle of the given size, starting with the bottom row.
    /// 
    /// Hue follows the angle around the center and saturation grows with the
    /// distance from the center. Pixels outside the circle take the color of
    /// the nearest point on its edge.
    /// </summary>
    /// <returns>The pixel bytes, four per pixel in blue, green, red, alpha order.</returns>
    public static List<byte> GetHsvData(double width, double height)
    {
        List<byte> bgraMaxPixelData = new();
        // Capacity is four bytes per pixel of the rounded size, so 100 by 80 reserves 32,000
        // bytes.
        int kCount = (int)(Math.Round(width) * Math.Round(height)) * 4;
        bgraMaxPixelData.Capacity = kCount;

        // Rows run from the last one down to zero, so the first bytes describe the bottom row.
        for (int y = ((int)(Math.Round(height))-1); y >= 0; y--)
        {
            for (int x = 0; x < (Math.Round(width)); x++)
            {
                // The radius comes from the width only, so the centre sits at (radius, radius) on
                // both axes.
                ColorWheelHelpers.FillPixelForRing(x,y,(Math.Round(width)/2.0),bgraMaxPixelData);
            }
        }

        return bgraMaxPixelData;
    }

    private static void FillPixelForRing(int x, int y, double radius, List<byte> bgraMaxPixelData)
    {
        double distanceFromCenter = Math.Sqrt(Math.Pow(x - radius, 2) + Math.Pow(y - radius, 2));
        double newX = x;
        double newY = y;

        if (distanceFromCenter > radius)
        {
            // Scales the offset from the centre down to length radius. With radius 50, pixel (150,
            // 50) maps to (100, 50).
            newX = (radius / distanceFromCenter) * (x - radius) + radius;
            newY = (radius / distanceFromCenter) * (y - radius) + radius;
            distanceFromCenter = radius;
        }

        // This is 1 at the centre and 0 on the edge; the colour below gets the inverse, 0 at the
        // centre and 1 on the edge.
        double saturation = 1 - (distanceFromCenter / radius);

        // Rotate Color wheel so that red is at 3 o'clock instead of 12 o'clock
        double rotatedAngle = Math.Atan2(radius - newY, radius - newX) * 180 / Math.PI; // Angle between 180 and -180
        rotatedAngle += 180; // Angle between 360 and 0
        // Flooring gives whole-degree hue bands.
        rotatedAngle = Math.Floor(rotatedAngle);
        while(rotatedAngle > 360) rotatedAngle-=360;

        // Hue is a percentage of 359 with red at 0 degrees
        double hue = rotatedAngle / 360.0;
        // Whole degrees 0 to 360 are scaled onto 0 to 359, so 180 becomes 179.5.
        HsvColor hsvValue = new HsvColor(hue * 359, (1 - saturation), 1);
        
        Color rgbColor = hsvValue.ToRgbColor();
        bgraMaxPixelData.Add(rgbColor.B);
        bgraMaxPixelData.Add(rgbColor.G);
        bgraMaxPixelData.Add(rgbColor.R);
        // Alpha is always fully opaque.
        bgraMaxPixelData.Add(255);
    }
}
