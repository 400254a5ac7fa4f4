namespace RALBENOR.Rendering.Stage.Gobos;

// The mip chain of a square RGBA gobo image: level 0 is the image itself, each next level halves the edge by averaging
// 2x2 texels, down to one texel.
public static class GoboMips
{
    // How many levels a chain of this edge length has; the edge must be a positive power of two.
    public static int Count(int size)
    {
        if (size <= 0 || !int.IsPow2(size))
            throw new ArgumentOutOfRangeException(nameof(size), size, "A gobo's edge must be a positive power of two.");
        return int.Log2(size) + 1;
    }

    public static byte[][] Build(byte[] rgba, int size)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        int levels = Count(size);

        var chain = new byte[levels][];
        chain[0] = rgba;
        for (int level = 1; level < levels; level++)
        {
            byte[] src = chain[level - 1];
            int srcEdge = size >> (level - 1);
            int edge = srcEdge >> 1;
            var dst = new byte[edge * edge * 4];
            for (int y = 0; y < edge; y++)
            for (int x = 0; x < edge; x++)
            for (int c = 0; c < 4; c++)
            {
                int a = ((2 * y) * srcEdge + 2 * x) * 4 + c;
                int b = a + srcEdge * 4;
                // The four texels are summed and rounded to nearest.
                dst[(y * edge + x) * 4 + c] = (byte)((src[a] + src[a + 4] + src[b] + src[b + 4] + 2) >> 2);
            }

            chain[level] = dst;
        }

        return chain;
    }
}
