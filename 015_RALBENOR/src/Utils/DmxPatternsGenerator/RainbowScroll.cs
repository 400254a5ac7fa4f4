/*
 * Draws a fixed rainbow strip whose start moves forward one pixel every 30 ms and wraps around the
 * frame. The strip is clipped at the frame's end instead of wrapping, and bytes outside it are not
 * touched.
 */
using System.Linq;
using RALBENOR.Models;

namespace RALBENOR.Utils.DmxPatternsGenerator;

public sealed class RainbowScroll : IDmxPattern
{
    private readonly int pixelSize;
    private int cycleCount;
    private int pixelNumber;
    private readonly byte[] rainbow;

    public RainbowScroll(int pixelSize)
    {
        this.pixelSize = pixelSize;
        rainbow = PixelSize switch
        {
            3 => DmxColors.RainbowRgb.ToArray(),

            4 => DmxColors.RainbowRgbw.ToArray(),

            _ => throw new System.NotSupportedException(pixelSize.ToString()),
        };
    }

    private int PixelSize => pixelSize;
    private int CycleCount { get => cycleCount; set => cycleCount = value; }
    private int PixelNumber { get => pixelNumber; set => pixelNumber = value; }
    private byte[] Rainbow => rainbow;

    public void FillDmxFrame(byte[] frame, long elapsedMs)
    {
        // Moves one pixel every 30 ms. With a 30-byte frame and 3-byte pixels there are 10 pixels,
        // and at 450 ms the step is 15 % 10 = 5, so the strip starts at byte 15.
        PixelNumber = System.Convert.ToInt32(elapsedMs / 30) % (frame.Length / PixelSize) * PixelSize;

        // Clips the copy so that a strip near the end does not run past the frame.
        int end = System.Math.Min(PixelNumber + Rainbow.Length, frame.Length);

        int FrameIndex = 0;
        for (int i = PixelNumber; i < end; i++)
            frame[i] = Rainbow[FrameIndex++];
    }
}
