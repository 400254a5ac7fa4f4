/*
 * Plain data holder for one region's allocation statistics, filled by AllocationTracker.Summarize.
 */
namespace RALBENOR.Utils.Analytics;

public sealed class AllocationSummary
{
    public string RegionName { get; set; } = string.Empty;
    public long Calls { get; set; }
    public double TotalMb { get; set; }
    public double AvgKb { get; set; }
    public double MaxKb { get; set; }
}
