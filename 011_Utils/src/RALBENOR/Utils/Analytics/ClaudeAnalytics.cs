/*
 * Collects in-process telemetry (frame timings, per-contributor and per-phase costs, profiled
 * method timings, slow operations, first-chance exceptions, custom events, GC collections,
 * allocation rate and hotspots, and UI latency) into static concurrent collections. A timer then
 * periodically serializes all of it into one indented JSON file in the application base directory.
 * Initialize must run first, because every recording entry point returns early until it sets the
 * initialized flag, and it also seeds the GC and allocation baselines that later timer ticks diff
 * against. Each tick diffs GC counts, recomputes the allocation rate, then builds and writes the
 * snapshot. Shutdown unhooks the exception handler, stops the timer and writes a final snapshot
 * that is also copied into the history folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace RALBENOR.Utils.Analytics
{
    /// <summary>
    /// Claude AI Analytics System - Comprehensive performance and stability telemetry for LLM analysis.
    /// Periodically writes a structured JSON snapshot to claude_analytics.json (every 5s).
    /// </summary>
    public static class ClaudeAnalytics
    {
        /// <summary>
        /// Overwritten in full by every snapshot write; exposed through OutputPath.
        /// </summary>
        private static readonly string _outputPath;
        /// <summary>
        /// Receives timestamped copies of the snapshot JSON; it is created in Initialize if absent.
        /// </summary>
        private static readonly string _historyFolder;
        /// <summary>
        /// Indented output, camelCase names, null properties dropped and enums written as names, so
        /// a null UiLatency, Stability or AllocationProfile is absent from the JSON rather than
        /// written as null.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings;
        /// <summary>
        /// Used as both the timer's first delay and its period, and reported in each snapshot as
        /// PeriodMs.
        /// </summary>
        private const int SNAPSHOT_INTERVAL_MS = 5000;
        private const int MAX_SLOW_OPERATIONS = 50;
        /// <summary>
        /// Number of profiled call sites, ranked by total time, that appear in a snapshot.
        /// </summary>
        private const int MAX_HOT_METHODS = 20;
        private const int MAX_CUSTOM_EVENTS = 100;
        /// <summary>
        /// Limit checked after each GC record is queued, and the number of newest GC records a
        /// snapshot includes.
        /// </summary>
        private const int MAX_GC_EVENTS = 50;
        /// <summary>
        /// Limit checked after each UI latency sample is queued; the snapshot's average and P95
        /// come from the queued samples only.
        /// </summary>
        private const int MAX_UI_LATENCY_SAMPLES = 100;
        /// <summary>
        /// Also the cutoff for logging a profiled call as a slow operation, which requires strictly
        /// more than 16 ms.
        /// </summary>
        private const double LATE_FRAME_THRESHOLD_MS = 16.0; // 60fps threshold

        /// <summary>
        /// Serializes Initialize and Shutdown so lifecycle state changes one call at a time.
        /// </summary>
        private static readonly object _initLock = new object();
        private static Timer? _snapshotTimer;
        /// <summary>
        /// Restarted by Initialize; its elapsed time stamps events, GC records and each snapshot's
        /// UptimeMs.
        /// </summary>
        private static readonly Stopwatch _uptimeStopwatch = new Stopwatch();
        /// <summary>
        /// Holds the first 8 characters of a hyphen-free GUID, assigned in Initialize.
        /// </summary>
        private static string _sessionId = string.Empty;
        private static bool _isInitialized;
        private static DateTime _sessionStartedAt;
        /// <summary>
        /// Starts at initialization time, so the first periodic history copy is made about five
        /// minutes after start.
        /// </summary>
        private static DateTime _lastHistoryWrite;

        // Frame loop tracking
        private static readonly FrameLoopRecorder _frameLoopTracker = new FrameLoopRecorder();

        // Contributor tracking (per frame)
        private static readonly ConcurrentDictionary<string, ContributorAccumulator> _contributors = new ConcurrentDictionary<string, ContributorAccumulator>();

        // Method tracking (Profile methods)
        private static readonly ConcurrentDictionary<string, MethodTimingTracker> _methodStats = new ConcurrentDictionary<string, MethodTimingTracker>();

        // Slow operations (>16ms)
        private static readonly ConcurrentQueue<SlowOperation> _slowOperations = new ConcurrentQueue<SlowOperation>();
        /// <summary>
        /// Counter paired with the slow-operation queue and used by the trim loop in
        /// RecordSlowOperation.
        /// </summary>
        private static int _slowOpCount;

        // Exceptions
        private static readonly ConcurrentDictionary<string, ExceptionRecord> _exceptions = new ConcurrentDictionary<string, ExceptionRecord>();

        // Custom events
        private static readonly ConcurrentQueue<CustomEvent> _customEvents = new ConcurrentQueue<CustomEvent>();
        private static int _customEventCount;

        // Memory metrics (updated every snapshot)
        private static readonly MemoryMetrics _memoryMetrics = new MemoryMetrics();

        // --- GC Event Correlation ---
        private static readonly ConcurrentQueue<GcEventRecord> _gcEvents = new ConcurrentQueue<GcEventRecord>();
        private static int _gcEventCount;
        /// <summary>
        /// Generation collection counts seen at initialization or at the last tick that detected a
        /// change; TrackGcCollections and RecordPotentialGcLateFrame compare against these.
        /// </summary>
        private static int _lastGcGen0Count;
        private static int _lastGcGen1Count;
        private static int _lastGcGen2Count;
        /// <summary>
        /// Count of late frames reported while a collection had occurred since the last baseline
        /// update; read with Interlocked.Read for the snapshot.
        /// </summary>
        private static long _lateFramesAfterGc;

        // --- Allocation Hotspot Tracking ---
        private static readonly ConcurrentDictionary<string, AllocationTracker> _allocationStats = new ConcurrentDictionary<string, AllocationTracker>();
        /// <summary>
        /// Set on timer ticks by UpdateAllocationRate from the change in total allocated megabytes
        /// since the previous calculation.
        /// </summary>
        private static double _allocationRateMbPerSec;
        private static double _lastTotalAllocatedMb;
        private static DateTime _lastAllocRateCalc;

        // --- Jitter Analysis ---
        private static readonly FrameJitterTracker _jitterTracker = new FrameJitterTracker();

        /// <summary>
        /// Per-phase frame timings.
        /// </summary>
        private static readonly ConcurrentDictionary<string, FramePhaseAccumulator> _framePhases = new ConcurrentDictionary<string, FramePhaseAccumulator>();

        // --- UI Latency Tracking ---
        private static readonly ConcurrentQueue<double> _uiLatencySamples = new ConcurrentQueue<double>();
        private static int _uiLatencySampleCount;
        /// <summary>
        /// Highest latency ever recorded in the session; it is never reset, unlike the queued
        /// samples.
        /// </summary>
        private static double _maxUiLatencyMs;

        // Scope-based profiling stack (for hierarchical path tracking)
        [ThreadStatic]
        private static Stack<string>? _profileScopeStack;

        // ==========================================
        // Lifecycle
        // ==========================================

        static ClaudeAnalytics()
        {
            // Both paths sit next to the application's base directory rather than the current
            // working directory.
            _outputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "claude_analytics.json");
            _historyFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "claude_analytics_history");

            _jsonSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore,
                Converters = { new StringEnumConverter() }
            };
        }

        /// <summary>
        /// Initialize analytics system. Call once at application startup.
        /// </summary>
        public static void Initialize()
        {
            // The lock makes a concurrent second Initialize wait and then see the flag already
            // set.
            lock (_initLock)
            {
                // Repeat calls do nothing, so the handler is not added twice and a second timer is
                // not created.
                if (_isInitialized) return;

                // The "N" format yields 32 hex digits with no hyphens; only the first 8 are kept
                // as a short session tag.
                _sessionId = Guid.NewGuid().ToString("N").Substring(0, 8);
                _sessionStartedAt = DateTime.UtcNow;
                _lastHistoryWrite = DateTime.UtcNow;
                _uptimeStopwatch.Restart();
                // The flag is set before the exception handler and timer are attached, so their
                // own early-return checks pass from their first call.
                _isInitialized = true;

                // A failure to create the history folder is ignored; later history writes into it
                // then fail silently inside WriteSnapshot.
                try
                {
                    if (!Directory.Exists(_historyFolder))
                        Directory.CreateDirectory(_historyFolder);
                }
                catch { }

                // First-chance notifications arrive for every thrown exception, including ones
                // caught later, so exceptions handled normally are also counted.
                AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;
                // Baselines taken now mean the first tick reports only collections that happen
                // after initialization.
                _lastGcGen0Count = GC.CollectionCount(0);
                _lastGcGen1Count = GC.CollectionCount(1);
                _lastGcGen2Count = GC.CollectionCount(2);
                // Passing false asks for the allocated-bytes total without a precise count, which
                // keeps this call cheap.
                _lastTotalAllocatedMb = GC.GetTotalAllocatedBytes(false) / (1024.0 * 1024.0);
                _lastAllocRateCalc = DateTime.UtcNow;
                AllocationProfiler.Initialize();

                CrashDetection.Initialize(null);

                // The callback runs on a thread-pool thread, first after 5 s and then every 5 s.
                // GC diffing and the rate update run before the write so the snapshot includes the
                // records and rate just computed.
                _snapshotTimer = new Timer(
                    callback: _ =>
                    {
                        TrackGcCollections();
                        UpdateAllocationRate();
                        WriteSnapshot(isFinal: false);
                    },
                    state: null,
                    dueTime: SNAPSHOT_INTERVAL_MS,
                    period: SNAPSHOT_INTERVAL_MS);

                LiveDiagnosticMonitor.Start();

                ClaudeDebugLog.Write($"ClaudeAnalytics initialized. Session: {_sessionId}");
                ClaudeDebugLog.Write($"Analytics output: {_outputPath}");

                ClaudeDebugLog.Write($"Enhanced tracking: GC correlation, allocation rate, frame jitter, UI latency, allocation profiler");
                ClaudeDebugLog.Write($"Crash detection: breadcrumbs, freeze watchdog, exception handlers active");
                ClaudeDebugLog.Write($"Live diagnostic monitor: dashboard every 5s in debug log");
            }
        }

        /// <summary>
        /// Gracefully shutdown analytics system. Writes final snapshot.
        /// </summary>
        public static void Shutdown()
        {
            lock (_initLock)
            {
                // Shutdown before Initialize, or a second Shutdown, does nothing.
                if (!_isInitialized) return;

                // Removes the handler Initialize added, so a later Initialize can add it again
                // without duplicates.
                AppDomain.CurrentDomain.FirstChanceException -= OnFirstChanceException;

                // Disposing stops further ticks before the final snapshot is written directly
                // below.
                _snapshotTimer?.Dispose();
                _snapshotTimer = null;

                // Must run while _isInitialized is still true, because WriteSnapshot returns early
                // otherwise; isFinal also forces a history copy.
                WriteSnapshot(isFinal: true);
                LiveDiagnosticMonitor.Stop();
                CrashDetection.Shutdown();
                AllocationProfiler.Shutdown();
                _isInitialized = false;
            }
        }

        // ==========================================
        // Frame Loop Tracking
        // ==========================================

        public static void RecordFrameStart(double targetFps, double actualFps, double frameTimeMs)
        {
            if (!_isInitialized) return;
            // The target is overwritten on every call, so the tracker holds the most recent value.
            _frameLoopTracker.TargetFps = targetFps;
            _frameLoopTracker.Record(actualFps, frameTimeMs);
        }

        // ==========================================
        // Contributor Tracking
        // ==========================================

        public static void RecordContributor(string contributorName, double elapsedMicroseconds, long allocatedBytes = 0)
        {
            if (!_isInitialized) return;
            // One accumulator per distinct name; under contention the factory may run more than
            // once, but only one instance is stored and returned to all callers.
            var stats = _contributors.GetOrAdd(contributorName, name => new ContributorAccumulator(name));
            stats.Add(elapsedMicroseconds, allocatedBytes);
        }

        public static void RecordFramePhase(string phaseName, double elapsedMicroseconds, long allocatedBytes)
        {
            if (!_isInitialized) return;
            // Phases are keyed by name exactly like contributors but kept in a separate dictionary
            // and reported separately.
            var stats = _framePhases.GetOrAdd(phaseName, name => new FramePhaseAccumulator(name));
            stats.Add(elapsedMicroseconds, allocatedBytes);
        }

        public static void RecordLateFrame()
        {
            if (!_isInitialized) return;
            // Increments the tracker's public field atomically, so concurrent callers do not lose
            // counts.
            Interlocked.Increment(ref _frameLoopTracker.LateFrames);
        }

        // ==========================================
        // Method Profiling
        // ==========================================

        /// <summary>
        /// Profile a code block. Call in a using statement:
        /// using (ClaudeAnalytics.Profile("MethodName")) { ... }
        /// </summary>
        public static ProfileScope Profile(string methodName,
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            // Call-site file and line are filled automatically by the caller-info attributes, and
            // callers normally leave them out.
            return new ProfileScope(methodName, file, line);
        }

        internal static void RecordMethodTiming(string methodName, string file, int line, double elapsedMs)
        {
            if (!_isInitialized) return;

            string key = $"{methodName}@{System.IO.Path.GetFileName(file)}:{line}";
            var stats = _methodStats.GetOrAdd(key, k => new MethodTimingTracker(methodName, file, line));
            stats.Record(elapsedMs);

            // A 16.0 ms call is not logged; a 16.5 ms call is logged with its stack trace.
            if (elapsedMs > LATE_FRAME_THRESHOLD_MS)
            {
                RecordSlowOperation(methodName, elapsedMs, file, line);
            }
        }

        // ==========================================
        // Custom Events
        // ==========================================

        /// <summary>
        /// Log a custom game/system event with optional data payload.
        /// </summary>
        public static void Event(string eventName, object? data = null)
        {
            if (!_isInitialized) return;

            // Timestamp and uptime are taken at enqueue time; the snapshot sorts events by
            // Timestamp and keeps the newest 50.
            var evt = new CustomEvent
            {
                Name = eventName,
                Timestamp = DateTime.UtcNow,
                UptimeMs = _uptimeStopwatch.Elapsed.TotalMilliseconds,
                Data = data
            };

            _customEvents.Enqueue(evt);
            while (Interlocked.Increment(ref _customEventCount) > MAX_CUSTOM_EVENTS)
            {
                _customEvents.TryDequeue(out _);
                Interlocked.Decrement(ref _customEventCount);
            }
        }

        // ==========================================
        // Snapshot Writing
        // ==========================================

        /// <summary>
        /// Manually flush a snapshot to disk immediately (e.g., before suspected crash).
        /// </summary>
        public static void FlushSnapshot()
        {
            // Unlike a timer tick, this skips the GC diff and allocation-rate update; it refreshes
            // memory metrics, writes the file, and does nothing before Initialize.
            WriteSnapshot(isFinal: false);
        }

        // ==========================================
        // GC Event Tracking
        // ==========================================

        private static void TrackGcCollections()
        {
            // Each generation is diffed separately against its baseline, and a baseline moves only
            // when that generation's count has grown.
            int gen0 = GC.CollectionCount(0);
            int gen1 = GC.CollectionCount(1);
            int gen2 = GC.CollectionCount(2);

            if (gen0 > _lastGcGen0Count)
            {
                // For example, a count that went from 10 to 13 since the last tick yields one
                // record with Count 3.
                RecordGcEvent(0, gen0 - _lastGcGen0Count);
                _lastGcGen0Count = gen0;
            }
            if (gen1 > _lastGcGen1Count)
            {
                RecordGcEvent(1, gen1 - _lastGcGen1Count);
                _lastGcGen1Count = gen1;
            }
            if (gen2 > _lastGcGen2Count)
            {
                RecordGcEvent(2, gen2 - _lastGcGen2Count);
                _lastGcGen2Count = gen2;
            }
        }

        private static void RecordGcEvent(int generation, int count)
        {
            // Timestamp and heap size are read at the tick, not at the moment of collection, so
            // they can be up to one interval after the collections they describe.
            var evt = new GcEventRecord
            {
                Generation = generation,
                Count = count,
                Timestamp = DateTime.UtcNow,
                UptimeMs = _uptimeStopwatch.Elapsed.TotalMilliseconds,
                HeapSizeMb = GC.GetTotalMemory(false) / (1024.0 * 1024.0)
            };
            _gcEvents.Enqueue(evt);
            while (Interlocked.Increment(ref _gcEventCount) > MAX_GC_EVENTS)
            {
                _gcEvents.TryDequeue(out _);
                Interlocked.Decrement(ref _gcEventCount);
            }
        }

        /// <summary>
        /// Call this when a late frame is detected to correlate with GC.
        /// </summary>
        public static void RecordPotentialGcLateFrame()
        {
            if (!_isInitialized) return;
            // Compares against the baselines that the timer moves forward, so a late frame counts
            // as GC-correlated if any collection happened since the last tick that detected one.
            int currentGen0 = GC.CollectionCount(0);
            int currentGen1 = GC.CollectionCount(1);
            int currentGen2 = GC.CollectionCount(2);

            if (currentGen0 > _lastGcGen0Count || currentGen1 > _lastGcGen1Count || currentGen2 > _lastGcGen2Count)
            {
                Interlocked.Increment(ref _lateFramesAfterGc);
            }
        }

        // ==========================================
        // Allocation Hotspot Tracking
        // ==========================================

        /// <summary>
        /// Track allocations for a specific region/method.
        /// Usage: using (ClaudeAnalytics.TrackAllocations("MethodName"))
        /// </summary>
        public static AllocationScope TrackAllocations(string regionName)
        {
            return new AllocationScope(regionName);
        }

        internal static void RecordAllocation(string regionName, long bytesAllocated)
        {
            if (!_isInitialized) return;
            var stats = _allocationStats.GetOrAdd(regionName, name => new AllocationTracker(name));
            stats.Record(bytesAllocated);
        }

        private static void UpdateAllocationRate()
        {
            // Example: 150 MB total at the last calculation and 200 MB now, 5 s apart, gives a
            // rate of 10 MB/s.
            double currentTotalAllocatedMb = GC.GetTotalAllocatedBytes(false) / (1024.0 * 1024.0);
            DateTime now = DateTime.UtcNow;
            double elapsed = (now - _lastAllocRateCalc).TotalSeconds;

            // Calls less than 0.1 s apart keep the previous rate and baseline, which avoids
            // dividing by a tiny interval.
            if (elapsed > 0.1)
            {
                _allocationRateMbPerSec = (currentTotalAllocatedMb - _lastTotalAllocatedMb) / elapsed;
                _lastTotalAllocatedMb = currentTotalAllocatedMb;
                _lastAllocRateCalc = now;
            }
        }

        // ==========================================
        // UI Latency Tracking
        // ==========================================

        /// <summary>
        /// Record UI latency from key press to frame completion.
        /// </summary>
        public static void RecordUiLatency(double latencyMs)
        {
            if (!_isInitialized) return;
            _uiLatencySamples.Enqueue(latencyMs);

            // Compare-and-swap loop: it reads the current max, stops if the new sample is not
            // larger, and otherwise retries until it installs the sample or another thread has
            // installed a value at least as large.
            double currentMax;
            do
            {
                currentMax = _maxUiLatencyMs;
                if (!(latencyMs > currentMax)) break;
            }
            while (Interlocked.CompareExchange(ref _maxUiLatencyMs, latencyMs, currentMax) != currentMax);

            while (Interlocked.Increment(ref _uiLatencySampleCount) > MAX_UI_LATENCY_SAMPLES)
            {
                _uiLatencySamples.TryDequeue(out _);
                Interlocked.Decrement(ref _uiLatencySampleCount);
            }
        }

        // ==========================================
        // Jitter Analysis
        // ==========================================

        /// <summary>
        /// Record a frame for jitter analysis.
        /// </summary>
        public static void RecordFrameForJitterAnalysis(double frameTimeMs, bool wasLate)
        {
            if (!_isInitialized) return;
            _jitterTracker.RecordFrame(frameTimeMs, wasLate);
        }

        // ==========================================
        // Profile Scope Tracking
        // ==========================================

        /// <summary>
        /// Get current hierarchical profile path (e.g., "Draw/Tiles").
        /// </summary>
        public static string GetCurrentProfilePath()
        {
            // The stack is per thread because of ThreadStatic, so it starts null on each thread
            // and is created on first use.
            if (_profileScopeStack == null)
                _profileScopeStack = new Stack<string>();
            // Stack enumeration runs from the top down, so Reverse puts the outermost scope first:
            // after pushing "Draw" then "Tiles", the result is "Draw/Tiles".
            return _profileScopeStack.Count > 0 ? string.Join("/", _profileScopeStack.Reverse()) : string.Empty;
        }

        internal static void PushProfileScope(string name)
        {
            if (_profileScopeStack == null)
                _profileScopeStack = new Stack<string>();
            _profileScopeStack.Push(name);
        }

        internal static void PopProfileScope()
        {
            // Popping with nothing pushed, or on a thread that never pushed, does nothing.
            _profileScopeStack?.TryPop(out _);
        }

        // ==========================================
        // Private Implementation
        // ==========================================

        private static void OnFirstChanceException(object? sender, FirstChanceExceptionEventArgs e)
        {
            if (!_isInitialized) return;
            if (e.Exception == null) return;

            string exType = e.Exception.GetType().Name;
            // Matches by simple type name only, so these two exception names are skipped while
            // other cancellation-derived types are still counted.
            if (exType == "OperationCanceledException" || exType == "TaskCanceledException")
                return;

            // Exceptions group by type name plus the hash of the message; a null message hashes as
            // 0. String hashes are randomized per process in .NET, so keys are not comparable
            // across runs.
            string key = $"{exType}:{e.Exception.Message?.GetHashCode() ?? 0}";
            // The message is stored from the first occurrence only; later hits with the same key
            // update count, time and stack trace.
            var record = _exceptions.GetOrAdd(key, k => new ExceptionRecord
            {
                Type = exType,
                Message = Truncate(e.Exception.Message, 200)
            });
            record.Count++;
            record.LastOccurrence = DateTime.UtcNow;
            // Stack traces are cut to 1000 characters, with "..." appended when longer.
            record.LastStackTrace = Truncate(e.Exception.StackTrace, 1000);

            // Pruning starts only after more than 40 distinct entries, and it trims back to 20.
            if (_exceptions.Count > 40)
                PruneOldExceptions();
        }

        private static void PruneOldExceptions()
        {
            // Keeps the 20 most recently seen entries; for example, 41 entries means the 21 with
            // the oldest LastOccurrence are removed.
            var toRemove = _exceptions.OrderBy(kvp => kvp.Value.LastOccurrence).Take(_exceptions.Count - 20).Select(kvp => kvp.Key).ToList();
            foreach (var key in toRemove)
                _exceptions.TryRemove(key, out _);
        }

        private static void RecordSlowOperation(string methodName, double durationMs, string file, int line)
        {
            var op = new SlowOperation
            {
                Method = methodName,
                File = System.IO.Path.GetFileName(file),
                Line = line,
                DurationMs = durationMs,
                ThresholdMs = LATE_FRAME_THRESHOLD_MS,
                Timestamp = DateTime.UtcNow,
                StackTrace = GetTruncatedStackTrace()
            };

            _slowOperations.Enqueue(op);
            while (Interlocked.Increment(ref _slowOpCount) > MAX_SLOW_OPERATIONS)
            {
                _slowOperations.TryDequeue(out _);
                Interlocked.Decrement(ref _slowOpCount);
            }
        }

        private static string GetTruncatedStackTrace()
        {
            try
            {
                // Skipping 3 frames drops this method, RecordSlowOperation and RecordMethodTiming,
                // so the trace begins at the caller of RecordMethodTiming. At most 10 frames are
                // kept.
                var stack = new StackTrace(skipFrames: 3, fNeedFileInfo: true);
                var sb = new StringBuilder();
                foreach (var frame in stack.GetFrames().Take(10))
                {
                    var method = frame.GetMethod();
                    if (method == null) continue;
                    string fileName = frame.GetFileName();
                    int lineNum = frame.GetFileLineNumber();
                    sb.Append("  at ");
                    sb.Append(method.DeclaringType?.Name ?? "?");
                    sb.Append('.');
                    sb.Append(method.Name);
                    // File and line are appended only when symbol information supplies a file
                    // name.
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        sb.Append(" in ");
                        sb.Append(System.IO.Path.GetFileName(fileName));
                        sb.Append(':');
                        sb.Append(lineNum);
                    }
                    sb.AppendLine();
                }
                return sb.ToString();
            }
            catch { return "[Stack trace unavailable]"; }
        }

        private static void UpdateMemoryMetrics()
        {
            try
            {
                _memoryMetrics.WorkingSetMb = Environment.WorkingSet / (1024.0 * 1024.0);
                _memoryMetrics.GcGen0 = GC.CollectionCount(0);
                _memoryMetrics.GcGen1 = GC.CollectionCount(1);
                _memoryMetrics.GcGen2 = GC.CollectionCount(2);
                _memoryMetrics.TotalAllocatedMb = GC.GetTotalAllocatedBytes(false) / (1024.0 * 1024.0);

                var gcInfo = GC.GetGCMemoryInfo();
                _memoryMetrics.HeapSizeMb = gcInfo.HeapSizeBytes / (1024.0 * 1024.0);
                // Math.Max(1, …) avoids dividing by zero on an empty heap; for example, 10 MB
                // fragmented in a 200 MB heap gives 5%.
                _memoryMetrics.FragmentationPct = gcInfo.FragmentedBytes * 100.0 / Math.Max(1, gcInfo.HeapSizeBytes);
            }
            catch { }
        }

        /// <summary>
        /// Called by timer ticks, FlushSnapshot and Shutdown; it does nothing before Initialize or
        /// after Shutdown.
        /// </summary>
        private static void WriteSnapshot(bool isFinal = false)
        {
            if (!_isInitialized) return;

            try
            {
                // Memory is refreshed right before building, so Memory reflects the moment of this
                // write.
                UpdateMemoryMetrics();

                var snapshot = BuildSnapshot(isFinal);
                string json = JsonConvert.SerializeObject(snapshot, _jsonSettings);
                // The main file is rewritten in full every time rather than appended.
                File.WriteAllText(_outputPath, json, Encoding.UTF8);

                // A history copy is made on the final snapshot or when five minutes have passed
                // since the last copy. Names come from UTC time to the second, so two copies in
                // the same second share one name.
                if (isFinal || (DateTime.UtcNow - _lastHistoryWrite).TotalMinutes >= 5)
                {
                    string historyPath = Path.Combine(_historyFolder, $"{DateTime.UtcNow:yyyy-MM-dd_HHmmss}.json");
                    try
                    {
                        File.WriteAllText(historyPath, json, Encoding.UTF8);
                    }
                    catch { }
                    // Updated even when the history write failed, so a failed copy is not retried
                    // until another five minutes pass.
                    _lastHistoryWrite = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                ClaudeDebugLog.Write($"ClaudeAnalytics: Failed to write snapshot - {ex.Message}");
            }
        }

        private static AnalyticsSnapshot BuildSnapshot(bool isFinal)
        {
            var now = DateTime.UtcNow;
            double uptimeMs = _uptimeStopwatch.Elapsed.TotalMilliseconds;

            var contributors = _contributors.Values
                .OrderByDescending(s => s.TotalUs)
                .Select(s => s.Snapshot())
                .ToList();

            // Shares are relative to the sum over all contributors: 300 µs and 100 µs give 75% and
            // 25%, and an all-zero total gives 0 for each.
            double totalContributionUs = contributors.Sum(c => c.TotalUs);
            foreach (var c in contributors)
            {
                c.Percentage = totalContributionUs > 0 ? c.TotalUs * 100.0 / totalContributionUs : 0;
            }

            var hotMethods = _methodStats.Values
                .OrderByDescending(s => s.TotalMs)
                .Take(MAX_HOT_METHODS)
                .Select(s => s.Summarize())
                .ToList();

            // The queue is copied to an array first; the snapshot shows the 20 longest operations
            // among those copied.
            var slowOps = _slowOperations.ToArray()
                .OrderByDescending(o => o.DurationMs)
                .Take(20)
                .ToList();

            // The 20 most frequent exception groups.
            var exceptions = _exceptions.Values
                .OrderByDescending(e => e.Count)
                .Take(20)
                .ToList();

            var events = _customEvents.ToArray()
                .OrderByDescending(e => e.Timestamp)
                .Take(50)
                .ToList();

            var gcEvents = _gcEvents.ToArray()
                .OrderByDescending(e => e.Timestamp)
                .Take(MAX_GC_EVENTS)
                .ToList();

            var allocSummaries = _allocationStats.Values
                .OrderByDescending(s => s.TotalBytes)
                .Take(20)
                .Select(s => s.Summarize())
                .ToList();

            // Copied once so that SampleCount, AvgMs and P95Ms all describe the same set of
            // samples.
            var recentUiLatency = _uiLatencySamples.ToArray();
            var uiSummary = new UiLatencySummary
            {
                SampleCount = recentUiLatency.Length,
                AvgMs = recentUiLatency.Length > 0 ? recentUiLatency.Average() : 0,
                MaxMs = _maxUiLatencyMs,
                P95Ms = Percentile(recentUiLatency, 95)
            };

            var jitterAnalysis = _jitterTracker.Analyze();
            // When no profiler instance exists, this is null and the property is omitted from the
            // JSON.
            var allocProfileSnapshot = AllocationProfiler.Instance?.GetSnapshot();

            // Phases are listed with the largest allocated megabytes first.
            var framePhaseSummaries = _framePhases.Values
                .OrderByDescending(s => s.Snapshot().TotalAllocatedMb)
                .Select(s => s.Snapshot())
                .ToList();

            var snapshot = new AnalyticsSnapshot
            {
                SessionId = _sessionId,
                CapturedAt = now,
                SessionStartedAt = _sessionStartedAt,
                UptimeMs = uptimeMs,
                PeriodMs = SNAPSHOT_INTERVAL_MS,
                IsFinal = isFinal,
                FrameLoop = _frameLoopTracker.Summarize(),
                Contributors = contributors,
                FramePhases = framePhaseSummaries,
                HotMethods = hotMethods,
                SlowOperations = slowOps,
                Memory = _memoryMetrics.Clone(),
                Exceptions = exceptions,
                CustomEvents = events,
                GcEvents = gcEvents,
                GcCorrelatedLateFrames = Interlocked.Read(ref _lateFramesAfterGc),
                AllocationRateMbPerSec = _allocationRateMbPerSec,
                AllocationHotspots = allocSummaries,
                UiLatency = recentUiLatency.Length > 0 ? uiSummary : null,
                FrameJitter = jitterAnalysis,
                AllocationProfile = allocProfileSnapshot,
                Stability = BuildStabilitySummary(),
                BackgroundTasks = GetBackgroundTaskMetrics()
            };

            return snapshot;
        }

        private static BackgroundTaskMetrics GetBackgroundTaskMetrics()
        {
            int availableWorkers, availableIO;
            // Used counts are max minus available; for example, a maximum of 32767 workers with
            // 32760 available reports 7 in use.
            ThreadPool.GetAvailableThreads(out availableWorkers, out availableIO);

            int maxWorkers, maxIO;
            ThreadPool.GetMaxThreads(out maxWorkers, out maxIO);

            int threadCount = 0;
            // If reading the process thread list fails, ThreadCount stays 0.
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    threadCount = process.Threads.Count;
                }
            }
            catch { }

            return new BackgroundTaskMetrics
            {
                ActiveFireAndForgetCount = Utils.ActiveFireAndForgetCount,
                ActiveByLocation = new Dictionary<string, int>(Utils.GetActiveTasksByLocation()),
                ThreadCount = threadCount,
                ThreadPoolAvailableWorkers = availableWorkers,
                ThreadPoolAvailableIO = availableIO,
                ThreadPoolMaxWorkers = maxWorkers,
                ThreadPoolMaxIO = maxIO,
                ThreadPoolUsedWorkers = maxWorkers - availableWorkers,
                ThreadPoolUsedIO = maxIO - availableIO
            };
        }

        private static StabilitySummary? BuildStabilitySummary()
        {
            // Returns null until crash detection reports it is initialized, and the property is
            // then left out of the JSON.
            if (!CrashDetection.IsInitialized) return null;

            var status = CrashDetection.GetStatus();
            return new StabilitySummary
            {
                UptimeSeconds = status.UptimeSeconds,
                UiResponsive = status.IsUiResponsive,
                FrameLoopHealthy = status.IsFrameLoopHealthy,
                CurrentlyFrozen = status.IsCurrentlyFrozen,
                LastUiResponseMs = status.LastUiResponseMs,
                LastFrameHeartbeatMs = status.LastFrameHeartbeatMs,
                TotalFreezeCount = status.TotalFreezeCount,
                UiFreezeCount = status.UiFreezeCount,
                FrameLoopFreezeCount = status.FrameLoopFreezeCount,
                UnhandledExceptionCount = status.UnhandledExceptionCount,
                UnobservedTaskExceptionCount = status.UnobservedTaskExceptionCount,
                RecentReports = status.RecentReports.Select(r => new CrashReportReference
                {
                    ReportId = r.ReportId,
                    Timestamp = r.Timestamp,
                    Type = r.Type.ToString(),
                    DurationMs = r.DurationMs,
                    FilePath = r.FilePath
                }).ToList()
            };
        }

        /// <summary>
        /// Nearest-rank percentile with index = ceil(p/100 × n) − 1. With 20 samples and p = 95
        /// this gives ceil(19) − 1 = 18, the 19th smallest; with 1 sample it gives index 0. The
        /// clamp keeps the index within the array.
        /// </summary>
        private static double Percentile(double[] samples, int percentile)
        {
            if (samples.Length == 0) return 0;
            var sorted = samples.OrderBy(x => x).ToArray();
            int index = (int)Math.Ceiling(percentile / 100.0 * sorted.Length) - 1;
            return sorted[Math.Clamp(index, 0, sorted.Length - 1)];
        }

        private static string Truncate(string? value, int maxLength)
        {
            // Null or empty input yields an empty string; longer input becomes its first maxLength
            // characters plus "...", so output can reach maxLength + 3 characters.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Whether analytics tracking is currently active.
        /// </summary>
        public static bool IsEnabled => _isInitialized;

        /// <summary>
        /// Path where claude_analytics.json is written.
        /// </summary>
        public static string OutputPath => _outputPath;
    }
}
