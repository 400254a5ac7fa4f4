/*
 * How a pass treats attachment contents at its start; DontCare is the default.
 */
namespace RALBENOR.Rendering.Rhi;

public enum LoadAction
{
    DontCare,
    Clear,
    Load,
}
