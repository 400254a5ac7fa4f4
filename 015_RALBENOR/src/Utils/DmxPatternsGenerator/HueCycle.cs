/*
 * Produces a smooth colour cycle that repeats every 6000 ms, for 3-channel RGB or 4-channel RGBW
 * pixels. Each Get…For… method maps elapsed time to one channel's byte using piecewise-linear
 * ramps, built from the linear and inverse-linear helpers. FillDmxFrame computes one pixel into a
 * 4-byte scratch buffer, then copies it to every whole pixel of the frame. Every pixel gets the
 * same colour at any moment, and the output depends only on elapsedMs.
 */
namespace RALBENOR.Utils.DmxPatternsGenerator;

public sealed class HueCycle : IHueCycle, IDmxPattern
{
    private readonly int pixelSize;
    /// <summary>
    /// Peak levels for the short green and blue bumps in the RGBW cycle, which rise and fall within
    /// the first and last 500 ms.
    /// </summary>
    private const byte commonGreen = 80;
    private const byte commonBlue = 120;

    /// <summary>
    /// Scratch pixel that is reused on every call. The last colour stays in it between calls, and
    /// it starts at zeros.
    /// </summary>
    private readonly byte[] frame = new byte[4];

    public HueCycle(int pixelSize)
    {
        this.pixelSize = pixelSize;
    }

    private int PixelSize => pixelSize;

    /// <summary>
    /// Scales a 0–1 position onto the full DMX range 0–255.
    /// </summary>
    public byte GetLinearDmxValue(double normalizedX) => 
        GetLinearDmxValue(255, normalizedX);

    /// <summary>
    /// Rounds to the nearest byte with banker's rounding, so 255 × 0.5 = 127.5 becomes 128. The
    /// result must lie in 0–255 or Convert.ToByte throws, so normalizedX should stay within 0–1 for
    /// a max of up to 255.
    /// </summary>
    public byte GetLinearDmxValue(double max, double normalizedX) =>
        System.Convert.ToByte(System.Math.Round(GetLinearValue(max, normalizedX)));

    /// <summary>
    /// Rounds after subtracting, so with max 80 and x 0.5 the result is 80 − 40 = 40.
    /// </summary>
    public byte GetInverseLinearDmxValue(double max, double normalizedX) => 
        System.Convert.ToByte(System.Math.Round(GetInverseLinearValue(max, normalizedX)));

    public double GetLinearValue(double max, double normalizedX) => max * normalizedX;

    public double GetInverseLinearValue(double max, double normalizedX)
    {
        double linear = GetLinearValue(max, normalizedX);

        return max - linear;
    }

    /// <summary>
    /// Rounds before subtracting from 255, so x = 0.5 gives 255 − 128 = 127. The linear and inverse
    /// ramps therefore do not exactly mirror each other at the midpoint.
    /// </summary>
    public byte GetInverseLinearDmxValue(double normalizedX)
    {
        byte linear = GetLinearDmxValue(normalizedX);

        return System.Convert.ToByte(255 - linear);
    }

    /// <summary>
    /// Red rises from 0 to 255 over 0–1000 ms, holds at 255 until 3000 ms, falls over 3000–4000 ms
    /// and is 0 for the rest. At 3500 ms the fall gives 255 − round(127.5) = 127.
    /// </summary>
    public byte GetRedForRgb(long cycleTimeMs)
    {
        byte value = 0;
        // A negative elapsed time gives a negative remainder, which matches no range, so the
        // channel stays 0.
        long cycleTimeValue = cycleTimeMs % 6000;

        if (cycleTimeValue is >= 0 and <= 1000)
        {
            value = GetLinearDmxValue(cycleTimeValue / 1000.0);
        }
        else if (cycleTimeValue is > 1000 and <= 3000)
        {
            value = System.Convert.ToByte(255);
        }
        else if (cycleTimeValue is > 3000 and <= 4000)
        {
            value = GetInverseLinearDmxValue((cycleTimeValue - 3000) / 1000.0);
        }
        else if (cycleTimeValue is > 4000 and <= 6000)
        {
            value = 0;
        }

        return value;
    }

    /// <summary>
    /// Green is 0 until 1000 ms. It peaks at 255 at 1500 ms and is back to 0 at 2000 ms, then ramps
    /// to 255 by 3000 ms, holds until 5000 ms and fades out by 6000 ms. At 1250 ms it is round(0.5
    /// × 255) = 128.
    /// </summary>
    public byte GetGreenForRgb(long cycleTimeMs)
    {
        byte value = 0;
        long cycleTimeValue = cycleTimeMs % 6000;

        if (cycleTimeValue is >= 0 and <= 1000)
        {
            value = 0;
        }
        else if (cycleTimeValue is > 1000 and <= 1500)
        {
            value = GetLinearDmxValue((cycleTimeValue - 1000) / 500.0);
        }
        else if (cycleTimeValue is > 1500 and <= 2000)
        {
            value = GetInverseLinearDmxValue((cycleTimeValue - 1500) / 500.0);
        }
        else if (cycleTimeValue is > 2000 and <= 3000)
        {
            value = GetLinearDmxValue((cycleTimeValue - 2000) / 1000.0);
        }
        else if (cycleTimeValue is > 3000 and <= 5000)
        {
            value = System.Convert.ToByte(255);
        }
        else if (cycleTimeValue is > 5000 and <= 6000)
        {
            value = GetInverseLinearDmxValue((cycleTimeValue - 5000) / 1000.0);
        }

        return value;
    }

    /// <summary>
    /// Blue holds at 255 until 1500 ms, fades to 0 by 2000 ms and stays off until 4000 ms. It ramps
    /// back to 255 by 5000 ms and holds there, so the value at 6000 ms matches the value at 0.
    /// </summary>
    public byte GetBlueForRgb(long cycleTimeMs)
    {
        byte value = 0;
        long cycleTimeValue = cycleTimeMs % 6000;

        if (cycleTimeValue is >= 0 and <= 1500)
        {
            value = System.Convert.ToByte(255);
        }
        else if (cycleTimeValue is > 1500 and <= 2000)
        {
            value = GetInverseLinearDmxValue((cycleTimeValue - 1500) / 500.0);
        }
        else if (cycleTimeValue is > 2000 and <= 4000)
        {
            value = 0;
        }
        else if (cycleTimeValue is > 4000 and <= 5000)
        {
            value = GetLinearDmxValue((cycleTimeValue - 4000) / 1000.0);
        }
        else if (cycleTimeValue is > 5000 and <= 6000)
        {
            value = System.Convert.ToByte(255);
        }

        return value;
    }

    /// <summary>
    /// The RGBW red ramp follows the RGB shape, but it is shifted and its first and last legs are
    /// only 500 ms long. It peaks from 500 to 1500 ms and again at 5500 ms.
    /// </summary>
    public byte GetRedForRgbw(long cycleTimeMs)
    {
        byte value = 0;
        long cycleTimeValue = cycleTimeMs % 6000;

        if (cycleTimeValue is >= 0 and <= 500)
        {
            value = GetLinearDmxValue((cycleTimeValue) / 500.0);
        }
        else if (cycleTimeValue is > 500 and <= 1500)
        {
            value = System.Convert.ToByte(255);
        }
        else if (cycleTimeValue is > 1500 and <= 2500)
        {
            value = GetInverseLinearDmxValue((cycleTimeValue - 1500) / 1000.0);
        }
        else if (cycleTimeValue is > 2500 and <= 4500)
        {
            value = 0;
        }
        else if (cycleTimeValue is > 4500 and <= 5500)
        {
            value = GetLinearDmxValue((cycleTimeValue - 4500) / 1000.0);
        }
        else if (cycleTimeValue is > 5500 and <= 6000)
        {
            value = GetInverseLinearDmxValue((cycleTimeValue - 5500) / 500.0);
        }

        return value;
    }

    /// <summary>
    /// The first and last 500 ms each contain a small bump that peaks at commonGreen (80) rather
    /// than 255. At 125 ms the value is round(80 × 0.5) = 40.
    /// </summary>
    public byte GetGreenForRgbw(long cycleTimeMs)
    {
        byte value = 0;
        long cycleTimeValue = cycleTimeMs % 6000;

        if (cycleTimeValue is >= 0 and <= 250)
        {
            value = GetLinearDmxValue(commonGreen, (cycleTimeValue) / 250.0);
        }
        else if (cycleTimeValue is > 250 and <= 500)
        {
            value = GetInverseLinearDmxValue(commonGreen, (cycleTimeValue - 250) / 250.0); ;
        }
        else if (cycleTimeValue is > 500 and <= 1500)
        {
            value = GetLinearDmxValue((cycleTimeValue - 500) / 1000.0);
        }
        else if (cycleTimeValue is > 1500 and <= 3500)
        {
            value = System.Convert.ToByte(255);
        }
        else if (cycleTimeValue is > 3500 and < 4500)
        {
            value = GetInverseLinearDmxValue((cycleTimeValue - 3500) / 1000.0);
        }
        else if (cycleTimeValue is > 4500 and <= 5500)
        {
            value = 0;
        }
        else if (cycleTimeValue is > 5500 and <= 5750)
        {
            value = GetLinearDmxValue(commonGreen, (cycleTimeValue - 5500) / 250.0);
        }
        else if (cycleTimeValue is > 5750 and <= 6000)
        {
            value = GetInverseLinearDmxValue(commonGreen, (cycleTimeValue - 5750) / 250.0);
        }

        return value;
    }

    /// <summary>
    /// Like green, blue opens and closes with a bump that peaks at commonBlue (120), and between
    /// those it runs a full-range ramp from 2500 to 5500 ms.
    /// </summary>
    public byte GetBlueForRgbw(long cycleTimeMs)
    {
        byte value = 0;
        long cycleTimeValue = cycleTimeMs % 6000;

        if (cycleTimeValue is >= 0 and <= 250)
        {
            value = GetLinearDmxValue(commonBlue, (cycleTimeValue) / 250.0);
        }
        else if (cycleTimeValue is > 250 and <= 500)
        {
            value = GetInverseLinearDmxValue(commonBlue, (cycleTimeValue - 250) / 250.0); ;
        }
        else if (cycleTimeValue is > 500 and <= 2500)
        {
            value = 0;
        }
        else if (cycleTimeValue is > 2500 and <= 3500)
        {
            value = GetLinearDmxValue((cycleTimeValue - 2500) / 1000.0);
        }
        else if (cycleTimeValue is > 3500 and <= 5500)
        {
            value = System.Convert.ToByte(255);
        }
        else if (cycleTimeValue is > 5500 and <= 6000)
        {
            value = GetInverseLinearDmxValue((cycleTimeValue - 5500) / 500.0);
        }

        return value;
    }

    /// <summary>
    /// White is lit only near the cycle seam. It falls from 255 to 0 over 0–500 ms and rises back
    /// over 5500–6000 ms, so it is at full level when the cycle wraps.
    /// </summary>
    public byte GetWhiteForRgbw(long cycleTimeMs)
    {
        byte value = 0;
        long cycleTimeValue = cycleTimeMs % 6000;

        if (cycleTimeValue is >= 0 and <= 500)
        {
            value = GetInverseLinearDmxValue((cycleTimeValue) / 500.0);
        }
        else if (cycleTimeValue is > 500 and <= 5500)
        {
            value = 0;
        }
        else if (cycleTimeValue is > 5500 and <= 6000)
        {
            value = GetLinearDmxValue((cycleTimeValue - 5500) / 500.0);
        }

        return value;
    }

    public void FillDmxFrame(byte[] frame, long elapsedMs)
    {
        int pixelsCount = frame.Length / PixelSize;
        byte[] pixels = this.frame;

        // For any other pixel size the scratch buffer is not updated, and the previous values are
        // copied instead.
        if (PixelSize == 3)
        {
            this.frame[0] = GetRedForRgb(elapsedMs);
            this.frame[1] = GetGreenForRgb(elapsedMs);
            this.frame[2] = GetBlueForRgb(elapsedMs);
        }
        else if (PixelSize == 4)
        {
            this.frame[0] = GetRedForRgbw(elapsedMs);
            this.frame[1] = GetGreenForRgbw(elapsedMs);
            this.frame[2] = GetBlueForRgbw(elapsedMs);
            this.frame[3] = GetWhiteForRgbw(elapsedMs);
        }

        for (int i = 0; i < pixelsCount; i++)
        {
            for (int j = 0; j < PixelSize; j++)
            {
                int index = i * PixelSize + j;
                frame[index] = pixels[j];
            }
        }
    }
}
