/*
 * Lights one byte at full 255, moving forward one byte every 100 ms and wrapping at the frame
 * length. Other bytes are not written.
 */
namespace RALBENOR.Utils.DmxPatternsGenerator;

public sealed class RgbScroll : IDmxPattern
{
    private byte color = byte.MaxValue;
    private int pixelNumber;
    private int offset = default;
    private readonly int pixelPerChannelCount = 3;

    private byte Color { get => color; set => color = value; }
    private int PixelNumber { get => pixelNumber; set => pixelNumber = value; }
    private int Offset { get => offset; set => offset = value; }
    private int PixelPerChannelCount => pixelPerChannelCount;

    public void FillDmxFrame(byte[] frame, long elapsedMs)
    {
        // At 2500 ms with a 512-byte frame, 25 % 512 = 25, so byte 25 is set.
        PixelNumber = System.Convert.ToInt32(elapsedMs / 100) % (frame.Length);
        frame[PixelNumber] = Color;
    }
}
