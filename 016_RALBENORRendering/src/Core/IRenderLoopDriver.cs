namespace RALBENOR.Rendering.Core;

/// <summary>
/// Platform-specific render loop.
/// </summary>
public interface IRenderLoopDriver
{
    /// <summary>
    /// Start the platform render loop. The delegate runs the engine's
    /// per-frame work and returns the number of surfaces produced.
    /// </summary>
    void Attach(Func<double, int> runFrame);

    /// <summary>
    /// Stop the loop.
    /// </summary>
    void Detach();
}
