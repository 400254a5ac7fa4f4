namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Output blending; Opaque ignores alpha, and Additive adds the source to the target.
/// </summary>
public enum BlendMode
{
    Opaque,
    /// <summary>
    /// Source color is premultiplied by source alpha.
    /// </summary>
    PremultipliedAlpha,
    Additive,
}
