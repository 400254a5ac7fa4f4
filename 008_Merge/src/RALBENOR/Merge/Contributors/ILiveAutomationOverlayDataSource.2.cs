namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Live automations that contribute channel values for a given frame timestamp.
/// </summary>
public interface ILiveAutomationOverlayDataSource : ITransitionAware
{
    bool HasLiveAutomations { get; }
    IEnumerable<LiveAutomationContribution> GetContributions(long timestamp);
}

/// <summary>
/// Notified when a transition starts and ends, so the overlay can react to it.
/// </summary>
public interface ITransitionAware
{
    void OnTransitionBegin();
    void OnTransitionEnd();
}
