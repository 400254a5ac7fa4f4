namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// How texture coordinates outside 0 to 1 are resolved when sampling.
/// </summary>
public enum AddressMode
{
    ClampToEdge,
    Repeat,
    MirroredRepeat,
}
