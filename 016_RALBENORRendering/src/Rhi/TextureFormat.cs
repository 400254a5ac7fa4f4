namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Pixel layout of a texture.
/// </summary>
public enum TextureFormat
{
    /// <summary>
    /// Unknown is zero, the value of an unset descriptor field. The Srgb variants apply sRGB
    /// conversion on read and write.
    /// </summary>
    Unknown = 0,
    Rgba8Unorm,
    Rgba8UnormSrgb,
    Bgra8Unorm,
    Bgra8UnormSrgb,
    Rgba16Float,
    Rgba32Float,
    Depth24UnormStencil8,
    Depth32Float,
    /// <summary> Planar YCbCr 4:2:0 bi-planar: luma plane followed by a half-width/half-height interleaved CbCr plane. </summary>
    Nv12,
    /// <summary>Short name of <see cref="Bgra8Unorm"/>.</summary>
    Bgra8 = Bgra8Unorm,
    /// <summary>Short name of <see cref="Rgba8Unorm"/>.</summary>
    Rgba8 = Rgba8Unorm,
    /// <summary>DXGI name of <see cref="Rgba16Float"/>.</summary>
    R16G16B16A16Float = Rgba16Float,
    /// <summary>DXGI name of <see cref="Rgba32Float"/>.</summary>
    R32G32B32A32Float = Rgba32Float,
    R8Unorm,
    Rg16Float,
    R32Float,
    R11G11B10Float,
    /// <summary>DXGI name of <see cref="Depth32Float"/>.</summary>
    D32Float = Depth32Float,
    /// <summary>32-bit float depth with 8-bit stencil.</summary>
    D32FloatS8X24,
    /// <summary>DXGI name of <see cref="Rgba8Unorm"/>.</summary>
    R8G8B8A8_UNORM = Rgba8Unorm,
    /// <summary>DXGI name of <see cref="Depth24UnormStencil8"/>.</summary>
    D24_UNORM_S8_UINT = Depth24UnormStencil8,
    /// <summary>DXGI name of <see cref="Bgra8Unorm"/>.</summary>
    B8G8R8A8_UNORM = Bgra8Unorm,
    /// <summary>Other spelling of <see cref="B8G8R8A8_UNORM"/>.</summary>
    B8G8R8A8_UNorm = Bgra8Unorm,
    /// <summary>Other spelling of <see cref="B8G8R8A8_UNORM"/>.</summary>
    BGRA8_UNorm = Bgra8Unorm,
    /// <summary>No format, as <see cref="Unknown"/>.</summary>
    Undefined = Unknown,
    /// <summary>No format, as <see cref="Unknown"/>.</summary>
    None = Unknown,
    /// <summary>The colour format scenes draw into, as <see cref="Bgra8Unorm"/>.</summary>
    Color = Bgra8Unorm,
}
