using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils.Analytics;

/// <summary>
/// Main entry point for crash detection and freeze watchdog system.
/// Initialize this early in application startup to automatically capture
/// crashes and freezes that Sentry might miss (frame loop freezes, native crashes).
/// </summary>
public static class CrashDetection
{
    private static readonly object SyncLock = new();
    private static readonly Stopwatch AppUptime = new();
    private static bool _isInitialized;
    private static DateTime _lastUnhandledException = DateTime.MinValue;
    private static int _unhandledExceptionCount;
    private static int _unobservedTaskExceptionCount;

    /// <summary>
    /// Initialize the crash detection system.
    /// Call this early in application startup (after Sentry but anytime before main app loop).
    /// </summary>
    /// <param name="appVersion">Application version to include in crash reports.</param>
    public static void Initialize(string appVersion = null)
    {
        lock (SyncLock)
        {
            // Repeat calls are ignored, so the appVersion passed on the first call is the one that
            // sticks.
            if (_isInitialized) return;

            // The stopwatch is never reset or stopped, so after Shutdown and a new Initialize,
            // uptime counts from the first start.
            AppUptime.Start();

            // Initialize breadcrumbs (4KB circular log)
            Breadcrumbs.Initialize(4096);

            // Initialize crash report writer
            CrashReportWriter.Initialize(appVersion);

            // Register global exception handlers
            RegisterExceptionHandlers();

            // Start freeze watchdog
            FreezeWatchdog.Initialize();

            // Register freeze watchdog handlers
            if (FreezeWatchdog.Instance != null)
            {
                FreezeWatchdog.Instance.FreezeDetected += OnFreezeDetected;
                FreezeWatchdog.Instance.FreezeRecovered += OnFreezeRecovered;
            }

            // The flag is set only after every step has finished, so an exception partway through
            // leaves it false and a later call tries the whole sequence again.
            _isInitialized = true;

            ClaudeDebugLog.Write("[CrashDetection] Initialized successfully");
            Breadcrumbs.Drop("System", "CrashDetection.Initialize");
        }
    }

    /// <summary>
    /// Shutdown the crash detection system gracefully.
    /// </summary>
    public static void Shutdown()
    {
        lock (SyncLock)
        {
            if (!_isInitialized) return;

            Breadcrumbs.Drop("System", "CrashDetection.Shutdown");

            // Unregister freeze watchdog handlers
            if (FreezeWatchdog.Instance != null)
            {
                FreezeWatchdog.Instance.FreezeDetected -= OnFreezeDetected;
                FreezeWatchdog.Instance.FreezeRecovered -= OnFreezeRecovered;
            }

            // Stop freeze watchdog
            FreezeWatchdog.Shutdown();

            // Unregister global exception handlers
            UnregisterExceptionHandlers();

            _isInitialized = false;

            ClaudeDebugLog.Write("[CrashDetection] Shutdown complete");
        }
    }

    /// <summary>
    /// Provide the UI thread dispatcher for freeze detection.
    /// Call this after initializing the UI framework.
    /// </summary>
    /// <param name="dispatcher">Action to run code on the UI thread.</param>
    public static void SetUiDispatcher(Action<Action> dispatcher)
    {
        // If this is called before Initialize there is no watchdog yet, and the dispatcher is
        // dropped without a warning.
        FreezeWatchdog.Instance?.SetUiDispatcher(dispatcher);
        ClaudeDebugLog.Write("[CrashDetection] UI dispatcher configured");
        Breadcrumbs.Drop("System", "UiDispatcher.Set");
    }

    /// <summary>
    /// Drop a breadcrumb for crash context tracking.
    /// </summary>
    public static void Breadcrumb(string category, string operation, string detail = null)
    {
        Breadcrumbs.Drop(category, operation, detail);
    }

    /// <summary>
    /// Start a scoped breadcrumb (logs enter and exit).
    /// </summary>
    public static BreadcrumbScope BreadcrumbScoped(string category, string operation)
    {
        return Breadcrumbs.Scoped(category, operation);
    }

    public static void ThreadState(string operation)
    {
        ThreadStateRegistry.SetState(operation);
    }

    public static ThreadStateScope ThreadScope(string operation)
    {
        return ThreadStateRegistry.Scoped(operation);
    }

    /// <summary>
    /// Register the calling thread for state tracking.
    /// Call this for Avalonia UI threads and render threads.
    /// </summary>
    public static void RegisterThread(string threadName)
    {
        ThreadStateRegistry.RegisterThread(threadName);
    }

    /// <summary>
    /// Call this on each frame to indicate the frame loop is healthy.
    /// </summary>
    public static void FrameHeartbeat()
    {
        // This runs every frame, so it stays a single null-conditional call with no lock and no
        // logging.
        FreezeWatchdog.Instance?.FrameHeartbeat();
    }

    /// <summary>
    /// Get the current stability status.
    /// </summary>
    public static StabilityStatus GetStatus()
    {
        var watchdog = FreezeWatchdog.Instance;

        // With no watchdog the status reads as healthy with zero freezes, rather than as unknown.
        return new StabilityStatus
        {
            UptimeSeconds = AppUptime.Elapsed.TotalSeconds,
            IsUiResponsive = watchdog?.IsUiResponsive ?? true,
            IsFrameLoopHealthy = watchdog?.IsFrameLoopHealthy ?? true,
            IsCurrentlyFrozen = watchdog?.IsCurrentlyFrozen ?? false,
            LastUiResponseMs = watchdog?.TimeSinceLastUiResponseMs ?? 0,
            LastFrameHeartbeatMs = watchdog?.TimeSinceLastFrameHeartbeatMs ?? 0,
            TotalFreezeCount = watchdog?.TotalFreezeCount ?? 0,
            UiFreezeCount = watchdog?.UiFreezeCount ?? 0,
            FrameLoopFreezeCount = watchdog?.FrameLoopFreezeCount ?? 0,
            UnhandledExceptionCount = _unhandledExceptionCount,
            UnobservedTaskExceptionCount = _unobservedTaskExceptionCount,
            RecentReports = CrashReportWriter.GetRecentReports()
        };
    }

    /// <summary>
    /// Check if crash detection is initialized.
    /// </summary>
    public static bool IsInitialized => _isInitialized;

    #region Global Exception Handlers

    /// <summary>
    /// Only domain and task exceptions are caught here; exceptions on a UI thread are seen only
    /// when they reach the domain.
    /// </summary>
    private static void RegisterExceptionHandlers()
    {
        // Domain-level unhandled exception handler
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        // Unobserved task exception handler
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        ClaudeDebugLog.Write("[CrashDetection] Global exception handlers registered");
    }

    private static void UnregisterExceptionHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Handlers can fire on any thread, so the counters use Interlocked rather than SyncLock;
        // taking SyncLock here could deadlock if Initialize or Shutdown holds it on a thread that
        // is going down.
        Interlocked.Increment(ref _unhandledExceptionCount);
        // This is written without a lock and shared by both handlers, so it holds whichever of the
        // two fired last.
        _lastUnhandledException = DateTime.UtcNow;

        // ExceptionObject is typed as object and may not derive from Exception; in that case only
        // the counter and timestamp change and nothing is logged or written.
        if (e.ExceptionObject is Exception exception)
        {
            ClaudeDebugLog.Write($"[CrashDetection] UNHANDLED EXCEPTION: {exception.GetType().Name}: {exception.Message}");
            ClaudeDebugLog.Write($"  IsTerminating: {e.IsTerminating}");

            // Add breadcrumb for the exception
            Breadcrumbs.Drop("System", "UnhandledException",
                $"{exception.GetType().Name}: {TruncateDetail(exception.Message, 100)}");

            // Write crash report
            try
            {
                var reportId = CrashReportWriter.WriteExceptionReport(exception, e.IsTerminating);
                if (reportId != null)
                {
                    ClaudeDebugLog.Write($"[CrashDetection] Crash report: {reportId}");
                }
            }
            catch
            {
                // Last-ditch effort, ignore every error
            }
        }
    }

    private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        Interlocked.Increment(ref _unobservedTaskExceptionCount);
        _lastUnhandledException = DateTime.UtcNow;

        var exception = e.Exception;

        ClaudeDebugLog.Write($"[CrashDetection] UNOBSERVED TASK EXCEPTION: {exception.GetType().Name}: {exception.Message}");

        // Add breadcrumb
        Breadcrumbs.Drop("System", "UnobservedTaskException",
            $"{exception.GetType().Name}: {TruncateDetail(exception.Message, 100)}");

        // Mark as observed to prevent process termination
        e.SetObserved();

        // Write crash report for significant exceptions
        if (exception.InnerException is not OperationCanceledException &&
            exception.InnerException is not TaskCanceledException)
        {
            // This handler may run on a finalizer thread, so a failure while writing the report
            // must not escape from it.
            try
            {
                CrashReportWriter.WriteExceptionReport(exception, isTerminating: false);
            }
            catch
            {
                // Ignore
            }
        }
    }

    #endregion

    #region Freeze Detection Handlers

    /// <summary>
    /// A failed freeze report is logged rather than swallowed silently, because the process is
    /// expected to keep running after a freeze.
    /// </summary>
    private static void OnFreezeDetected(object sender, FreezeDetectedEventArgs e)
    {
        ClaudeDebugLog.Write($"[CrashDetection] FREEZE DETECTED: {e.FreezeType}");
        ClaudeDebugLog.Write($"  UI frozen: {e.UiThreadFrozen}, Frame loop frozen: {e.FrameLoopFrozen}");
        ClaudeDebugLog.Write($"  Time since UI response: {e.TimeSinceUiResponseMs:F0}ms");
        ClaudeDebugLog.Write($"  Time since frame heartbeat: {e.TimeSinceFrameHeartbeatMs:F0}ms");

        // Write freeze report
        try
        {
            var reportId = CrashReportWriter.WriteFreezeReport(e);
            if (reportId != null)
            {
                ClaudeDebugLog.Write($"[CrashDetection] Freeze report: {reportId}");
            }
        }
        catch (Exception ex)
        {
            ClaudeDebugLog.Write($"[CrashDetection] Failed to write freeze report: {ex.Message}");
        }
    }

    private static void OnFreezeRecovered(object sender, FreezeRecoveredEventArgs e)
    {
        ClaudeDebugLog.Write($"[CrashDetection] FREEZE RECOVERED: {e.FreezeType}, duration: {e.DurationMs:F0}ms");

        Breadcrumbs.Drop("System", "FreezeRecovered",
            $"{e.FreezeType}: {e.DurationMs:F0}ms");
    }

    #endregion

    /// <summary>
    /// Null or empty becomes an empty string. A 150-character message becomes its first 100
    /// characters followed by "...".
    /// </summary>
    private static string TruncateDetail(string detail, int maxLength)
    {
        if (string.IsNullOrEmpty(detail)) return string.Empty;
        if (detail.Length > maxLength)
        {
            return detail.Substring(0, maxLength) + "...";
        }
        return detail;
    }
}

/// <summary>
/// A plain snapshot built by GetStatus; its values are not updated after it is returned.
/// </summary>
public sealed class StabilityStatus
{
    public double UptimeSeconds { get; set; }
    public bool IsUiResponsive { get; set; }
    public bool IsFrameLoopHealthy { get; set; }
    public bool IsCurrentlyFrozen { get; set; }
    public double LastUiResponseMs { get; set; }
    public double LastFrameHeartbeatMs { get; set; }
    public int TotalFreezeCount { get; set; }
    public int UiFreezeCount { get; set; }
    public int FrameLoopFreezeCount { get; set; }
    public int UnhandledExceptionCount { get; set; }
    public int UnobservedTaskExceptionCount { get; set; }
    public System.Collections.Generic.List<CrashReportSummary> RecentReports { get; set; } = new();
}
