/*
 * How a pass treats attachment contents at its end; DontCare is the default.
 */
namespace RALBENOR.Rendering.Rhi;

public enum StoreAction
{
    DontCare,
    Store,
}
