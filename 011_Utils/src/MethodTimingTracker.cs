/*
 * Aggregates elapsed-time samples for one method, identified by its signature and source position.
 * Record updates the count, total, minimum and maximum under a lock that Summarize also takes, and
 * Summarize returns a MethodSummary snapshot.
 */
using System.IO;
using RALBENOR.Utils.Analytics;

/// <summary>
/// Aggregated statistics per profiled method (thread-safe).
/// </summary>
internal sealed class MethodTimingTracker
{
    public string Signature { get; }
    public string SourceFile { get; }
    public int Line { get; }

    public MethodTimingTracker(string signature, string file, int line)
    {
        Signature  = signature;
        SourceFile = file;
        Line       = line;
    }

    private readonly object _lock = new();

    private long _calls;
    private double _totalMs;
    /// <summary>
    /// Starts at double.MaxValue so that the first recorded sample always becomes the minimum.
    /// </summary>
    private double _minMs = double.MaxValue;
    private double _maxMs;

    public double TotalMs
    {
        get { lock (_lock) return _totalMs; }
    }

    public void Record(double elapsedMs)
    {
        lock (_lock)
        {
            _calls++;
            _totalMs += elapsedMs;

            if (elapsedMs < _minMs) _minMs = elapsedMs;
            if (elapsedMs > _maxMs) _maxMs = elapsedMs;
        }
    }

    public MethodSummary Summarize()
    {
        lock (_lock)
        {
            return new MethodSummary
            {
                Signature = Signature,
                Location  = $"{Path.GetFileName(SourceFile)}:{Line}",
                Calls     = _calls,
                AvgMs     = _calls > 0 ? _totalMs / _calls : 0,
                MinMs     = _minMs == double.MaxValue ? 0 : _minMs,
                MaxMs     = _maxMs,
                TotalMs   = _totalMs
            };
        }
    }
}
