/*
 * Frame pacing timer that sets a target rate, marks frame starts, waits for the next frame and
 * reports timing figures.
 */
namespace RALBENOR.Rendering.Timing;

public interface IFrameTimer : IDisposable
{
    void SetTargetFps(double fps);
    void BeginFrame();
    void WaitForNextFrame();

    TimeSpan TimeUntilNextFrame { get; }

    double ActualFps { get; }
    double FrameTimeMs { get; }
    double TargetFrameTimeMs { get; }
}
