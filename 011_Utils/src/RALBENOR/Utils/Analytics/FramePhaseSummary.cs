/*
 * Plain data holder for one frame phase's call count, its timing in microseconds and its
 * allocation totals in megabytes and kilobytes.
 */
namespace RALBENOR.Utils.Analytics;

public sealed class FramePhaseSummary
{
    public string Name { get; set; } = string.Empty;
    public long Calls { get; set; }
    public double AvgUs { get; set; }
    public double MinUs { get; set; }
    public double MaxUs { get; set; }
    public double TotalUs { get; set; }
    public double TotalAllocatedMb { get; set; }
    public double AvgAllocatedKb { get; set; }
    public double MaxAllocatedKb { get; set; }
}
