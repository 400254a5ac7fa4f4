using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.LedMapping;

/// <summary>
/// Backend-agnostic LED colour sampler. Converts positions of LEDs into packed RGBA16 pixel data.
/// </summary>
public interface ILedSampler : IDisposable
{
    /// <summary>
    /// <para>
    /// Sample the scene texture at each position and return packed
    /// 16-bit RGBA data (4 ushorts per LED, in dense LED index order).
    /// </para>
    /// <para>
    /// The returned span is read-only and may use internal buffers for reuse; it is invalidated on the next call to Sample. Copy to your own storage if needed!
    /// </para>
    /// </summary>
    ReadOnlySpan<ushort> Sample(TextureHandle sceneTexture, ILedPositionSet positions);
}
