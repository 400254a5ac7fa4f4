/*
 * Builds crash and freeze reports as indented JSON files in a crash_reports folder under the
 * application base directory, and keeps that folder trimmed to a set count. WriteFreezeReport and
 * WriteExceptionReport each fill a CrashReport with environment data, breadcrumbs, thread states,
 * a memory snapshot and suspected causes, then hand it to WriteReport. WriteReport serializes,
 * writes, records a summary and rotates old files, all under one lock that also guards the
 * in-memory summary list. The version should be set through Initialize or SetAppVersion before any
 * report is written, or reports carry "Unknown". The classes at the end are the serialized shapes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RALBENOR.Utils.Analytics;

/// <summary>
/// Writes crash and freeze reports to JSON files.
/// Reports are stored in the crash_reports directory with automatic rotation.
/// </summary>
public static class CrashReportWriter
{
    /// <summary>
    /// Not range-checked; RotateReports deletes files and drops summaries until no more than this
    /// many remain, so zero or less leaves none at all.
    /// </summary>
    private static int _maxReports = 5;
    private static readonly string _reportsPath;
    private static readonly JsonSerializerSettings _jsonSettings;
    /// <summary>
    /// Starts when the type initializes on first use of any static member, so ProcessUptime
    /// measures time since then, not since process start.
    /// </summary>
    private static readonly Stopwatch _processStopwatch = Stopwatch.StartNew();
    private static string _appVersion = "Unknown";
    /// <summary>
    /// Serializes report writing, rotation and reads of _recentReports, which is not thread-safe on
    /// its own.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Holds summaries only for reports written by this process, oldest at index 0; files left from
    /// earlier runs are never loaded here.
    /// </summary>
    private static readonly List<CrashReportSummary> _recentReports = new();

    /// <summary>
    /// Maximum number of crash reports to keep (default: 5).
    /// </summary>
    public static int MaxReports
    {
        get => _maxReports;
        set => _maxReports = value;
    }

    static CrashReportWriter()
    {
        // Tied to the application base directory, so every report from this process lands in the
        // same folder.
        _reportsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_reports");

        // Property names become camelCase, enums are written by name, and null values are omitted,
        // so a freeze report has no exceptionInfo key.
        _jsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        // Ensure reports directory exists
        try
        {
            // Any failure here is swallowed; if the folder is still missing, the later
            // File.WriteAllText throws and WriteReport returns null.
            if (!Directory.Exists(_reportsPath))
            {
                Directory.CreateDirectory(_reportsPath);
            }
        }
        catch { }
    }

    /// <summary>
    /// Sets the application version for inclusion in crash reports.
    /// </summary>
    public static void SetAppVersion(string version)
    {
        _appVersion = version;
    }

    /// <summary>
    /// Prepares crash reporting at start-up: takes the application version when one is given
    /// (otherwise the one set before, or "Unknown", stays).
    /// </summary>
    public static void Initialize(string? appVersion)
    {
        if (!string.IsNullOrEmpty(appVersion))
            SetAppVersion(appVersion);
    }

    /// <summary>
    /// Writes a freeze report to disk.
    /// </summary>
    /// <param name="args">Freeze detection event arguments</param>
    /// <returns>Path to the written report file</returns>
    public static string? WriteFreezeReport(FreezeDetectedEventArgs args)
    {
        // ReportId is the first 12 of the GUID's 32 hex digits. DurationMs prefers the UI freeze
        // time when both flags are set, and is 0 when neither is.
        var report = new CrashReport
        {
            ReportId = Guid.NewGuid().ToString("N")[..12],
            Timestamp = args.Timestamp,
            Type = CrashReportType.Freeze,
            FreezeType = args.FreezeType,
            Environment = GetEnvironmentInfo(),
            DurationMs = args.UiThreadFrozen ? args.TimeSinceUiResponseMs : args.FrameLoopFrozen ? args.TimeSinceFrameHeartbeatMs : 0,
            Breadcrumbs = args.Breadcrumbs
                .OrderBy(b => b.RelativeMs)
                .Select(b => new BreadcrumbReport
                {
                    RelativeMs = b.RelativeMs,
                    Category = b.Category,
                    Operation = b.Operation,
                    Detail = b.Detail,
                    ThreadId = b.ThreadId
                }).ToList(),
            ThreadStates = args.ThreadStates.Select(t => new ThreadStateReport
            {
                ThreadName = t.ThreadName,
                ThreadId = t.ThreadId,
                CurrentOperation = t.CurrentOperation,
                Location = t.Location,
                StateAgeMs = t.StateAgeMs
            }).ToList(),
            MemorySnapshot = GetMemoryInfo(),
            SuspectedCauses = DetectSuspectedCauses(args)
        };

        // Returns the full file path, or null if writing failed.
        return WriteReport(report);
    }

    /// <summary>
    /// Writes an exception report to disk.
    /// </summary>
    /// <param name="exception">The exception that was thrown</param>
    /// <param name="isTerminating">Whether this is a fatal exception</param>
    /// <returns>Path to the written report file</returns>
    public static string? WriteExceptionReport(Exception exception, bool isTerminating)
    {
        // Unlike freeze reports, the timestamp is the current UTC time. Only one level of inner
        // exception is captured, and deeper nesting is dropped.
        var report = new CrashReport
        {
            ReportId = Guid.NewGuid().ToString("N")[..12],
            Timestamp = DateTime.UtcNow,
            Type = isTerminating ? CrashReportType.FatalException : CrashReportType.UnhandledException,
            Environment = GetEnvironmentInfo(),
            ExceptionInfo = new ExceptionInfo
            {
                Type = exception.GetType().FullName ?? exception.GetType().Name,
                Message = exception.Message,
                StackTrace = exception.StackTrace,
                InnerException = exception.InnerException != null ? new ExceptionInfo
                {
                    Type = exception.InnerException.GetType().FullName ?? exception.InnerException.GetType().Name,
                    Message = exception.InnerException.Message,
                    StackTrace = exception.InnerException.StackTrace
                } : null
            },
            Breadcrumbs = Breadcrumbs.GetRecent(10000)
                .OrderBy(b => b.RelativeMs)
                .Select(b => new BreadcrumbReport
                {
                    RelativeMs = b.RelativeMs,
                    Category = b.Category,
                    Operation = b.Operation,
                    Detail = b.Detail,
                    ThreadId = b.ThreadId
                }).ToList(),
            ThreadStates = ThreadStateRegistry.GetDetailedStates().Select(t => new ThreadStateReport
            {
                ThreadName = t.ThreadName,
                ThreadId = t.ThreadId,
                CurrentOperation = t.CurrentOperation,
                Location = t.Location,
                StateAgeMs = t.StateAgeMs
            }).ToList(),
            MemorySnapshot = GetMemoryInfo(),
            SuspectedCauses = new List<string>
            {
                $"Exception type: {exception.GetType().Name}",
                $"Location: {ExtractExceptionLocation(exception)}"
            }
        };

        return WriteReport(report);
    }

    /// <summary>
    /// Gets a list of recent crash reports.
    /// </summary>
    public static List<CrashReportSummary> GetRecentReports()
    {
        lock (_lock)
        {
            // Returns a copy so callers can enumerate it without holding the lock while new
            // reports are added.
            return new List<CrashReportSummary>(_recentReports);
        }
    }

    /// <summary>
    /// Gets the crash reports directory path.
    /// </summary>
    public static string ReportsPath => _reportsPath;

    private static string? WriteReport(CrashReport report)
    {
        lock (_lock)
        {
            try
            {
                // The name is built as "<lowercased type>_<yyyyMMdd_HHmmss>_<id>.json". The random
                // id keeps names distinct when two reports fall in the same second.
                var filename = $"{report.Type.ToString().ToLower()}_{report.Timestamp:yyyyMMdd_HHmmss}_{report.ReportId}.json";
                var filepath = Path.Combine(_reportsPath, filename);

                var json = JsonConvert.SerializeObject(report, _jsonSettings);
                File.WriteAllText(filepath, json, System.Text.Encoding.UTF8);

                // Track the report
                var summary = new CrashReportSummary
                {
                    ReportId = report.ReportId,
                    Timestamp = report.Timestamp,
                    Type = report.Type,
                    FreezeType = report.FreezeType,
                    DurationMs = report.DurationMs,
                    FilePath = filepath
                };
                // A summary is recorded only after the file write succeeded; a thrown exception
                // skips both tracking and rotation.
                _recentReports.Add(summary);

                // Rotate old reports
                RotateReports();

                ClaudeDebugLog.Write($"[CrashReport] Written: {filename}");

                return filepath;
            }
            catch (Exception ex)
            {
                // Catches failures from serialization, the file write and logging; RotateReports
                // swallows its own errors, so it never lands here.
                ClaudeDebugLog.Write($"[CrashReport] Failed to write: {ex.Message}");
                return null;
            }
        }
    }

    private static void RotateReports()
    {
        try
        {
            // Every .json file in the folder counts toward the limit, whatever wrote it. Newest
            // creation time comes first, so the loop below removes from the oldest end.
            var files = Directory.GetFiles(_reportsPath, "*.json")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.CreationTimeUtc)
                .ToList();

            // Remove old files beyond max
            while (files.Count > MaxReports)
            {
                var oldFile = files[^1];
                files.RemoveAt(files.Count - 1);

                // A file that cannot be deleted is still dropped from the list, so the loop ends
                // even when deletion fails.
                try
                {
                    File.Delete(oldFile.FullName);
                    ClaudeDebugLog.Write($"[CrashReport] Rotated: {oldFile.Name}");
                }
                catch { }
            }

            // Update tracking list
            while (_recentReports.Count > MaxReports)
            {
                // Trimming from the front drops the oldest summaries. This is independent of which
                // files were deleted on disk.
                _recentReports.RemoveAt(0);
            }
        }
        catch { }
    }

    private static EnvironmentInfo GetEnvironmentInfo()
    {
        // ProcessUptime uses the hours component only, so uptime past a day wraps: 26 h 5 min is
        // shown as "02:05:00".
        return new EnvironmentInfo
        {
            Os = Environment.OSVersion.ToString(),
            Runtime = RuntimeInformation.FrameworkDescription,
            AppVersion = _appVersion,
            ProcessUptime = _processStopwatch.Elapsed.ToString(@"hh\:mm\:ss"),
            ProcessId = Environment.ProcessId,
            MachineName = Environment.MachineName,
            ProcessorCount = Environment.ProcessorCount,
            Is64Bit = Environment.Is64BitProcess
        };
    }

    private static MemorySnapshotInfo GetMemoryInfo()
    {
        try
        {
            // Byte counts are divided by 1,048,576, so 52,428,800 bytes becomes 50.0.
            // Fragmentation is fragmented bytes over heap size; 10 MB of a 200 MB heap gives 5.0,
            // and an empty heap gives 0 rather than dividing by zero.
            var gcInfo = GC.GetGCMemoryInfo();
            return new MemorySnapshotInfo
            {
                WorkingSetMb = Environment.WorkingSet / (1024.0 * 1024.0),
                HeapSizeMb = gcInfo.HeapSizeBytes / (1024.0 * 1024.0),
                TotalAllocatedMb = GC.GetTotalAllocatedBytes(false) / (1024.0 * 1024.0),
                GcGen0 = GC.CollectionCount(0),
                GcGen1 = GC.CollectionCount(1),
                GcGen2 = GC.CollectionCount(2),
                FragmentationPct = gcInfo.HeapSizeBytes > 0
                    ? (gcInfo.FragmentedBytes * 100.0 / gcInfo.HeapSizeBytes)
                    : 0
            };
        }
        catch
        {
            // On any failure, the snapshot has all fields zero instead of stopping the report.
            return new MemorySnapshotInfo();
        }
    }

    /// <summary>
    /// Applies independent text heuristics to the freeze data. Each one may add a line, and the
    /// result always has at least one entry.
    /// </summary>
    private static List<string> DetectSuspectedCauses(FreezeDetectedEventArgs args)
    {
        var causes = new List<string>();

        // Check for waiting or long-running operations in thread states
        foreach (var state in args.ThreadStates)
        {
            // A null CurrentOperation matches neither test because of the "== true" comparison.
            // The two tests below are independent, so one thread can add two entries.
            if (state.CurrentOperation?.Contains("Lock", StringComparison.OrdinalIgnoreCase) == true ||
                state.CurrentOperation?.Contains("Wait", StringComparison.OrdinalIgnoreCase) == true)
            {
                causes.Add($"Thread '{state.ThreadName}' waiting: {state.CurrentOperation}");
            }

            // Strictly greater than 1000 ms, so a state exactly 1000 ms old is not flagged.
            if (state.StateAgeMs > 1000)
            {
                causes.Add($"Thread '{state.ThreadName}' stuck in operation for {state.StateAgeMs:F0}ms");
            }
        }

        // Check for deadlock patterns
        var lockOperations = args.Breadcrumbs
            .Where(b => b.RelativeMs > -2000)
            .ToList();

        // Despite the name, lockOperations holds every breadcrumb whose RelativeMs is above -2000,
        // not only lock breadcrumbs. This filter keeps those that mention Wait or Lock,
        // case-insensitively.
        var waitingOps = lockOperations.Where(b =>
            b.Operation.Contains("Wait", StringComparison.OrdinalIgnoreCase) ||
            b.Operation.Contains("Lock", StringComparison.OrdinalIgnoreCase)
        ).ToList();

        // Requires at least two distinct threads that each have at least two wait/lock
        // breadcrumbs. Thread 3 with two and thread 7 with three triggers it; thread 3 alone with
        // five does not.
        if (waitingOps.GroupBy(b => b.ThreadId).Where(g => g.Count() > 1).Count() >= 2)
        {
            causes.Add("Possible deadlock: Multiple threads in wait states");
        }

        // Check for excessive lock operations
        var lockCount = lockOperations.Count(b => b.Operation.Contains("Lock", StringComparison.OrdinalIgnoreCase));
        // Counts only "Lock" matches and needs more than five, so exactly five adds nothing.
        if (lockCount > 5)
        {
            causes.Add($"High lock contention detected ({lockCount} lock operations)");
        }

        // Check breadcrumbs for UI thread operations
        if (args.UiThreadFrozen)
        {
            // Category matching is exact and case-sensitive, so "ui" does not match.
            var recentUiOps = lockOperations.Where(b => b.Category == "UI").ToList();
            if (recentUiOps.Any())
            {
                // The highest RelativeMs is taken as the latest UI operation.
                var lastUiOp = recentUiOps.OrderByDescending(b => b.RelativeMs).First();
                causes.Add($"Last UI operation: {lastUiOp.Operation}");
            }
        }

        // Check for merge thread issues
        if (args.FrameLoopFrozen)
        {
            var recentMergeOps = lockOperations.Where(b => b.Category == "Merge").ToList();
            if (recentMergeOps.Any())
            {
                var lastMergeOp = recentMergeOps.OrderByDescending(b => b.RelativeMs).First();
                // Same rule as the UI case, applied to "Merge" breadcrumbs when the frame loop is
                // frozen.
                causes.Add($"Last merge operation: {lastMergeOp.Operation}");
            }
        }

        // Check GC pressure
        var gen2Count = GC.CollectionCount(2);
        if (gen2Count > 10)
        {
            causes.Add($"High GC pressure: {gen2Count} Gen2 collections");
        }

        if (causes.Count == 0)
        {
            // The fallback keeps SuspectedCauses non-empty, so the report always names a next
            // step.
            causes.Add("Unable to determine specific cause - check breadcrumb trail");
        }

        return causes;
    }

    private static string ExtractExceptionLocation(Exception ex)
    {
        // Takes the first stack trace line and returns the text after its first "at " up to the
        // first "(". "   at Foo.Bar.Baz(Int32 x)" gives "Foo.Bar.Baz".
        if (string.IsNullOrEmpty(ex.StackTrace))
            return "Unknown";

        // Get first line from stack trace
        var lines = ex.StackTrace.Split('\n');
        var firstLine = lines.FirstOrDefault()?.Trim();

        if (string.IsNullOrEmpty(firstLine))
            return "Unknown";

        // Extract method name
        var atIndex = firstLine.IndexOf("at ", StringComparison.Ordinal);
        if (atIndex >= 0)
        {
            var methodPart = firstLine.Substring(atIndex + 3);
            var parenIndex = methodPart.IndexOf('(');
            if (parenIndex > 0)
            {
                return methodPart.Substring(0, parenIndex);
            }
        }

        // Used when there is no "at ", or "(" is missing or comes right after it; the whole
        // trimmed line is returned.
        return firstLine;
    }
}

/// <summary>
/// Full crash report structure.
/// </summary>
public sealed class CrashReport
{
    public string ReportId { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Its lowercased name becomes the file name prefix chosen in WriteReport.
    /// </summary>
    public CrashReportType Type { get; set; }
    /// <summary>
    /// Set only for freeze reports; otherwise null, so it is left out of the JSON.
    /// </summary>
    public FreezeType? FreezeType { get; set; }
    /// <summary>
    /// Stays 0 for exception reports, which never assign it.
    /// </summary>
    public double DurationMs { get; set; }

    /// <summary>
    /// Declared non-null with null!; both report builders always assign it.
    /// </summary>
    public EnvironmentInfo Environment { get; set; } = null!;
    public ExceptionInfo? ExceptionInfo { get; set; }
    public List<BreadcrumbReport> Breadcrumbs { get; set; } = new();
    public List<ThreadStateReport> ThreadStates { get; set; } = new();
    /// <summary>
    /// Always assigned by GetMemoryInfo, which falls back to an empty snapshot rather than null.
    /// </summary>
    public MemorySnapshotInfo MemorySnapshot { get; set; } = null!;
    public List<string> SuspectedCauses { get; set; } = new();
}

/// <summary>
/// Environment information included in crash reports.
/// </summary>
public sealed class EnvironmentInfo
{
    public string Os { get; set; } = string.Empty;
    public string Runtime { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string ProcessUptime { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public int ProcessorCount { get; set; }
    public bool Is64Bit { get; set; }
}

/// <summary>
/// Exception information in crash reports.
/// </summary>
public sealed class ExceptionInfo
{
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Declared with null! and filled from Exception.Message.
    /// </summary>
    public string Message { get; set; } = null!;
    public string? StackTrace { get; set; }
    /// <summary>
    /// Holds at most one nested level here, because the builder never fills InnerException of the
    /// inner entry.
    /// </summary>
    public ExceptionInfo? InnerException { get; set; }
}

/// <summary>
/// Breadcrumb in report format.
/// </summary>
public sealed class BreadcrumbReport
{
    /// <summary>
    /// Copied as is from the source breadcrumb; reports list breadcrumbs in ascending order of this
    /// value.
    /// </summary>
    public double RelativeMs { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public int ThreadId { get; set; }
}

/// <summary>
/// Thread state in crash reports.
/// </summary>
public sealed class ThreadStateReport
{
    public string ThreadName { get; set; } = string.Empty;
    public int ThreadId { get; set; }
    /// <summary>
    /// Nullable but starts empty; DetectSuspectedCauses reads the source field, which it treats as
    /// possibly null.
    /// </summary>
    public string? CurrentOperation { get; set; } = string.Empty;
    public string? Location { get; set; }
    /// <summary>
    /// DetectSuspectedCauses flags a thread once the source value exceeds 1000.
    /// </summary>
    public double StateAgeMs { get; set; }
}
