/*
 * Fills a DMX frame by copying the same color block of PixelSize bytes into every whole pixel,
 * without using the elapsed time.
 */
using System;

namespace RALBENOR.Utils.DmxPatternsGenerator;

public class ColorPattern : IDmxPattern
{
    private readonly int _pixelSize;
    private readonly byte[] _color;

    public ColorPattern(int pixelSize, byte[] color)
    {
        _pixelSize = pixelSize;
        _color = color;
    }

    private int PixelSize
    {
        get { return _pixelSize; }
    }

    private byte[] Color
    {
        get { return _color; }
    }

    public void FillDmxFrame(byte[] frame, long elapsedMs)
    {
        // Integer division drops a trailing partial pixel, so its bytes are left as they were.
        var pixelsCount = frame.Length / PixelSize;

        for (var pixel = 0; pixel < pixelsCount; pixel++)
        {
            var idxVal = pixel * PixelSize;
            Array.Copy(Color, 0, frame, idxVal, PixelSize);
        }
    }

}
