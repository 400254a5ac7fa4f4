/*
 * Accumulates per-name timing and allocation statistics and turns them into summary objects. The
 * two classes share the same logic. Add folds one measurement into a running count, total, minimum
 * and maximum under a lock. Snapshot reads those fields under the same lock and derives averages
 * and unit conversions, so a snapshot never sees a half-applied Add.
 */
using RALBENOR.Utils.Analytics;

/// <summary>
/// Collects metrics for a named contributor
/// </summary>
internal sealed class ContributorAccumulator
{
    public string Name { get; }
    private readonly object _lock = new();

    private long _calls;
    private double _totalUs;
    /// <summary>
    /// The minimum starts at double.MaxValue so the first Add always replaces it. Snapshot reports
    /// 0 until a sample arrives.
    /// </summary>
    private double _minUs = double.MaxValue;
    private double _maxUs;
    private long _totalAllocatedBytes;
    private long _maxAllocatedBytes;

    public ContributorAccumulator(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Taking the lock keeps this read consistent with Add calls running on other threads.
    /// </summary>
    public double TotalUs
    {
        get
        {
            lock (_lock)
            {
                return _totalUs;
            }
        }
    }

    public void Add(double durationUs, long allocatedBytes = 0)
    {
        lock (_lock)
        {
            _calls++;
            _totalUs += durationUs;

            if (durationUs < _minUs) _minUs = durationUs;
            if (durationUs > _maxUs) _maxUs = durationUs;

            // Allocation values of zero or below are skipped for the byte total and maximum, but
            // the call is still counted. As a result, the average allocation divides by every
            // call, including calls that reported nothing.
            if (allocatedBytes > 0)
            {
                _totalAllocatedBytes += allocatedBytes;
                if (allocatedBytes > _maxAllocatedBytes) _maxAllocatedBytes = allocatedBytes;
            }
        }
    }

    public ContributorSummary Snapshot()
    {
        lock (_lock)
        {
            // Example: 3 calls totalling 3,145,728 bytes give TotalAllocatedMb = 3 and
            // AvgAllocatedKb = 1024. Averages fall back to 0 when no calls exist. Percentage is
            // not set here and stays at its default.
            return new ContributorSummary
            {
                Name = Name,
                Calls = _calls,
                AvgUs = _calls > 0 ? _totalUs / _calls : 0,
                MinUs = _minUs == double.MaxValue ? 0 : _minUs,
                MaxUs = _maxUs,
                TotalUs = _totalUs,
                TotalAllocatedMb = _totalAllocatedBytes / (1024.0 * 1024.0),
                AvgAllocatedKb = _calls > 0 ? _totalAllocatedBytes / 1024.0 / _calls : 0,
                MaxAllocatedKb = _maxAllocatedBytes / 1024.0
            };
        }
    }
}

/// <summary>
/// Collects metrics for a named frame phase
/// </summary>
internal sealed class FramePhaseAccumulator
{
    public string Name { get; }
    private readonly object _lock = new();

    private long _calls;
    private double _totalUs;
    private double _minUs = double.MaxValue;
    private double _maxUs;
    private long _totalAllocatedBytes;
    private long _maxAllocatedBytes;

    public FramePhaseAccumulator(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Unlike ContributorAccumulator.Add, allocatedBytes has no default here, so every caller must
    /// pass it.
    /// </summary>
    public void Add(double durationUs, long allocatedBytes)
    {
        lock (_lock)
        {
            _calls++;
            _totalUs += durationUs;

            if (durationUs < _minUs) _minUs = durationUs;
            if (durationUs > _maxUs) _maxUs = durationUs;

            if (allocatedBytes > 0)
            {
                _totalAllocatedBytes += allocatedBytes;
                if (allocatedBytes > _maxAllocatedBytes) _maxAllocatedBytes = allocatedBytes;
            }
        }
    }

    public FramePhaseSummary Snapshot()
    {
        lock (_lock)
        {
            return new FramePhaseSummary
            {
                Name = Name,
                Calls = _calls,
                AvgUs = _calls > 0 ? _totalUs / _calls : 0,
                MinUs = _minUs == double.MaxValue ? 0 : _minUs,
                MaxUs = _maxUs,
                TotalUs = _totalUs,
                TotalAllocatedMb = _totalAllocatedBytes / (1024.0 * 1024.0),
                AvgAllocatedKb = _calls > 0 ? _totalAllocatedBytes / 1024.0 / _calls : 0,
                MaxAllocatedKb = _maxAllocatedBytes / 1024.0
            };
        }
    }
}
