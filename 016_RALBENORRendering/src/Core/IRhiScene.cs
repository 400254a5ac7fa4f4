using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Core;

/// <summary>
/// Backend-generic rendering scene. Any <see cref="IRhi"/> implementation can drive a
/// scene.
/// </summary>
public interface IRhiScene : IDisposable
{
    /// <summary>Display name for logging / UI.</summary>
    string Name { get; }

    /// <summary>
    /// True once <see cref="Initialize"/> has completed.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Build GPU resources for the given RHI device.
    /// </summary>
    void Initialize(IRhi rhi);

    /// <summary>
    /// Encode per-frame draw commands into the supplied <paramref name="encoder"/>.
    /// </summary>
    void Render(IRhi rhi, ICommandEncoder encoder, in FrameContext context);

    /// <summary>
    /// Releases the GPU resources that Initialize built on this device; call it with the same RHI
    /// that initialized the scene.
    /// </summary>
    void DeInitialize(IRhi rhi);
}
