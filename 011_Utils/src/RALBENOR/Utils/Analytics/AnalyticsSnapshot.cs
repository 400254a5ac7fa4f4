/*
 * Declares the plain data shapes that make up one analytics report. AnalyticsSnapshot is the root:
 * it holds session timing, frame-loop figures, per-contributor and per-phase lists, memory,
 * exceptions, events, GC and allocation data, plus optional forensic sections. The types carry no
 * logic. FrameLoopRecorder.Summarize fills FrameLoopSummary, and the accumulators' Snapshot
 * methods fill the contributor and phase summaries. Lists and the required sections start as empty
 * instances, so consumers can iterate them without null checks.
 */
namespace RALBENOR.Utils.Analytics;

/// <summary>
/// Complete snapshot of analytics data at a point in time
/// </summary>
public sealed class AnalyticsSnapshot
{
    public string SessionId { get; set; } = string.Empty;
    public DateTime CapturedAt { get; set; }
    public DateTime SessionStartedAt { get; set; }
    public double UptimeMs { get; set; }
    public int PeriodMs { get; set; }
    public bool IsFinal { get; set; }

    // Frame loop metrics
    public FrameLoopSummary FrameLoop { get; set; } = new();
    public List<ContributorSummary> Contributors { get; set; } = new();
    public List<FramePhaseSummary> FramePhases { get; set; } = new();
    public List<MethodSummary> HotMethods { get; set; } = new();
    public List<SlowOperation> SlowOperations { get; set; } = new();

    // Memory metrics
    public MemoryMetrics Memory { get; set; } = new();

    // Exceptions
    public List<ExceptionRecord> Exceptions { get; set; } = new();

    // Custom events
    public List<CustomEvent> CustomEvents { get; set; } = new();

    // GC correlation & allocation hotspots
    public List<GcEventRecord> GcEvents { get; set; } = new();
    public long GcCorrelatedLateFrames { get; set; }
    public double AllocationRateMbPerSec { get; set; }
    public List<AllocationSummary> AllocationHotspots { get; set; } = new();

    // Forensics sections (UI latency, jitter, raw allocations, stability, background tasks)
    public UiLatencySummary? UiLatency { get; set; }
    /// <summary>
    /// These forensic sections, together with UiLatency, are nullable and have no default, unlike
    /// the lists above. A snapshot may therefore omit them, and readers must check for null.
    /// </summary>
    public FrameJitterAnalysis? FrameJitter { get; set; }
    public AllocationProfileSnapshot? AllocationProfile { get; set; }
    public StabilitySummary? Stability { get; set; }
    public BackgroundTaskMetrics? BackgroundTasks { get; set; }
}

/// <summary>
/// Background-work figures: counts of active fire-and-forget tasks plus thread pool capacity and
/// usage, all stored as plain integers.
/// </summary>
public sealed class BackgroundTaskMetrics
{
    /// <summary>Count of active fire-and-forget tasks, also broken down by location string.</summary>
    public int ActiveFireAndForgetCount { get; set; }
    /// <summary>
    /// Keys are location strings, and each value is the number of active tasks at that location.
    /// </summary>
    public Dictionary<string, int> ActiveByLocation { get; set; } = new();

    /// <summary>ThreadPool thread count and availability.</summary>
    public int ThreadCount { get; set; }
    public int ThreadPoolAvailableWorkers { get; set; }
    public int ThreadPoolAvailableIO { get; set; }
    public int ThreadPoolMaxWorkers { get; set; }
    public int ThreadPoolMaxIO { get; set; }
    public int ThreadPoolUsedWorkers { get; set; }
    public int ThreadPoolUsedIO { get; set; }
}

public sealed class StabilitySummary
{
    public double UptimeSeconds { get; set; }
    public bool UiResponsive { get; set; }
    public bool FrameLoopHealthy { get; set; }
    public bool CurrentlyFrozen { get; set; }
    public double LastUiResponseMs { get; set; }
    public double LastFrameHeartbeatMs { get; set; }
    public int TotalFreezeCount { get; set; }
    public int UiFreezeCount { get; set; }
    public int FrameLoopFreezeCount { get; set; }
    public int UnhandledExceptionCount { get; set; }
    public int UnobservedTaskExceptionCount { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a summary with no reports can still be
    /// enumerated.
    /// </summary>
    public List<CrashReportReference> RecentReports { get; set; } = new();
}

public sealed class CrashReportReference
{
    public string ReportId { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string Type { get; set; } = string.Empty;
    public double DurationMs { get; set; }
    public string FilePath { get; set; } = string.Empty;
}

/// <summary>
/// Summary of frame loop performance
/// </summary>
public sealed class FrameLoopSummary
{
    public double TargetFps { get; set; }
    public double ActualFpsAvg { get; set; }
    public double ActualFpsMin { get; set; }
    public double ActualFpsMax { get; set; }
    public double FrameTimeAvgMs { get; set; }
    public double FrameTimeMinMs { get; set; }
    public double FrameTimeMaxMs { get; set; }
    public double FrameTimeP95Ms { get; set; }
    public long FramesTotal { get; set; }
    /// <summary>
    /// FramesTotal counts every frame ever recorded, while the FPS and frame-time fields describe
    /// only the recorder's last 300 samples. FramesLate is copied from
    /// FrameLoopRecorder.LateFrames.
    /// </summary>
    public long FramesLate { get; set; }
}
