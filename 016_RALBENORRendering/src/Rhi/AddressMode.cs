namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// How texture coordinates outside 0 to 1 are resolved when sampling.
/// </summary>
public enum AddressMode
{
    ClampToEdge,
    Repeat,
    MirroredRepeat,
    /// <summary>Short name of <see cref="ClampToEdge"/>.</summary>
    Clamp = ClampToEdge,
    /// <summary>Short name of <see cref="MirroredRepeat"/>.</summary>
    Mirror = MirroredRepeat,
}
