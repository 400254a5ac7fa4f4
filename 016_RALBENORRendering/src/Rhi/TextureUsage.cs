namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Combinable flags; a sampled render target needs ShaderResource | RenderTarget, value 3.
/// </summary>
[Flags]
public enum TextureUsage
{
    None = 0,
    ShaderResource = 1 << 0,
    RenderTarget = 1 << 1,
    DepthStencil = 1 << 2,
    Storage = 1 << 3,
    /// <summary>
    /// Transient attachment, e.g. an MSAA color or depth buffer that never goes to main memory.
    /// </summary>
    Transient = 1 << 4,
}
