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
    /// <summary>Native name of <see cref="ShaderResource"/>.</summary>
    Sampled = ShaderResource,
    /// <summary>Native name of <see cref="RenderTarget"/>.</summary>
    ColorAttachment = RenderTarget,
    /// <summary>Native name of <see cref="Storage"/>.</summary>
    ComputeWrite = Storage,
    /// <summary>Backed by a texture the platform shares (IOSurface, shared handle).</summary>
    External = 1 << 5,
    /// <summary>Read back to the CPU.</summary>
    HostRead = 1 << 6,
}
