/*
 * Face culling choice; None, the zero value, is the default.
 */
namespace RALBENOR.Rendering.Rhi;

public enum CullMode
{
    None,
    Back,
    Front,
}
