namespace RALBENOR.Rendering.Abstractions;

/// <summary>
/// A frame producer that can hand out its current frame as a native GPU texture instead of CPU
/// pixels. Each acquired frame reference is given back through <see cref="ReleaseGpuFrameRef"/>.
/// </summary>
public interface IGpuFrameSource
{
    bool SupportsGpuFrame { get; }

    bool TryAcquireCurrentGpuFrame(
        out nint frameRefHandle,
        out nint nativeTexture,
        out int slice,
        out int width,
        out int height);

    void ReleaseGpuFrameRef(nint frameRefHandle);
}
