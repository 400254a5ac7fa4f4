/*
 * Plain data holder for the UI latency sample count and the average, maximum and 95th-percentile
 * latency in milliseconds.
 */
namespace RALBENOR.Utils.Analytics;

public sealed class UiLatencySummary
{
    public int SampleCount { get; set; }
    public double AvgMs { get; set; }
    public double MaxMs { get; set; }
    public double P95Ms { get; set; }
}
