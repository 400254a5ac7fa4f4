/*
 * Keeps a rolling window of recent frame durations and the frame indices of recent spikes, then
 * analyzes them for jitter. RecordFrame appends under a lock. Analyze copies both queues under the
 * same lock, computes the spread of frame times, then measures the gaps between spikes to decide
 * whether spikes recur at a steady period and labels common periods. Whether a frame is a spike is
 * decided by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Utils.Analytics
{
    public sealed class FrameJitterAnalysis
    {
        public double StandardDeviationMs { get; set; }
        public double CoefficientOfVariation { get; set; }
        public int SpikesDetected { get; set; }
        public double AvgTimeBetweenSpikesMs { get; set; }
        public bool PeriodicPatternDetected { get; set; }
        public int EstimatedPeriodFrames { get; set; }
        public string? PatternDescription { get; set; }
    }
}

/// <summary>
/// Handles frame delta buffering and computes consistency / jitter statistics.
/// </summary>
internal sealed class FrameJitterTracker
{
    private const int BufferSize = 600; // approx 10 seconds at 60fps
    private const double SpikeThresholdMs = 2.0;

    private readonly object _lock = new();
    private readonly Queue<double> _buffer = new();
    /// <summary>
    /// Holds the absolute frame indices at which spikes happened, not the gaps between them.
    /// Analyze subtracts neighbouring indices to get the gaps, and only the last 100 indices are
    /// kept.
    /// </summary>
    private readonly Queue<int> _spikeIntervals = new();

    private int _totalFrameCount;
    private int _spikeCount;

    public void RecordFrame(double deltaMs, bool isSpike)
    {
        lock (_lock)
        {
            _buffer.Enqueue(deltaMs);
            if (_buffer.Count > BufferSize) _buffer.Dequeue();

            if (isSpike)
            {
                _spikeIntervals.Enqueue(_totalFrameCount);
                // _spikeCount counts every spike since creation while the queue is capped, so
                // SpikesDetected can exceed the retained history.
                _spikeCount++;
                if (_spikeIntervals.Count > 100) _spikeIntervals.Dequeue();
            }

            _totalFrameCount++;
        }
    }

    public FrameJitterAnalysis Analyze()
    {
        lock (_lock)
        {
            var buffer = _buffer.ToArray();
            var spikes = _spikeIntervals.ToArray();

            // Fewer than 10 buffered frames give an all-default analysis.
            if (buffer.Length < 10)
                return new FrameJitterAnalysis();

            var avg = buffer.Average();
            var variance = buffer.Average(d => Math.Pow(d - avg, 2));
            var stdDev = Math.Sqrt(variance);
            // The coefficient of variation is the population standard deviation divided by the
            // mean. A mean of 16 ms and a deviation of 4 ms give 0.25, and a non-positive mean
            // gives 0.
            var cv = avg > 0 ? stdDev / avg : 0;

            var intervals = new List<int>();
            // Spikes at frames 10, 70 and 130 give gaps of 60 and 60.
            for (int i = 1; i < spikes.Length; i++)
                intervals.Add(spikes[i] - spikes[i - 1]);

            var avgInterval = intervals.Count > 0 ? intervals.Average() : 0;

            bool periodic = false;
            int estimatedPeriod = 0;
            string? pattern = null;

            if (intervals.Count >= 5)
            {
                var stdDevInt = intervals.Count > 1
                    ? Math.Sqrt(intervals.Average(i => Math.Pow(i - avgInterval, 2)))
                    : 0;

                // Spikes count as periodic when the deviation of the gaps is under 30% of their
                // mean. Gaps of 60, 58, 62, 60 and 60 average 60 with a deviation of about 1.26,
                // so the period is 60, which falls in the first labelled range.
                if (avgInterval > 0 && stdDevInt / avgInterval < 0.3)
                {
                    periodic = true;
                    estimatedPeriod = (int)Math.Round(avgInterval);

                    if (estimatedPeriod >= 55 && estimatedPeriod <= 65)
                        pattern = "~1 second periodic spikes (possibly GC)";
                    else if (estimatedPeriod >= 25 && estimatedPeriod <= 35)
                        pattern = "~0.5 second periodic spikes (possibly UI update cycle)";
                    else if (estimatedPeriod >= 110 && estimatedPeriod <= 130)
                        pattern = "~2 second periodic spikes";
                    else
                        pattern = $"Periodic spikes every ~{estimatedPeriod} frames";
                }
            }

            return new FrameJitterAnalysis
            {
                StandardDeviationMs = stdDev,
                CoefficientOfVariation = cv,
                SpikesDetected = _spikeCount,
                AvgTimeBetweenSpikesMs = avgInterval * (avg > 0 ? avg : 16.67),
                PeriodicPatternDetected = periodic,
                EstimatedPeriodFrames = estimatedPeriod,
                PatternDescription = pattern
            };
        }
    }
}
