namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Describes a texture to create: size, format, usage, mip levels, sample count and array size.
/// </summary>
public readonly record struct TextureDesc(
    int Width,
    int Height,
    TextureFormat Format,
    TextureUsage Usage,
    int MipLevels = 1,
    int SampleCount = 1,
    int ArraySize = 1);
