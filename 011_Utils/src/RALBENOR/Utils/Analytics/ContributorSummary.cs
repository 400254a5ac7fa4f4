namespace RALBENOR.Utils.Analytics;

/// <summary>
/// Summary of timing and allocation metrics for a named contributor
/// </summary>
public sealed class ContributorSummary
{
    public string Name { get; set; } = string.Empty;
    public long Calls { get; set; }
    public double AvgUs { get; set; }
    public double MinUs { get; set; }
    public double MaxUs { get; set; }
    public double TotalUs { get; set; }
    /// <summary>
    /// Left at 0 by ContributorAccumulator.Snapshot; the caller is expected to fill it.
    /// </summary>
    public double Percentage { get; set; }
    public double TotalAllocatedMb { get; set; }
    public double AvgAllocatedKb { get; set; }
    public double MaxAllocatedKb { get; set; }
}
