using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Core;

/// <summary>
/// Immutable per-frame context passed to every pipeline pass and drawable.
/// </summary>
public readonly record struct FrameContext(
    double ElapsedSeconds,
    double DeltaSeconds,
    int FrameIndex,
    TextureHandle? TargetTexture = null,
    int TargetWidth = 0,
    int TargetHeight = 0);
