/*
 * Graphics backend choice; Null is explicitly zero, the value of an unset field.
 */
namespace RALBENOR.Rendering.Rhi;

public enum RhiBackendKind
{
    Null = 0,
    D3D11,
    Metal,
    Vulkan
}
