/*
 * Accumulates allocation byte counts for one named region and turns them into an
 * AllocationSummary. Record and Summarize take the same lock, so a summary never sees a
 * half-applied update.
 */
using System.Threading;
using RALBENOR.Utils.Analytics;

/// <summary>
/// Thread-safe allocation tracker per named region (method or custom name).
/// </summary>
internal sealed class AllocationTracker
{
    public string RegionName { get; }
    private readonly object _lock = new();

    private long _calls;
    private long _totalBytes;
    private long _maxBytes;

    public AllocationTracker(string regionName)
    {
        RegionName = regionName;
    }

    public long TotalBytes
    {
        get { lock (_lock) return _totalBytes; }
    }

    public void Record(long bytes)
    {
        lock (_lock)
        {
            _calls++;
            _totalBytes += bytes;
            if (bytes > _maxBytes) _maxBytes = bytes;
        }
    }

    public AllocationSummary Summarize()
    {
        lock (_lock)
        {
            // Units are 1024-based, so 3,145,728 bytes over 3 calls gives 3.0 TotalMb and 1024
            // AvgKb. With no calls AvgKb is 0 instead of a division by zero.
            return new AllocationSummary
            {
                RegionName = RegionName,
                Calls = _calls,
                TotalMb = _totalBytes / 1_048_576.0,
                AvgKb = _calls > 0 ? _totalBytes / 1024.0 / _calls : 0,
                MaxKb = _maxBytes / 1024.0
            };
        }
    }
}
