/*
 * Fills every pixel of a DMX frame with one colour, and steps through four colours in a 4000 ms
 * loop that is worked out from elapsed time only. A subclass supplies the colour for steps 1 to 4
 * through GetColor. FillDmxFrame computes the step and copies that colour into each whole pixel in
 * turn.
 */
using System.Linq;
using RALBENOR.Models;

namespace RALBENOR.Utils.DmxPatternsGenerator;

public abstract class CycledPattern : IDmxPattern
{
    private readonly int pixelSize;
    private readonly int cycleDurationMs;
    /// <summary>
    /// Holds no state that carries over between frames, because FillDmxFrame sets it again on every
    /// call.
    /// </summary>
    private int cycleCount = 1;

    protected abstract byte[] GetColor(int cycleCount);

    public CycledPattern(int pixelSize)
    {
        this.pixelSize = pixelSize;
        // One second per step times four steps gives a 4000 ms cycle, whatever the pixelSize,
        // matching the four colours.
        cycleDurationMs = 1000 * 4;
    }

    private int PixelSize => pixelSize;
    private int CycleCount { get => cycleCount; set => cycleCount = value; }
    private int CycleDurationMs => cycleDurationMs;

    public void FillDmxFrame(byte[] frame, long elapsedMs)
    {
        // Integer division drops any leftover bytes, so with a 10-byte frame and 3-byte pixels
        // only bytes 0 to 8 are written and byte 9 is left as it was.
        int pixelsCount = frame.Length / PixelSize;

        // With a 4000 ms cycle, 2500 ms gives 2500 / 1000 = 2 (integer division), so step 3.
        CycleCount = System.Convert.ToInt32(((elapsedMs % CycleDurationMs) / 1000)) + 1;
        // Guards GetColor, which throws for anything outside 1 to 4.
        if (CycleCount > 4)
            CycleCount = 1;

        byte[] color = GetColor(CycleCount);

        for (int i = 0; i < pixelsCount; i++)
        {
            int offset = i * PixelSize;

            for (int j = 0; j < PixelSize; j++)
            {
                int index = offset + j;

                // Copies pixelSize bytes from the colour array into this pixel's slot.
                frame[index] = color[j];
            }
        }
    }
}

public sealed class CYMKCycle : CycledPattern
{
    public CYMKCycle(int pixelSize) : base(pixelSize)
    {
    }

    protected override byte[] GetColor(int cycleCount) => cycleCount switch
    {
        1 => DmxColors.Cyan.ToArray(),

        2 => DmxColors.Magenta.ToArray(),

        3 => DmxColors.Yellow.ToArray(),

        4 => DmxColors.Black.ToArray(),

        _ => throw new System.NotSupportedException(cycleCount.ToString()),
    };
}

public sealed class RGBWCycle : CycledPattern
{
    public RGBWCycle(int pixelSize) : base(pixelSize)
    {
    }

    protected override byte[] GetColor(int cycleCount) => cycleCount switch
    {
        1 => DmxColors.Red.ToArray(),

        2 => DmxColors.Green.ToArray(),

        3 => DmxColors.Blue.ToArray(),

        4 => DmxColors.White.ToArray(),

        _ => throw new System.NotSupportedException(cycleCount.ToString()),
    };
}
