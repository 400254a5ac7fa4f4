/*
 * Contract for recording per-frame timing: the frame's start rates, disposable timing scopes for
 * contributors and phases, lateness, and completion.
 */
namespace RALBENOR.Merge.Analytics;

public interface IFrameMetricsCollector
{
    void OnFrameStart(double targetFps, double actualFps, double frameTimeMs);
    IDisposable TimeContributor(string contributorName);
    IDisposable TimeFramePhase(string phaseName);
    void OnLateFrame();
    void OnFrameComplete(double frameTimeMs, bool wasLate);
}
