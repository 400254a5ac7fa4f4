namespace RALBENOR.Rendering.Presentation;

/// <summary>
/// Low-CPU frame-rate waiter.
/// </summary>
public interface IFrameWaiter
{
    /// <summary>Block until <paramref name="timestamp"/> (Stopwatch ticks).</summary>
    void WaitUntil(long timestamp);
}
