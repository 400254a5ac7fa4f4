namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Cross-process synchronisation used for shared preview textures.
/// </summary>
public enum SharedPreviewSyncKind
{
    KeyedMutex = 0,
    Automatic = 1,
    Semaphores = 2,
    /// <summary>Nothing to synchronise (one process, one device).</summary>
    None = 3,
    /// <summary>Synchronised by the swap chain that presents it.</summary>
    Swapchain = 4,
}
