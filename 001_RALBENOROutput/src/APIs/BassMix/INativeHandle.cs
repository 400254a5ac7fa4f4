/*
 * Exposes a native handle's validity and disposal state and a reflective call.
 */
namespace RALBENOR.Output.APIs.BassMix;

internal interface INativeHandle
{
    long Handle { get; }

    bool IsValid      { get; }
    bool IsDisposed      { get; }
    object Invoke ( object target, object[] arguments );
}
