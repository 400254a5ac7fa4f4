using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Immutable record holding all RHI handles shared by one scene type.
/// Stored in <see cref="SceneSharedResources"/> keyed by <c>Type</c>.
/// </summary>
public sealed record SceneSharedResourceSet(
    ShaderHandle Vs,
    ShaderHandle Ps,
    PipelineHandle Pipeline,
    SamplerHandle Sampler);
