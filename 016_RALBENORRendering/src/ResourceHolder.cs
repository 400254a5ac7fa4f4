using System;
using RALBENOR.Rendering.Rhi;

/// <summary>Owns a texture and sampler pair and releases both on dispose.</summary>
internal sealed class ResourceHolder : IDisposable
{
    private readonly IRhi _rhi;
    private bool _disposed;

    public TextureSamplerPair Handles { get; private set; }

    public void Dispose()
    {
        // The flag makes a second Dispose a no-op, so the handles are never destroyed twice.
        if (_disposed) return;
        _disposed = true;

        _rhi.Destroy(Handles.Texture);
        _rhi.Destroy(Handles.Sampler);
        // Clearing the handles stops later reads of Handles from seeing destroyed resources.
        Handles = default;
    }
}
