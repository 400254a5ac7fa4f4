/*
 * Listens to the .NET runtime event source and keeps a running byte total per allocated type name.
 * It turns those totals into a snapshot of the 20 largest types in megabytes. Initialize and
 * Shutdown manage one process-wide instance under a lock. The counts live in a concurrent
 * dictionary because events arrive on runtime threads while GetSnapshot may be called from
 * elsewhere.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;

namespace RALBENOR.Utils.Analytics;

/// <summary>
/// Samples the runtime's GC AllocationTick events (one per ~100 KB allocated) and sums them per
/// allocated type, for the analytics snapshot.
/// </summary>
public sealed class AllocationProfiler : EventListener
{
    private const int TopCount = 20;
    private static readonly object s_lock = new();
    private readonly ConcurrentDictionary<string, long> _bytesByType = new();
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    public static AllocationProfiler? Instance { get; private set; }

    public static void Initialize()
    {
        // Repeated calls keep the existing instance and its counts.
        lock (s_lock) Instance ??= new AllocationProfiler();
    }

    public static void Shutdown()
    {
        lock (s_lock)
        {
            // Disposing stops the listener. A later Initialize creates a fresh instance with empty
            // counts and a new start time.
            Instance?.Dispose();
            Instance = null;
        }
    }

    protected override void OnEventSourceCreated(EventSource eventSource)
    {
        if (eventSource.Name == "Microsoft-Windows-DotNETRuntime")
            EnableEvents(eventSource, EventLevel.Verbose, (EventKeywords)0x1); // GC keyword
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        // StartsWith also admits versioned variants of the event name. Events without payload
        // names can't be read and are dropped.
        if (e.EventName == null || !e.EventName.StartsWith("GCAllocationTick", StringComparison.Ordinal) || e.PayloadNames == null)
            return;
        int nameIdx = e.PayloadNames.IndexOf("TypeName");
        int sizeIdx = e.PayloadNames.IndexOf("AllocationAmount64");
        // The 64-bit amount field is preferred, with the 32-bit one as a fallback. If neither
        // exists, the size is 0 but the type still gets an entry.
        if (sizeIdx < 0) sizeIdx = e.PayloadNames.IndexOf("AllocationAmount");
        // A missing or non-string type name is counted under "?".
        string type = nameIdx >= 0 ? e.Payload![nameIdx] as string ?? "?" : "?";
        long size = sizeIdx >= 0 ? Convert.ToInt64(e.Payload![sizeIdx]) : 0;
        // Two ticks of 100000 bytes for the same type leave 200000 under that type.
        _bytesByType.AddOrUpdate(type, size, (_, v) => v + size);
    }

    public AllocationProfileSnapshot GetSnapshot()
    {
        // One copy feeds both the total and the ranking, so they agree even while events keep
        // arriving. The total covers all types, not just the top 20; for example, 2097152 bytes
        // gives 2.0 MB.
        var all = _bytesByType.ToArray();
        return new AllocationProfileSnapshot
        {
            SinceUtc = _startedUtc,
            TotalSampledMb = all.Sum(kv => kv.Value) / (1024.0 * 1024.0),
            TopTypes = all.OrderByDescending(kv => kv.Value).Take(TopCount)
                .Select(kv => new AllocationTypeSample { TypeName = kv.Key, SampledMb = kv.Value / (1024.0 * 1024.0) })
                .ToList()
        };
    }
}

/// <summary>Sampled allocation volume since the profiler started, by type.</summary>
public sealed class AllocationProfileSnapshot
{
    public DateTime SinceUtc { get; set; }
    public double TotalSampledMb { get; set; }
    public List<AllocationTypeSample> TopTypes { get; set; } = new();
}

public sealed class AllocationTypeSample
{
    public string TypeName { get; set; } = string.Empty;
    public double SampledMb { get; set; }
}
