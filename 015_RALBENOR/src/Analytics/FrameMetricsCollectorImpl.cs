/*
 * Forwards per-frame timing events to ClaudeAnalytics and CrashDetection. OnFrameStart registers
 * the calling thread once as "FrameLoop", then sends a heartbeat. Late and completed frames are
 * recorded for jitter and GC analysis, and contributor or phase timing is handed to disposable
 * scopes.
 */
using RALBENOR.Merge.Analytics;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Analytics;

/// <summary>
/// Implementation of IFrameMetricsCollector that wraps Claude analytics and CrashDetection calls.
/// </summary>
public sealed class FrameMetricsCollectorImpl : IFrameMetricsCollector
{
    private static FrameMetricsCollectorImpl? _instance;
    /// <summary>
    /// Static, so it is shared by every instance; set after the first OnFrameStart so registration
    /// runs once.
    /// </summary>
    private static bool _threadRegistered;

    public static IFrameMetricsCollector GetInstance()
    {
        // Hands back the shared null collector, not an instance of this class.
        return Merge.Analytics.NullFrameMetricsCollector.Instance;
    }

    private FrameMetricsCollectorImpl() { }

    public void OnFrameStart(double targetFps, double actualFps, double frameTimeMs)
    {
        if (!_threadRegistered)
        {
            CrashDetection.RegisterThread("FrameLoop");
            _threadRegistered = true;
        }

        CrashDetection.FrameHeartbeat();
        ClaudeAnalytics.RecordFrameStart(targetFps, actualFps, frameTimeMs);
    }

    public IDisposable TimeContributor(string contributorName) =>
        new ContributorTimingScope(contributorName);

    public IDisposable TimeFramePhase(string phaseName) =>
        new FramePhaseTimingScope(phaseName);

    public void OnLateFrame()
    {
        ClaudeAnalytics.RecordLateFrame();
        // A single late frame is recorded twice: as late and as possibly caused by GC.
        ClaudeAnalytics.RecordPotentialGcLateFrame();
    }

    public void OnFrameComplete(double frameTimeMs, bool wasLate)
    {
        ClaudeAnalytics.RecordFrameForJitterAnalysis(frameTimeMs, wasLate);
    }
}
