/*
 * Reusable pixel buffer in which only the first Count entries are current. ReplaceAll copies in a
 * new batch, and ComputePositionFingerprint hashes the leading positions.
 */
namespace RALBENOR.Data.Models.LedMapping;

public sealed class LedPixelStore
{
    // The array is reused and only reallocated when a larger count is needed.
    public LedPixelData[] Pixels = [];
    public int Count;

    public void ReplaceAll(LedPixelData[] newPixels, int newCount)
    {
        ArgumentNullException.ThrowIfNull(newPixels);
        if (newCount < 0 || newCount > newPixels.Length)
            throw new ArgumentOutOfRangeException(nameof(newCount));

        // Because the array never shrinks, slots past Count may still hold pixels from earlier
        // batches.
        if (Pixels.Length < newCount)
            Pixels = new LedPixelData[newCount];

        Array.Copy(newPixels, 0, Pixels, 0, newCount);
        Count = newCount;
    }

    public long ComputePositionFingerprint(int sampleCount = 30)
    {
        // By default this hashes at most the first 30 pixels, and an empty store gives 0.
        int count = Math.Min(sampleCount, Count);
        long fp = 0;
        for (int i = 0; i < count; i++)
        {
            fp = fp * 31 + Pixels[i].X.GetHashCode();
            fp = fp * 31 + Pixels[i].Y.GetHashCode();
        }
        return fp;
    }
}
