/*
 * Presentation timing choice; Immediate, the zero value, is the default.
 */
namespace RALBENOR.Rendering.Rhi;

public enum PresentMode
{
    Immediate,
    VSync,
}
