namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Stage passed to CreateShader; Compute bytecode goes to compute pipelines.
/// </summary>
public enum ShaderStage
{
    Vertex,
    Fragment,
    Compute,
}
