namespace RALBENOR.Merge.Contributors;

using RALBENOR.Merge;

/// <summary>
/// Base contributor implementation with common pull-model logic.
///
/// Contributors never push — they are asked when they are ready. The engine pulls contributions
/// from active contributors each cycle.
///
/// Tracks transition state: after <see cref="OnTransitionBegin"/> the contributor reports ready
/// only once it has stayed ready for <see cref="RequiredStableFrames"/> frames.
/// </summary>
public abstract class ContributorBase : IContributor
{
    /// <summary>
    /// These fields are volatile because transition hooks and the readiness checks may run on
    /// different threads.
    /// </summary>
    private volatile bool _transitioning;
    /// <summary>
    /// A value of -1 means the stable-frame window has not started. Otherwise it holds the frame
    /// number where the window began.
    /// </summary>
    private volatile int _transitionFrameCount = -1;
    /// <summary>
    /// Any negative value falls back to LTP. Non-negative values are cast to BlendMode without a
    /// range check.
    /// </summary>
    private volatile int _effectiveBlendMode = -1; // -1 = use DefaultBlendMode
    private IMergeService? _mergeService;

    /// <summary>The logical source type this contributor delivers.</summary>
    public abstract SourceType SourceType { get; }

    /// <summary>Per-instance identifier for multi-source layering (0 for singletons).</summary>
    public abstract int SourceInstance { get; }

    /// <summary>Default priority — returned by <see cref="EffectivePriority"/>.</summary>
    public abstract int DefaultPriority { get; }

    /// <summary>Subclass-supplied readiness probe used by <see cref="IsActive"/>.</summary>
    protected abstract bool IsDataSourceReady { get; }

    /// <summary>
    /// Called once per cycle by the engine.
    /// </summary>
    public abstract void Contribute(IMergeEngine engine, long timestamp);

    /// <summary>Live effective priority.</summary>
    public int EffectivePriority => DefaultPriority;

    /// <summary>Live effective blend mode — mutated by layering mode editor.</summary>
    public BlendMode EffectiveBlendMode => _effectiveBlendMode < 0 ? BlendMode.LTP : (BlendMode)_effectiveBlendMode;

    /// <summary>Push the user-chosen layering mode into this contributor.</summary>
    public void SetEffectiveBlendMode(int blendMode) => _effectiveBlendMode = blendMode;

    /// <summary>Frames a transitioning contributor must remain ready before <see cref="IsReadyAfterTransition"/> clears.</summary>
    protected virtual int RequiredStableFrames => 3;

    /// <summary>Whether this contributor is ready to produce contributions this cycle.</summary>
    public virtual bool IsActive => IsDataSourceReady;

    /// <summary>
    /// Transitioning while a transition is open, Active when active, otherwise Idle.
    /// </summary>
    public ContributorState State => _transitioning ? ContributorState.Transitioning
                                      : IsActive ? ContributorState.Active
                                      : ContributorState.Idle;

    /// <summary>Merge service this contributor is registered with, if any.</summary>
    protected IMergeService? MergeService => _mergeService;

    /// <summary>True after <see cref="OnTransitionBegin"/> until <see cref="OnTransitionEnd"/>.</summary>
    protected bool IsTransitioning => _transitioning;

    /// <summary>Remembers the merge service this contributor is registered with.</summary>
    public virtual void OnRegistered(IMergeService service)
    {
        _mergeService = service;
    }

    /// <summary>Forgets the merge service.</summary>
    public virtual void OnUnregistered()
    {
        _mergeService = null;
    }

    /// <summary>Engine hook: enter transitioning state — clears any stale stable-frame counter.</summary>
    public virtual void OnTransitionBegin()
    {
        // The window is reset at begin so that a count left over from an earlier transition cannot
        // clear the new one early.
        _transitioning = true;
        _transitionFrameCount = -1;
        OnTransitionBeginCore();
    }

    /// <summary>Subclass hook called from <see cref="OnTransitionBegin"/> after the common reset.</summary>
    protected virtual void OnTransitionBeginCore() { }

    /// <summary>
    /// True when the contributor has remained ready for <see cref="RequiredStableFrames"/> frames
    /// after a transition. Resets the counter if <see cref="IsReadyAfterTransitionCore"/> or the
    /// data source readiness flips to false mid-window.
    /// </summary>
    public virtual bool IsReadyAfterTransition()
    {
        // Outside a transition the contributor is always ready.
        if (!_transitioning) return true;
        // A failed check at any frame restarts the window, so readiness needs an unbroken run of
        // ready frames.
        if (!IsReadyAfterTransitionCore()) { _transitionFrameCount = -1; return false; }
        if (!IsDataSourceReady) { _transitionFrameCount = -1; return false; }
        // With no merge service registered the frame number stays 0, so a window never completes
        // while RequiredStableFrames is above 0.
        int frame = _mergeService?.FrameNumber ?? 0;
        // The first ready frame only records where the window starts and returns false. Even with
        // 0 required frames, readiness needs two calls.
        if (_transitionFrameCount < 0) { _transitionFrameCount = frame; return false; }
        // Example: a window starting at frame 10 with 3 required frames becomes ready at frame 13.
        return frame - _transitionFrameCount >= RequiredStableFrames;
    }

    /// <summary>Default readiness probe — subclasses override to gate on data-source-specific conditions.</summary>
    protected virtual bool IsReadyAfterTransitionCore() => true;

    /// <summary>Engine hook: settle transition cleanly so subsequent Contribute calls proceed unimpeded.</summary>
    public virtual void OnTransitionEnd()
    {
        // This clears both fields so a later transition starts from a clean state.
        _transitioning = false;
        _transitionFrameCount = -1;
        OnTransitionEndCore();
    }

    /// <summary>Subclass hook called from <see cref="OnTransitionEnd"/> after the common settle.</summary>
    protected virtual void OnTransitionEndCore() { }
}

/// <summary>Specialization for contributors whose <see cref="ContributorBase.IsActive"/> never gates on data-source state.</summary>
public abstract class AlwaysReadyContributorBase : ContributorBase
{
    /// <summary>Always returns true — this contributor never gates on data-source readiness.</summary>
    protected override bool IsDataSourceReady => true;
    /// <summary>Zero stable frames required — transitions clear immediately.</summary>
    protected override int RequiredStableFrames => 0;
    /// <summary>Transitions settle as soon as the caller observes them — there is nothing to wait for.</summary>
    public override bool IsReadyAfterTransition() => true;
}
