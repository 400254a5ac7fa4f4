/*
 * Plain data classes that carry analytics results: method timings, slow operations, memory and GC
 * figures, exception records, custom events and GC events. None of them contains logic except
 * MemoryMetrics.Clone, which copies every field into a new instance.
 */
using System;
using System.IO;

namespace RALBENOR.Utils.Analytics;

public sealed class MethodSummary
{
    public string Signature { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public long Calls { get; set; }
    public double AvgMs { get; set; }
    public double MinMs { get; set; }
    public double MaxMs { get; set; }
    public double TotalMs { get; set; }
}

public sealed class SlowOperation
{
    public string Method { get; set; } = string.Empty;
    public string File { get; set; } = string.Empty;
    public int Line { get; set; }
    public double DurationMs { get; set; }
    public double ThresholdMs { get; set; }
    public DateTime Timestamp { get; set; }
    public string StackTrace { get; set; } = string.Empty;
}

public sealed class MemoryMetrics
{
    public double WorkingSetMb { get; set; }
    public double HeapSizeMb { get; set; }
    public double TotalAllocatedMb { get; set; }
    public double FragmentationPct { get; set; }
    public int GcGen0 { get; set; }
    public int GcGen1 { get; set; }
    public int GcGen2 { get; set; }
    /// <summary>
    /// Fields are copied one by one, so a property added to MemoryMetrics must also be added here,
    /// or clones will carry its default value.
    /// </summary>
    public MemoryMetrics Clone() => new()
    {
        WorkingSetMb = WorkingSetMb,
        HeapSizeMb = HeapSizeMb,
        TotalAllocatedMb = TotalAllocatedMb,
        FragmentationPct = FragmentationPct,
        GcGen0 = GcGen0,
        GcGen1 = GcGen1,
        GcGen2 = GcGen2
    };
}

public sealed class ExceptionRecord
{
    public string Type { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int Count { get; set; }
    public DateTime LastOccurrence { get; set; }
    public string LastStackTrace { get; set; } = string.Empty;
}

public sealed class CustomEvent
{
    public string Name { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public double UptimeMs { get; set; }
    /// <summary>
    /// Data is an untyped object that may be null, so consumers must check and cast it themselves.
    /// </summary>
    public object? Data { get; set; }
}

public sealed class GcEventRecord
{
    public int Generation { get; set; }
    public int Count { get; set; }
    public DateTime Timestamp { get; set; }
    public double UptimeMs { get; set; }
    public double HeapSizeMb { get; set; }
}
