namespace RALBENOR.Rendering.Models;

/// <summary>
/// Older byte-order names (0 to 3) sit beside sized formats grouped by tens: 8-bit, 16-bit, then
/// NV12.
/// </summary>
public enum PixelFormat
{
    RGBA = 0, // 4 bytes: R, G, B, A
    BGRA = 1, // 4 bytes: B, G, R, A
    RGB = 2, // 3 bytes: R, G, B
    BGR = 3, // 3 bytes: B, G, R
    Rgba8 = 10,
    Bgra8 = 11,
    Rgb8 = 12,
    Bgr8 = 13,
    Rgba16 = 20,
    Rgba16Float = 21,
    Nv12 = 30,
    /// <summary>Upper-case name of <see cref="Nv12"/>.</summary>
    NV12 = Nv12,
    /// <summary>Upper-case name of <see cref="Rgba8"/>.</summary>
    RGBA8 = Rgba8,
    /// <summary>Upper-case name of <see cref="Bgra8"/>.</summary>
    BGRA8 = Bgra8,
    /// <summary>Chosen by the decoder per frame.</summary>
    Auto = 40,
}
