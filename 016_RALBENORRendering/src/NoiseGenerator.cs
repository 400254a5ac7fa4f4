using System;

/// <summary>
/// Deterministic byte stream for the noise scenes' textures: the same seed
/// always yields the same bytes, so each scene's noise texture is stable
/// across runs.
/// </summary>
internal static class NoiseGenerator
{
    public const int TextureWidth = 256;
    public const int TextureHeight = 256;
    public const int TextureByteCount = 262144;

    /// <summary>
    /// Fills a buffer with <c>new System.Random(seed).Next() &amp; 0xFF</c> per byte.
    /// </summary>
    public static byte[] Generate(int seed)
    {
        // System.Random with an explicit seed repeats the same sequence each time; only the low
        // eight bits of each draw are kept.
        var rnd = new Random(seed);
        var buf = new byte[TextureByteCount];
        for (int i = 0; i < buf.Length; i += 1)
            buf[i] = (byte)(rnd.Next() & 0xFF);
        return buf;
    }
}
