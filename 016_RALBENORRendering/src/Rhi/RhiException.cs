/*
 * Sealed exception type exposing a read-only integer NativeCode property.
 */
namespace RALBENOR.Rendering.Rhi;

public sealed class RhiException : Exception
{
    public int NativeCode { get; }
}
