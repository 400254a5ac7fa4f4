namespace RALBENOR.Merge.Analytics;

/// <summary>
/// Names of the merge frame phases passed to <see cref="IFrameMetricsCollector.TimeFramePhase"/>.
/// </summary>
public static class Phase
{
    public const string CONTRIB = nameof(CONTRIB);
    public const string BEGIN = nameof(BEGIN);
    public const string END = nameof(END);
    public const string SNAPSHOT = nameof(SNAPSHOT);
}
