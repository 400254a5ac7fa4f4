namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Stage passed to CreateShader; Compute bytecode goes to compute pipelines.
/// </summary>
public enum ShaderStage
{
    Vertex,
    Fragment,
    Compute,
    /// <summary>D3D name of <see cref="Fragment"/>.</summary>
    Pixel = Fragment,
    /// <summary>A fragment stage run over a fullscreen triangle.</summary>
    FragmentFullscreen = Fragment,
}
