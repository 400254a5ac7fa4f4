/*
 * Fills a DMX frame with one solid color whose brightness rises and falls as a triangle wave,
 * stepping through five preset colors each time the wave completes a period. The color index and
 * the previous phase are kept between calls, so each call compares its phase with the one before
 * it to decide when to change color.
 */
using RALBENOR.Models;
using System;
using System.Linq;

namespace RALBENOR.Utils.DmxPatternsGenerator;

public sealed class ColorFades : IDmxPattern
{
    private float _currentValue = 1;
    private float _previousValue;

    private int _pixelSize;
    private int _colorNumber = 1;
    private int _speed = 5000;

    public ColorFades(int pixelSize)
    {
        _pixelSize = pixelSize;
    }

    private float CurrentValue { get => _currentValue; set => _currentValue = value; }
    private float PreviousValue { get => _previousValue; set => _previousValue = value; }
    private int PixelSize { get => _pixelSize; set => _pixelSize = value; }
    private int ColorNumber { get => _colorNumber; set => _colorNumber = value; }
    private int Speed { get => _speed; set => _speed = value; }

    public void FillDmxFrame(byte[] frame, long elapsedMs)
    {
        var pixelsCount = frame.Length / PixelSize;

        // Triangle wave over a period of 2*Speed: with Speed 5000 and elapsedMs 12500 the phase is
        // 2500, giving (5000-2500)/5000 = 0.5; it peaks at 1 at phase 5000 and is 0 at phase 0.
        this.CurrentValue =
            Convert.ToSingle(1.0 / Speed * (Speed - Math.Abs(elapsedMs % (2 * Speed) - Speed)));

        // A phase lower than the previous call's means the period wrapped, so the next color is
        // chosen.
        if (elapsedMs % (2 * Speed) < this.PreviousValue)
        {
            ColorNumber++;
        }

        this.PreviousValue = elapsedMs % (2 * Speed);
        // Wraps the color index from 5 back to 1.
        if (ColorNumber > 5)
        {
            ColorNumber = 1;
        }

        var color = ColorNumber switch
        {
            1 => DmxColors.Red.ToArray(),
            2 => DmxColors.Pink.ToArray(),
            3 => DmxColors.Orange.ToArray(),
            4 => DmxColors.Green.ToArray(),
            5 => DmxColors.Blue.ToArray(),
            _ => throw new NotSupportedException(ColorNumber.ToString())
        };

        for (int i = 0; i < color.Length; i++)
        {
            color[i] = (byte)(color[i] * this.CurrentValue);
        }
        
        // Bytes after the last whole pixel stay unchanged, and each color needs at least PixelSize
        // entries for the inner loop.
        for (var pixel = 0; pixel < pixelsCount; pixel++)
        {
            for (var pixelElement = 0; pixelElement < PixelSize; pixelElement++)
            {
                var idxVal = pixel * PixelSize + pixelElement;
                frame[idxVal] = color[pixelElement];
            }
        }
    }
}
