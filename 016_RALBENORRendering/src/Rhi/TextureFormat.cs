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
}
