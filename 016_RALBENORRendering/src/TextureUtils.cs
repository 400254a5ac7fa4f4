/*
 * Holds shared checks for texture creation and upload. ValidateTextureDesc rejects mip counts
 * beyond the full chain, mipmapping on non-sampled textures, and array textures that are not plain
 * single-sample sampled color. ValidateDataSize checks a layer and mip index against a texture's
 * counts and requires the byte count to match the mip's size exactly.
 */
using RALBENOR.Rendering.Rhi;

internal static class TextureUtils
{
    /// <summary>
    /// Halves once per level and never goes below 1; for example, width 1920 at mip 3 gives 240,
    /// and width 5 at mip 3 gives 1.
    /// </summary>
    public static int MipDimension(int baseWidth, int mipIndex) =>
        Math.Max(1, baseWidth >> (mipIndex & 31));

    /// <summary>
    /// MipLevels of 0 or below is treated as a single level.
    /// </summary>
    public static int ClampedMipLevels(in TextureDesc desc) =>
        Math.Max(1, desc.MipLevels);

    public static void ValidateTextureDesc(in TextureDesc desc, string callerName)
    {
        // Counts the levels of a full chain from the larger side; for a max side of 1920 the loop
        // runs for 1920, 960, ..., 3, giving 11 levels.
        var topLevelMipCount = 1;
        for (var dimsLeft = Math.Max(desc.Width, desc.Height); dimsLeft > 1; dimsLeft >>= 1)
        {
            topLevelMipCount++;
        }

        if (ClampedMipLevels(in desc) > topLevelMipCount)
        {
            throw new ArgumentException(
                $"{callerName}: the max count for a {desc.Width}×{desc.Height} mip chain is " +
                $"{topLevelMipCount} levels; desc.MipLevels={desc.MipLevels}.",
                nameof(desc));
        }

        if (ClampedMipLevels(in desc) > 1 &&
            desc.Usage != TextureUsage.Sampled)
        {
            throw new ArgumentException(
                $"{callerName}: only TextureUsage.Sampled textures can be mipmapped " +
                $"(MipLevels={desc.MipLevels}, Usage={desc.Usage}).",
                nameof(desc));
        }

        if (desc.ArraySize < 1)
        {
            throw new ArgumentException(
                $"{callerName}: ArraySize must be at least 1; desc.ArraySize={desc.ArraySize}.",
                nameof(desc));
        }

        // Single-layer textures need no array checks.
        if (desc.ArraySize == 1)
        {
            return;
        }

        // Arrays are rejected for any non-Sampled usage, any multisampled texture, and the
        // Unknown, Nv12 and depth formats.
        var layeredRenderTarget =
            desc.Usage != TextureUsage.Sampled ||
            desc.SampleCount != 1 ||
            desc.Format is TextureFormat.Unknown
                or TextureFormat.Nv12
                or TextureFormat.D32Float
                or TextureFormat.D32FloatS8X24;

        if (layeredRenderTarget)
        {
            throw new ArgumentException(
                $"{callerName}: texture arrays are only supported for plain sampled " +
                $"unorm/sRGB textures (ArraySize={desc.ArraySize}, Usage={desc.Usage}, " +
                $"SampleCount={desc.SampleCount}, Format={desc.Format}).",
                nameof(desc));
        }
    }

    /// <summary>
    /// The arrayLayer argument is only range-checked, while the size is derived from the mip. For
    /// example, a 256×128 texture at 4 bytes per pixel needs 64×32×4 = 8192 bytes at mip 2, with no
    /// row padding allowed.
    /// </summary>
    public static void ValidateDataSize(
        int dstWidth, int dstHeight, int mipLevels, int arraySize, int bytesPerPixel,
        int arrayLayer, int mip, int bufferBytes, string callerName)
    {
        if (arrayLayer < 0 || arrayLayer >= arraySize)
        {
            throw new ArgumentOutOfRangeException(
                nameof(arrayLayer), arrayLayer,
                $"{callerName}: must be in [0, {arraySize}) (array layer).");
        }

        if (mip < 0 || mip >= mipLevels)
        {
            throw new ArgumentOutOfRangeException(
                nameof(mip), mip,
                $"{callerName}: must be in [0, {mipLevels}) (mip level).");
        }

        var mipW        = MipDimension(dstWidth,  mip);
        var mipH        = MipDimension(dstHeight, mip);
        var expectedLen = mipW * mipH * bytesPerPixel;
        if (bufferBytes != expectedLen)
        {
            throw new ArgumentException(
                $"{callerName}: bufferBytes={bufferBytes} but mip {mip} expects {expectedLen} (dst={mipW}×{mipH}).",
                nameof(bufferBytes));
        }
    }

    /// <summary>
    /// Only builds the exception, so the caller must throw it.
    /// </summary>
    public static NotSupportedException UnsupportedFormat(string opName, ulong id, int kind) =>
        new($"{opName}: id {id} has unknown handle kind {kind}.");
}
