namespace RALBENOR.Rendering.Rhi;

/// <summary>A texture together with the sampler it is read through.</summary>
public readonly record struct TextureSamplerPair(TextureHandle Texture, SamplerHandle Sampler);
