namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// How samples combine when an MSAA depth buffer is resolved to one sample.
/// </summary>
public enum DepthResolveFilter
{
    Min,
    Max,
}
