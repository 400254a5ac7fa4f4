/*
 * Frame pacing contract: set a target rate, mark each frame's start, then wait for the next frame;
 * it reports measured rate and frame times and must be disposed.
 */
namespace RALBENOR.Merge.Timing;

public interface IFrameTimer : IDisposable
{
    void SetTargetFps(double fps);
    void BeginFrame();
    void WaitForNextFrame();
    double ActualFps { get; }
    double FrameTimeMs { get; }
    double TargetFrameTimeMs { get; }
}
