/*
 * Declares the service that owns an IMergeEngine, keeps the registered contributors and exposes
 * output, source and display snapshots along with a FrameCompleted event. It also moves between
 * MergeState values for transitions: BeginTransition starts one, and EndTransitionAsync with a
 * timeout or ForceEndTransition ends it. Publishing can be paused separately from starting and
 * stopping the loop.
 */
using RALBENOR.Merge.Analytics;

namespace RALBENOR.Merge;

/// <summary>
/// Service that runs the merge loop and orchestrates contributors and transitions.
/// </summary>
public interface IMergeService : IDisposable
{
    IMergeEngine Engine { get; }

    IOutputSnapshot GetSnapshot();
    ISourceSnapshot GetSourceSnapshot();
    IOutputSnapshot GetDisplaySnapshot();

    event Action? FrameCompleted;

    void RegisterContributor(IContributor contributor);
    void UnregisterContributor(IContributor contributor);

    void Start();
    void Stop();

    void SetMetricsCollector(IFrameMetricsCollector? collector);

    bool IsRunning { get; }
    int TargetFps { get; set; }
    int FrameNumber { get; }
    int ContributorCount { get; }

    MergeState State { get; }
    event Action<MergeState>? StateChanged;

    void BeginTransition(string reason);
    Task EndTransitionAsync(TimeSpan timeout);
    void ForceEndTransition();
    void MarkReady();

    bool IsPublishPaused { get; }
    void SetPublishPaused(bool paused);

    void InvalidateContributorOrder();
    IReadOnlyList<IContributor> GetContributors();

    Action? PostFrameAction { set; }

    void ClearLedMappingHeldState();

    /// <summary>
    /// Default member worked out from State alone, so implementers do not have to track a
    /// transition flag of their own.
    /// </summary>
    public bool IsTransitioning => State == MergeState.Transition;
}
