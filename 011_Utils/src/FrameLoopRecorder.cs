/*
 * Keeps a rolling window of the latest 300 frame-rate and frame-time samples and turns them into a
 * FrameLoopSummary. Record appends both values under one lock and trims each queue back to the
 * window. Summarize copies both queues under the same lock, then computes averages, extremes and a
 * 95th percentile from those copies. The total frame count is never trimmed, so it covers every
 * recorded frame rather than just the window.
 */
using RALBENOR.Utils.Analytics;

/// <summary>
/// Tracks rolling frame loop performance metrics with a 300-frame window.
/// </summary>
internal sealed class FrameLoopRecorder
{
    private const int WINDOW_SIZE = 300;
    private readonly object _lock = new();

    private readonly Queue<double> _actualFps = new();
    private readonly Queue<double> _frameTimesMs = new();
    private long _totalFrames;

    public double TargetFps;
    /// <summary>
    /// Summarize reads this atomically with Interlocked.Read. This class never changes it, so its
    /// value comes from whatever code writes the field.
    /// </summary>
    internal long LateFrames;

    public void Record(double actualFps, double frameTimeMs)
    {
        lock (_lock)
        {
            _totalFrames++;

            _actualFps.Enqueue(actualFps);
            if (_actualFps.Count > WINDOW_SIZE)
                _actualFps.Dequeue();

            _frameTimesMs.Enqueue(frameTimeMs);
            if (_frameTimesMs.Count > WINDOW_SIZE)
                _frameTimesMs.Dequeue();
        }
    }

    public FrameLoopSummary Summarize()
    {
        lock (_lock)
        {
            var fpsArray = _actualFps.ToArray();
            var frameTimesArray = _frameTimesMs.ToArray();

            return new FrameLoopSummary
            {
                TargetFps = TargetFps,
                ActualFpsAvg = fpsArray.Length > 0 ? fpsArray.Average() : 0,
                ActualFpsMin = fpsArray.Length > 0 ? fpsArray.Min() : 0,
                ActualFpsMax = fpsArray.Length > 0 ? fpsArray.Max() : 0,
                FrameTimeAvgMs = frameTimesArray.Length > 0 ? frameTimesArray.Average() : 0,
                FrameTimeMinMs = frameTimesArray.Length > 0 ? frameTimesArray.Min() : 0,
                FrameTimeMaxMs = frameTimesArray.Length > 0 ? frameTimesArray.Max() : 0,
                FrameTimeP95Ms = CalculatePercentile(frameTimesArray, 95),
                FramesTotal = _totalFrames,
                FramesLate = Interlocked.Read(ref LateFrames)
            };
        }
    }

    private static double CalculatePercentile(double[] data, int percentile)
    {
        if (data.Length == 0) return 0;

        var sorted = data.OrderBy(x => x).ToArray();
        // This is a nearest-rank percentile: with 300 samples, ceil(0.95 × 300) = 285, minus 1
        // gives index 284. With a single sample, ceil(0.95) = 1 gives index 0, and the clamp keeps
        // any result inside the array.
        var index = (int)Math.Ceiling(percentile / 100.0 * sorted.Length) - 1;
        return sorted[Math.Clamp(index, 0, sorted.Length - 1)];
    }
}
