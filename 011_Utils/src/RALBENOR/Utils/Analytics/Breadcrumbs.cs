using System.Diagnostics;

namespace RALBENOR.Utils.Analytics;

/// <summary>
/// Process-wide ring of recent breadcrumbs (what the program was doing), read by crash and freeze
/// reports, Sentry and the feedback dialog. Dropping a breadcrumb never throws and never blocks
/// for long.
/// </summary>
public static class Breadcrumbs
{
    private static readonly object s_lock = new();
    private static Entry[] s_ring = new Entry[1024];
    private static long s_count;

    private readonly record struct Entry(long Timestamp, string Category, string Operation, string? Detail, int ThreadId);

    /// <summary>Sets the ring size; earlier breadcrumbs are kept up to the new size.</summary>
    public static void Initialize(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        lock (s_lock)
        {
            var kept = Snapshot(capacity);
            s_ring = new Entry[capacity];
            s_count = 0;
            foreach (var e in kept) Add(e);
        }
    }

    /// <summary>Records one breadcrumb.</summary>
    public static void Drop(string category, string operation, string? detail = null)
    {
        var entry = new Entry(Stopwatch.GetTimestamp(), category ?? string.Empty, operation ?? string.Empty,
            detail, Environment.CurrentManagedThreadId);
        lock (s_lock) Add(entry);
    }

    /// <summary>Records an exception with its context (e.g. Class and Method).</summary>
    public static void DropError(Exception exception, Dictionary<string, string> context)
    {
        var where = context is { Count: > 0 } ? string.Join(", ", context.Select(kv => $"{kv.Key}={kv.Value}")) : string.Empty;
        Drop("Error", exception.GetType().Name, string.IsNullOrEmpty(where) ? exception.Message : $"{where}: {exception.Message}");
    }

    /// <summary>Records the start of an operation now and its end when the scope is disposed.</summary>
    public static BreadcrumbScope Scoped(string category, string operation)
    {
        Drop(category, operation, "enter");
        return new BreadcrumbScope(category, operation);
    }

    /// <summary>The last <paramref name="count"/> breadcrumbs, oldest first.</summary>
    public static IReadOnlyList<BreadcrumbEntry> GetLast(int count)
    {
        long now = Stopwatch.GetTimestamp();
        lock (s_lock) return Snapshot(count).Select(e => ToEntry(e, now)).ToList();
    }

    /// <summary>The breadcrumbs of the last <paramref name="windowMs"/> milliseconds, oldest first.</summary>
    public static List<BreadcrumbEntry> GetRecent(double windowMs)
    {
        long now = Stopwatch.GetTimestamp();
        List<Entry> all;
        lock (s_lock) all = Snapshot(s_ring.Length);
        return all.Select(e => ToEntry(e, now)).Where(b => b.RelativeMs >= -windowMs).ToList();
    }

    private static void Add(Entry entry)
    {
        s_ring[s_count % s_ring.Length] = entry;
        s_count++;
    }

    private static List<Entry> Snapshot(int count)
    {
        int n = (int)Math.Min(Math.Min(count, s_count), s_ring.Length);
        var list = new List<Entry>(Math.Max(n, 0));
        for (long i = s_count - n; i < s_count; i++)
            list.Add(s_ring[i % s_ring.Length]);
        return list;
    }

    private static BreadcrumbEntry ToEntry(Entry e, long now) => new()
    {
        Category = e.Category,
        Operation = e.Operation,
        Detail = e.Detail,
        ThreadId = e.ThreadId,
        RelativeMs = (e.Timestamp - now) * 1000.0 / Stopwatch.Frequency
    };
}

/// <summary>
/// One breadcrumb as read back; <see cref="RelativeMs"/> is its age as a negative offset from the
/// moment it was read.
/// </summary>
public sealed class BreadcrumbEntry
{
    public required string Category { get; init; }
    public required string Operation { get; init; }
    public string? Detail { get; init; }
    public double RelativeMs { get; init; }
    public int ThreadId { get; init; }
}

/// <summary>Drops the "exit" breadcrumb of a <see cref="Breadcrumbs.Scoped"/> operation.</summary>
public readonly struct BreadcrumbScope : IDisposable
{
    private readonly string _category;
    private readonly string _operation;

    public BreadcrumbScope(string category, string operation)
    {
        _category = category;
        _operation = operation;
    }

    public void Dispose()
    {
        if (_operation != null) Breadcrumbs.Drop(_category, _operation, "exit");
    }
}
