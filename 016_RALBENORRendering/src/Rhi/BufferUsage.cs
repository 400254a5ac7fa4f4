/*
 * Bit flags for buffer roles; combine them with bitwise OR, and None is zero.
 */
namespace RALBENOR.Rendering.Rhi;

[Flags]
public enum BufferUsage
{
    None = 0,
    Vertex = 1 << 0,
    Index = 1 << 1,
    Uniform = 1 << 2,
    Storage = 1 << 3,
    Transfer = 1 << 4,
}
