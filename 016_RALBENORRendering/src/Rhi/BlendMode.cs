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
    /// <summary>No blending, as <see cref="Opaque"/>.</summary>
    None = Opaque,
    /// <summary>Native name of <see cref="PremultipliedAlpha"/>.</summary>
    Alpha = PremultipliedAlpha,
    /// <summary>Other name of <see cref="PremultipliedAlpha"/>.</summary>
    AlphaPremultiplied = PremultipliedAlpha,
    /// <summary>Ordinary "over" blending, as <see cref="PremultipliedAlpha"/>.</summary>
    Normal = PremultipliedAlpha,
}
