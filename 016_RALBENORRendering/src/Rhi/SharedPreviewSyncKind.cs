namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// Cross-process synchronisation used for shared preview textures.
/// </summary>
public enum SharedPreviewSyncKind
{
    KeyedMutex = 0,
    Automatic = 1,
    Semaphores = 2,
}
