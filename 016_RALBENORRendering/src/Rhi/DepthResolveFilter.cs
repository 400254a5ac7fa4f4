namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// How samples combine when an MSAA depth buffer is resolved to one sample.
/// </summary>
public enum DepthResolveFilter
{
    Min,
    Max,
    /// <summary>The depth of the first sample.</summary>
    Sample0,
    /// <summary>Depth is not resolved.</summary>
    None,
}
