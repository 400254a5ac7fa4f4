/*
 * Texture sampling filter; Nearest is the zero value and so the default.
 */
namespace RALBENOR.Rendering.Rhi;

public enum FilterMode
{
    Nearest,
    Linear,
}
