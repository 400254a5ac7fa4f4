using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Outputs;

public sealed partial class LedMappingOutput
{
    /// <summary>
    /// Samples the canvas texture at every LED of the published layout and contributes the
    /// colours, weighted by the canvas alpha, to the LED merge under each LED's index.
    /// </summary>
    private void SampleRhi(TextureHandle texture, double alpha)
    {
        LedPixelStore? pixels = Pixels;
        LedMergeEngine? merge = _mergeEngine;
        IRhi? rhi = _rhi;
        if (pixels == null || pixels.Count == 0 || merge == null || rhi == null)
            return;

        var positions = CreateNormalizedPositionSet(pixels.Pixels, pixels.Count);
        // Three 16-bit channels a LED; the sampler may still return fewer LEDs than asked while
        // its first readbacks are in flight.
        ReadOnlySpan<ushort> rgb = GetSampler(rhi).Sample(texture, positions);
        int count = Math.Min(pixels.Count, rgb.Length / 3);
        double weight = Math.Min(alpha, 1.0);
        for (int i = 0; i < count; i++)
        {
            merge.Contribute(i,
                (ushort)(rgb[i * 3] * weight),
                (ushort)(rgb[i * 3 + 1] * weight),
                (ushort)(rgb[i * 3 + 2] * weight));
        }
    }
}
