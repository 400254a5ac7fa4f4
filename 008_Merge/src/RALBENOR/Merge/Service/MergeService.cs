/*
 * Runs a merge engine once per frame over a priority-ordered set of registered contributors and
 * serves the result as output snapshots. Frames are driven either by an internal background thread
 * paced by a frame timer or by an external frame driver that calls the tick entry point; both
 * paths run ProcessFrameNow and then CheckTransitionGuard. A state value (Waiting, Normal,
 * Transitioning, Stopped) decides whether GetSnapshot returns the live engine frame or a captured
 * earlier frame, and publish pausing freezes output the same way. EndTransitionAsync hands a
 * waiter record to the frame thread, which completes it once every contributor reports ready or a
 * deadline passes.
 */
using System.Collections.Immutable;
using RALBENOR.Merge.Analytics;
using RALBENOR.Merge.Security;
using RALBENOR.Rendering.Timing;
using RALBENOR.Merge.Win32;
using Microsoft.Extensions.Logging;

namespace RALBENOR.Merge.Service;

/// <summary>
/// Implementation of the RALBENOR.Merge output layer service.
/// Manages contributors, the merge engine, and optional timing loop.
/// </summary>
public sealed class MergeService : IMergeService, IDisposable
{
    /// <summary>Number of LED universes (default: 60).</summary>
    private const int UNIVERSE_COUNT = 60;

    /// <summary>How long Stop() waits for the processing thread to exit, in seconds.</summary>
    private const int TRANSITION_TIMEOUT_SECONDS = 4;

    private readonly ILogger<MergeService> _logger;
    private readonly UnifiedMergeEngine _engine;
    /// <summary>
    /// Millisecond clock shared with the engine and used for contributor timestamps and transition
    /// deadlines; tests can inject a fixed or stepped clock through the constructor.
    /// </summary>
    private readonly Func<long> _nowMs;
    private readonly IFrameDriver? _frameDriver; // optional external driver for deterministic ticking
    private List<Exception>? _frameErrors; // accumulates errors during a frame; null outside frame processing

    /// <summary>Optional frame metrics sink. Volatile: written from any thread, read from frame thread.</summary>
    private volatile IFrameMetricsCollector? _metricsCollector;

    // ========== Contributors ==========

    private readonly List<IContributor> _capturedContributors = new();
    /// <summary>
    /// Guards _capturedContributors and the rebuild of the sorted cache; the frame thread only
    /// takes it when the dirty flag is set.
    /// </summary>
    private readonly Lock _contributorLock = new();
    /// <summary>
    /// Sorted copy read by the frame thread without locking; it is replaced, never modified in
    /// place, so a reader holding the old array keeps a consistent list.
    /// </summary>
    private IContributor[] _cachedContributorSnapshot = Array.Empty<IContributor>();
    /// <summary>
    /// Set by register, unregister and InvalidateContributorOrder; starts true so the first frame
    /// builds the cache.
    /// </summary>
    private volatile bool _contributorCacheDirty = true;

    // ========== Timing Loop ==========
    private Thread? _processingThread;
    /// <summary>
    /// Only used by the internal thread path; Stop cancels it and then disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Read once by ProcessingLoop when it configures the timer, and again on every frame for the
    /// metrics start marker.
    /// </summary>
    private int _targetFps = 40;
    private volatile bool _isRunning;
    private bool _disposed;

    // ========== State ==========
    private readonly Lock _stateLock = new();
    /// <summary>
    /// Written under _stateLock by the transition methods and without it by SetState; volatile so
    /// readers on other threads see the latest value.
    /// </summary>
    private volatile MergeState _state;
    /// <summary>
    /// Last frame kept for replay during Waiting, Transitioning and publish pause; in Normal it
    /// holds the engine's live snapshot, while BeginTransition and SetPublishPaused store a clone.
    /// </summary>
    private volatile IOutputSnapshot? _capturedSnapshot;
    private string? _lastTransitionReason;
    private volatile bool _isPublishPaused;
    private Action<MergeState>? _stateChanged;
    private Action? _clearLedHeldState;
    private volatile IPoisonStore? _poisonStore;
    private volatile ISecurityContext? _securityContext;
    /// <summary>
    /// Counts ProcessFrameNow calls, separate from the engine's FrameNumber; used only for the
    /// every-600-frames check at the end of a frame.
    /// </summary>
    private long _frameNumber;
    private Func<ProgramFadeInfo?>? _programFadeProvider;
    private volatile Action? _postFrameAction;
    /// <summary>
    /// Two output arrays for ApplyProgramFade, picked in turn by _fadeBufferIdx so consecutive fade
    /// calls write to different arrays.
    /// </summary>
    private byte[] _fadeBufferA;
    private byte[] _fadeBufferB;
    private int _fadeBufferIdx;
    /// <summary>
    /// Last channel plan built for a fade; reused while IsFor reports that it matches the current
    /// fade info and universe count.
    /// </summary>
    private ProgramFadeChannelPlan? _cachedFadePlan;
    /// <summary>
    /// Custom accessors make subscribing lock-free, so handlers can be added or removed from any
    /// thread while the frame thread raises the event.
    /// </summary>
    public event Action<MergeState>? StateChanged
    {
        add
        {
            Action<MergeState>? subscription;
            Action<MergeState>? updatedSubscription;
            subscription = _stateChanged;
            do
            {
                updatedSubscription = subscription;
                // Delegate.Combine returns a new delegate and leaves the old one unchanged, so a
                // reader that already copied the field keeps a usable list.
                Action<MergeState>? combined = (Action<MergeState>?)Delegate.Combine(updatedSubscription, value);
                // The swap only succeeds if no other thread changed the field since it was read;
                // otherwise the returned current value becomes the new base and the loop retries.
                subscription = Interlocked.CompareExchange(ref _stateChanged, combined, updatedSubscription);
            } while (subscription != updatedSubscription);
        }
        remove
        {
            Action<MergeState>? subscription;
            Action<MergeState>? updatedSubscription;
            subscription = _stateChanged;
            do
            {
                updatedSubscription = subscription;
                // Removing a handler that isn't subscribed returns the same delegate, so the
                // exchange succeeds without any change.
                Action<MergeState>? removed = (Action<MergeState>?)Delegate.Remove(updatedSubscription, value);
                subscription = Interlocked.CompareExchange(ref _stateChanged, removed, updatedSubscription);
            } while (subscription != updatedSubscription);
        }
    }

    /// <summary>
    /// Makes sure a FrameCompleted handler that throws every frame logs only its first failure
    /// instead of flooding the log at frame rate.
    /// </summary>
    private bool _hasSubscriberError;

    // ========== Post-Frame Hook ==========
    private Action? _postFrameHandler;
    /// <summary>
    /// Raised at the end of every frame on the frame thread (the internal thread or the driver's
    /// caller), after the capture snapshot has been updated.
    /// </summary>
    public event Action? FrameCompleted
    {
        add
        {
            Action? subscription;
            Action? updatedSubscription;
            subscription = _postFrameHandler;
            do
            {
                updatedSubscription = subscription;
                Action? combined = (Action?)Delegate.Combine(updatedSubscription, value);
                // Same compare-and-retry pattern as StateChanged: repeat until the field still
                // holds the value the combine was based on.
                subscription = Interlocked.CompareExchange(ref _postFrameHandler, combined, updatedSubscription);
            } while (subscription != updatedSubscription);
        }
        remove
        {
            Action? subscription;
            Action? updatedSubscription;
            subscription = _postFrameHandler;
            do
            {
                updatedSubscription = subscription;
                Action? removed = (Action?)Delegate.Remove(updatedSubscription, value);
                subscription = Interlocked.CompareExchange(ref _postFrameHandler, removed, updatedSubscription);
            } while (subscription != updatedSubscription);
        }
    }

    // ========== Transition Guard ==========
    private TransitionWaiter? _endTransitionRequest;

    /// <summary>
    /// Create a new MergeService.
    /// </summary>
    public MergeService(
        ILogger<MergeService>? logger = null)
    : this(UNIVERSE_COUNT, logger)
    {
    }

    /// <summary>
    /// Create a new MergeService with custom universe count.
    /// </summary>
    public MergeService(
        int universeCount,
        ILogger<MergeService>? logger = null,
        Func<long>? nowMs = null,
        IFrameDriver? frameDriver = null)
    {
        // Zero or negative counts would give empty engine and fade buffers, so they are rejected
        // before anything is allocated.
        if (universeCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(universeCount), "Universe count must be at least 1.");
        }

        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<MergeService>.Instance;
        // Environment.TickCount64 counts milliseconds since system start, so deadlines are
        // relative times, not wall-clock times.
        _nowMs = nowMs ?? (static () => Environment.TickCount64);
        _frameDriver = frameDriver;
        // The engine gets the same clock so its timing and the service's deadlines use one time
        // base.
        _engine = new(universeCount, _nowMs);
        // Sized at 512 bytes per universe, the slots ProgramFadeBlend writes. ApplyProgramFade
        // grows the buffers if the snapshot reports more universes.
        _fadeBufferA = new byte[universeCount * ProgramFadeChannelPlan.ChannelsPerUniverse];
        _fadeBufferB = new byte[universeCount * ProgramFadeChannelPlan.ChannelsPerUniverse];
        _logger.LogInformation("MergeService created with {UniverseCount} universes", universeCount);
    }

    /// <inheritdoc/>
    public IMergeEngine Engine => _engine;

    /// <inheritdoc/>
    public bool IsRunning => _isRunning;

    /// <inheritdoc/>
    public int TargetFps
    {
        get => _targetFps;
        set
        {
            // 1 to 120 inclusive; the default 40 gives a 25 ms frame.
            if (value < 1 || value > 120)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Target FPS must be between 1 and 120.");
            }

            _targetFps = value;
        }
    }

    /// <inheritdoc/>
    public int FrameNumber => _engine.FrameNumber;

    /// <inheritdoc/>
    public int ContributorCount
    {
        get
        {
            // The count is read under the lock because registration can change the list from
            // another thread.
            using (_contributorLock.EnterScope())
            {
                return _capturedContributors.Count;
            }
        }
    }

    /// <inheritdoc/>
    public MergeState State => _state;

    /// <inheritdoc/>
    public Action ClearLedHeldStateAction
    {
        set => _clearLedHeldState = value;
    }

    /// <inheritdoc/>
    public Func<ProgramFadeInfo?>? ProgramFadeProvider
    {
        set => _programFadeProvider = value;
    }

    /// <inheritdoc/>
    public Action? PostFrameAction
    {
        set => _postFrameAction = value;
    }

    /// <inheritdoc/>
    public void SetMetricsCollector(IFrameMetricsCollector? collector)
    {
        _metricsCollector = collector;
        _logger.LogDebug("Metrics collector {State}", collector is null ? "cleared" : "set");
    }

    /// <inheritdoc/>
    public void SetSecurityContext(IPoisonStore? poisonStore, ISecurityContext context)
    {
        _poisonStore = poisonStore;
        _securityContext = context;
    }

    internal IPoisonStore? PoisonStore => _poisonStore;

    internal ISecurityContext? SecurityContext => _securityContext;

    /// <inheritdoc/>
    public IOutputSnapshot GetSnapshot()
    {
        ThrowIfDisposed();

        // While transitioning, waiting or publish-paused, return the captured snapshot
        // (the last normal render) if one exists.
        if (_state == MergeState.Transitioning || _state == MergeState.Waiting || _isPublishPaused)
        {
            IOutputSnapshot? captured = _capturedSnapshot;
            if (captured != null)
            {
                return captured;
            }
        }

        // Otherwise: return the live engine frame
        IOutputSnapshot engineSnapshot = _engine.GetSnapshot();
        // A fade is applied only while the provider reports progress below 1.0; at 1.0 or with no
        // fade info the engine frame is returned as is.
        if (_programFadeProvider is { } fadeProvider)
        {
            ProgramFadeInfo? fadeInfo = fadeProvider();
            if (fadeInfo is not null && fadeInfo.Progress < 1.0)
            {
                return ApplyProgramFade(fadeInfo, engineSnapshot, fadeInfo.Progress);
            }
        }

        return engineSnapshot;
    }

    /// <inheritdoc/>
    public ISourceSnapshot GetSourceSnapshot()
    {
        ThrowIfDisposed();
        return _engine.GetSourceSnapshot();
    }

    /// <inheritdoc/>
    public IOutputSnapshot GetDisplaySnapshot()
    {
        // While publishing is paused, preview shows the live engine frame instead of
        // the frozen capture that GetSnapshot() would return.
        if (!_isPublishPaused)
        {
            return GetSnapshot();
        }

        // Skips the capture and the program fade: a paused preview always shows the raw live
        // engine frame.
        return _engine.GetSnapshot();
    }

    private IOutputSnapshot ApplyProgramFade(ProgramFadeInfo fadeInfo, IOutputSnapshot fadeBSnapshot, double progress)
    {
        int uCount = fadeBSnapshot.UniverseCount;
        ImmutableArray<ImmutableArray<byte>> capturedUniverses = fadeInfo.CapturedFromSnapshot;
        // With no captured universes there is nothing to fade from, so the live frame is returned
        // unchanged.
        if (capturedUniverses.IsDefaultOrEmpty)
        {
            return fadeBSnapshot;
        }

        int bufSize = uCount * ProgramFadeChannelPlan.ChannelsPerUniverse;
        // Buffers are only grown, never shrunk, and both are replaced together so they always stay
        // the same size.
        if (_fadeBufferA.Length < bufSize)
        {
            _fadeBufferA = new byte[bufSize];
            _fadeBufferB = new byte[bufSize];
        }

        // Increment then low bit: the first call yields 1 and picks B, the second yields 2 and
        // picks A, and so on.
        byte[] outputBuf = (Interlocked.Increment(ref _fadeBufferIdx) & 1) == 0 ? _fadeBufferA : _fadeBufferB;

        ProgramFadeChannelPlan? plan = Volatile.Read(ref _cachedFadePlan);
        // Building a plan is skipped while the cached one still matches; Volatile read and write
        // let a plan built on one thread be seen on another.
        if (plan is null || !plan.IsFor(fadeInfo, uCount))
        {
            plan = ProgramFadeChannelPlan.Build(fadeInfo, uCount);
            Volatile.Write(ref _cachedFadePlan, plan);
        }

        return ProgramFadeBlend.Apply(fadeInfo, fadeBSnapshot, progress, outputBuf, plan);
    }

    /// <inheritdoc/>
    public void RegisterContributor(IContributor contributor)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(contributor);

        using (_contributorLock.EnterScope())
        {
            // Contains uses the contributor's equality, so registering the same instance twice
            // only logs a warning and the callback isn't run again.
            if (_capturedContributors.Contains(contributor))
            {
                _logger.LogWarning(
                    "Contributor {SourceType}/{SourceInstance} is already registered",
                    contributor.SourceType,
                    contributor.SourceInstance);
                return;
            }

            _capturedContributors.Add(contributor);
            _contributorCacheDirty = true;
            _logger.LogInformation(
                "Registered contributor {SourceType}/{SourceInstance} with priority {Priority}",
                contributor.SourceType,
                contributor.SourceInstance,
                contributor.DefaultPriority);
        }

        try
        {
            // The callback runs after the lock is released, so contributor code doesn't hold up
            // other threads waiting on the contributor list; its exceptions are logged and the
            // contributor stays registered.
            contributor.OnRegistered(this);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OnRegistered failed for {SourceType}/{SourceInstance}", contributor.SourceType, contributor.SourceInstance);
        }
    }

    /// <inheritdoc/>
    public void UnregisterContributor(IContributor contributor)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(contributor);

        bool removed;
        using (_contributorLock.EnterScope())
        {
            // Remove returns false for a contributor that was never registered, and then
            // OnUnregistered is not called.
            removed = _capturedContributors.Remove(contributor);
            if (removed)
            {
                _contributorCacheDirty = true;
                _logger.LogInformation(
                    "Unregistered contributor {SourceType}/{SourceInstance}",
                    contributor.SourceType,
                    contributor.SourceInstance);
            }
        }

        if (removed)
        {
            try
            {
                contributor.OnUnregistered();
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "OnUnregistered failed for {SourceType}/{SourceInstance}",
                    contributor.SourceType,
                    contributor.SourceInstance);
            }
        }
    }

    /// <inheritdoc/>
    public void Start()
    {
        ThrowIfDisposed();

        // && binds tighter than ||: already running means either the internal thread exists or a
        // driver is attached and _isRunning is set.
        if (_processingThread != null || _frameDriver is not null && _isRunning)
        {
            _logger.LogDebug("MergeService is already running");
            return;
        }

        if (_frameDriver is not null)
        {
            // The old capture is dropped so no frame from an earlier run is replayed while the
            // service waits in Waiting state.
            _capturedSnapshot = null;
            SetState(MergeState.Waiting);
            _isRunning = true;
            // The driver now calls OnFrameTickInternal for each frame; nothing is rendered here
            // until it ticks.
            _frameDriver.Attach(OnFrameTickInternal);
            _logger.LogInformation("MergeService started with external frame driver");
            return;
        }

        _cts = new CancellationTokenSource();
        // AboveNormal priority for steady frame pacing; background so a running loop doesn't keep
        // the process alive.
        _processingThread = new Thread(ProcessingLoop)
        {
            Name = "MergeService.ProcessingLoop",
            Priority = ThreadPriority.AboveNormal,
            IsBackground = true
        };

        _capturedSnapshot = null;
        SetState(MergeState.Waiting);
        _isRunning = true;
        _processingThread.Start();

        _logger.LogInformation("MergeService started at {TargetFps} fps", _targetFps);
    }

    /// <inheritdoc/>
    public void Stop()
    {
        // Any pending EndTransitionAsync task is completed first so callers awaiting it don't wait
        // for a frame thread that is about to stop.
        TransitionWaiter? oldRequest = Interlocked.Exchange(ref _endTransitionRequest, null);
        oldRequest?.Completion.TrySetResult();

        if (_frameDriver is not null)
        {
            if (!_isRunning)
            {
                return;
            }

            SetState(MergeState.Stopped);
            _frameDriver.Detach();
            _isRunning = false;
            _logger.LogInformation("MergeService stopped (external frame driver detached)");
            return;
        }

        if (_processingThread == null)
        {
            return;
        }

        _logger.LogInformation("Stopping MergeService");
        // State becomes Stopped before the thread is cancelled, so subscribers see the change even
        // if the thread takes a while to exit.
        SetState(MergeState.Stopped);

        // Cancel and wait for thread to complete
        _cts?.Cancel();
        // Join waits at most four seconds; its result is discarded and the fields below are
        // cleared either way.
        _ = (_processingThread?.Join(TimeSpan.FromSeconds(TRANSITION_TIMEOUT_SECONDS)));

        _cts?.Dispose();
        _cts = null;
        _processingThread = null;
        _isRunning = false;

        _logger.LogInformation("MergeService stopped");
    }

    // ========== Transition Protocol ==========

    /// <inheritdoc/>
    public void BeginTransition(string reason)
    {
        ThrowIfDisposed();

        bool changed = false;

        using (_stateLock.EnterScope())
        {
            // A transition can only start from Normal or Waiting; calls in Transitioning or
            // Stopped return without notifying anyone.
            if (_state != MergeState.Normal && _state != MergeState.Waiting)
            {
                // Already transitioning or stopped, ignore
                _logger.LogWarning("Transition ignored in state {State}", _state);
                return;
            }

            // Capture the current frame so downstream consumers (HDMI, display) can keep
            // returning the last good frame while the state transitions.
            _capturedSnapshot = _engine.GetSnapshot().Clone();
            _lastTransitionReason = reason;
            changed = SetStateLocked(MergeState.Transitioning);

            _logger.LogInformation("Transition started: {Reason} (captured frame {FrameNumber})", reason, _capturedSnapshot?.FrameNumber ?? 0);
        }

        // Subscribers and contributors are notified after the state lock is released, so their
        // callbacks can call back into the service.
        NotifyState(changed);
        NotifyTransitionBegin();
    }

    /// <inheritdoc/>
    public Task EndTransitionAsync(TimeSpan timeout)
    {
        ThrowIfDisposed();

        // Checked without the lock; if the transition already ended, the returned task is already
        // complete.
        if (_state != MergeState.Transitioning)
        {
            _logger.LogDebug("EndTransitionAsync called while no transition is in progress");
            return Task.CompletedTask;
        }

        // No driver -> no rendering -> connected contributors can't become ready.
        // Resolve immediately instead of waiting for nothing.
        if (!_isRunning || CheckAllReadyAfterTransition())
        {
            CompleteTransition(framesNotReached: false);
            return Task.CompletedTask;
        }

        // Allocate and publish a single record holding the mutable transition state.
        // _endTransitionRequest is the only field the processing thread reads on the hot path.
        TransitionWaiter newReq = new(
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
            _nowMs() + (long)timeout.TotalMilliseconds,
            timeout);

        // A newer request replaces an older one, and the older task is completed so its awaiter
        // isn't left pending.
        TransitionWaiter? oldReq = Interlocked.Exchange(ref _endTransitionRequest, newReq);
        oldReq?.Completion.TrySetResult();

        _logger.LogDebug("Waiting up to {TimeoutMs} ms for contributors after transition", timeout.TotalMilliseconds);
        return newReq.Completion.Task;
    }

    /// <summary>
    /// Runs after each frame; completes the pending transition when all contributors are ready or
    /// nowMs has reached the deadline.
    /// </summary>
    private void CheckTransitionGuard(long nowMs)
    {
        TransitionWaiter? req = Volatile.Read(ref _endTransitionRequest);
        if (req is null)
        {
            return;
        }

        bool ready = CheckAllReadyAfterTransition();
        // Not ready and before the deadline: keep waiting for a later frame. With a deadline of
        // 12000, a frame at 11990 returns here and one at 12000 force-ends.
        if (!ready && nowMs < req.DeadlineMs)
        {
            return;
        }

        // Exchange so the waiter observes either force-end or completion exactly once.
        if (Interlocked.CompareExchange(ref _endTransitionRequest, null, req) != req)
        {
            return;
        }

        if (!ready)
        {
            _logger.LogWarning("Transition force-ended after {TimeoutMs} ms", req.Timeout.TotalMilliseconds);
        }

        CompleteTransition(framesNotReached: ready == false);
        req.Completion.TrySetResult();
    }

    /// <inheritdoc/>
    public void ForceEndTransition()
    {
        ThrowIfDisposed();

        // Also ends the Waiting state after Start, which turns the service Normal without waiting
        // for MarkReady.
        if (_state != MergeState.Transitioning && _state != MergeState.Waiting)
        {
            return;
        }

        _logger.LogDebug("Force-ending transition");
        CompleteTransition(framesNotReached: false);
    }

    /// <inheritdoc/>
    public bool IsPublishPaused => _isPublishPaused;

    /// <inheritdoc/>
    public void SetPublishPaused(bool paused)
    {
        if (paused)
        {
            // Only the first pause captures; a repeated pause keeps the frame that was frozen
            // first.
            if (!_isPublishPaused)
            {
                // Capture current frame so outputs freeze (HDMI/Display)
                // Clone: GetSnapshot returns the live engine snapshot, which the
                // service thread overwrites every frame after the next EndFrame().
                IOutputSnapshot snap = _engine.GetSnapshot();
                _capturedSnapshot = snap.Clone();
            }
        }

        _isPublishPaused = paused;
    }

    /// <inheritdoc/>
    public void MarkReady()
    {
        // Only moves Waiting to Normal; in any other state the call does nothing.
        if (_state == MergeState.Waiting)
        {
            SetState(MergeState.Normal);
            _logger.LogInformation("Contributor reported ready");
        }
    }

    private bool CheckAllReadyAfterTransition()
    {
        // Stops at the first contributor that isn't ready or throws; an empty list counts as
        // ready.
        IContributor[] contributors = GetSortedContributors();

        foreach (IContributor contributor in contributors)
        {
            try
            {
                if (!contributor.IsReadyAfterTransition())
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "IsReadyAfterTransition failed for {SourceType}/{SourceInstance}", contributor.SourceType, contributor.SourceInstance);
                return false;
            }
        }

        return true;
    }

    private void CompleteTransition(bool framesNotReached)
    {
        bool changed = false;

        using (_stateLock.EnterScope())
        {
            // A second completer (guard, force end or immediate path) finds Normal here and
            // returns, so end notifications are sent once.
            if (_state != MergeState.Transitioning && _state != MergeState.Waiting)
            {
                return; // Race: already completed
            }

            // Waiting as well as Transitioning leads to Normal, after which frames refresh the
            // capture again.
            changed = SetStateLocked(MergeState.Normal);
            _logger.LogInformation("Transition complete: {Reason} (frames not reached: {FramesNotReached})", _lastTransitionReason ?? "(none)", framesNotReached);
            _lastTransitionReason = null;
        }

        NotifyState(changed);
        NotifyTransitionEnd();
    }

    private void NotifyTransitionBegin()
    {
        IContributor[] contributors = GetSortedContributors();

        foreach (IContributor contributor in contributors)
        {
            try
            {
                // Each contributor's exception is logged and does not stop the others from being
                // notified.
                contributor.OnTransitionBegin();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OnTransitionBegin failed for {SourceType}/{SourceInstance}", contributor.SourceType, contributor.SourceInstance);
            }
        }
    }

    private void NotifyTransitionEnd()
    {
        IContributor[] contributors = GetSortedContributors();

        foreach (IContributor contributor in contributors)
        {
            try
            {
                contributor.OnTransitionEnd();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OnTransitionEnd failed for {SourceType}/{SourceInstance}", contributor.SourceType, contributor.SourceInstance);
            }
        }
    }

    /// <summary>
    /// Writes the state and reports whether it actually changed, leaving notification to the caller
    /// so it can run outside the lock.
    /// </summary>
    private bool SetStateLocked(MergeState newState)
    {
        MergeState oldState = _state;
        _state = newState;

        if (oldState != newState)
        {
            _logger.LogDebug("State changed {OldState} -> {NewState}", oldState, newState);
            return true;
        }
        return false;
    }

    private void NotifyState(bool changed)
    {
        if (!changed)
        {
            return;
        }

        try
        {
            // Passes the current state, which may already differ from the value just set if
            // another thread changed it in between.
            _stateChanged?.Invoke(_state);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "StateChanged subscriber failed");
        }
    }

    /// <summary>
    /// Sets and notifies in one step without taking _stateLock; used by Start, Stop and MarkReady.
    /// </summary>
    private void SetState(MergeState newState)
    {
        bool changed = SetStateLocked(newState);
        NotifyState(changed);
    }

    /// <summary>
    /// Mark the contributor-order cache as dirty. Called by <see cref="IContributor"/>
    /// implementations whose <see cref="IContributor.DefaultPriority"/> has changed,
    /// so the next <see cref="ProcessFrameNow"/> picks up the new ordering.
    /// </summary>
    public void InvalidateContributorOrder()
    {
        // Only sets the flag; the re-sort happens lazily on the next GetSortedContributors call.
        _contributorCacheDirty = true;
    }

    /// <inheritdoc/>
    public IReadOnlyList<IContributor> GetContributors()
    {
        using (_contributorLock.EnterScope())
        {
            // Return a copy to avoid holding lock during iteration
            return Array.AsReadOnly(_capturedContributors.ToArray());
        }
    }

    /// <summary>
    /// Clear held state on all LED mappings. Used before first LED output to ensure
    /// no media colors bleed through from previous sessions.
    /// </summary>
    public void ClearLedMappingHeldState()
    {
        ThrowIfDisposed();
        // Copied to a local so a concurrent setter can't change the callback between the null
        // check and the call.
        Action? clearLedHeldState = _clearLedHeldState;
        if (clearLedHeldState is null)
        {
            _logger.LogWarning("No callback set for clearing LED held state");
            return;
        }

        _logger.LogInformation("Clearing LED held state");
        try
        {
            clearLedHeldState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Clearing LED held state failed");
        }
    }

    // ========== Timing Loop ==========

    private static IDisposable BeginProAudioCritical()
        => OperatingSystem.IsWindows() ? MmcssThreadCharacteristics.BeginProAudioCritical() : NoOpScope.Instance;

    private void ProcessingLoop()
    {
        // The token is taken once; Stop cancels it and the loop exits after finishing the current
        // frame.
        CancellationToken token = _cts!.Token;
        _logger.LogDebug("Processing thread started");
        using IDisposable proAudio = BeginProAudioCritical();
        using IFrameTimer timer = FrameTimer.Create();
        // The timer rate is set once here, so a TargetFps change while running applies from the
        // next Start.
        timer.SetTargetFps(_targetFps);

        while (!token.IsCancellationRequested)
        {
            timer.BeginFrame();
            var metrics = _metricsCollector;

            // Frame start marker, also where ActualFps is fed in.
            metrics?.OnFrameStart(_targetFps, timer.ActualFps, timer.FrameTimeMs);

            try
            {
                ProcessFrameNow(metrics);
                // Skipped on a frame where ProcessFrameNow throws; the guard then runs on the next
                // frame.
                CheckTransitionGuard(_nowMs());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in frame loop");
            }

            timer.WaitForNextFrame();

            // Late means more than eight target frame times: at 40 fps (25 ms) a frame over 200 ms
            // counts as late.
            bool late = timer.FrameTimeMs > timer.TargetFrameTimeMs * 8;
            if (late)
            {
                metrics?.OnLateFrame();
            }

            metrics?.OnFrameComplete(timer.FrameTimeMs, late);
        }

        _logger.LogDebug("Processing thread stopped");
    }

    /// <summary>
    /// Driver tick entry point for external <see cref="IFrameDriver"/>. Runs one frame
    /// synchronously on the caller's thread; mirrors <see cref="ProcessingLoop"/> minus
    /// the frame-rate timer (the driver is responsible for pacing).
    /// </summary>
    private void OnFrameTickInternal()
    {
        // The list is published in _frameErrors so ProcessFrameNow can add contributor failures it
        // catches itself.
        List<Exception> frameErrors = _frameErrors = new();
        try
        {
            ProcessFrameNow(_metricsCollector);
            CheckTransitionGuard(_nowMs());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in frame tick");
            frameErrors.Add(ex);
        }
        finally
        {
            // Cleared before any rethrow so later frames don't add to this frame's list.
            _frameErrors = null;
        }

        if (frameErrors.Count > 0)
        {
            // Thrown to the driver's caller: two contributors failing in one tick give one
            // AggregateException holding both exceptions.
            throw new AggregateException(
                "Error(s) during frame processing",
                frameErrors);
        }
    }

    /// <summary>
    /// Execute one frame synchronously on the calling thread, without any timer wait.
    /// Mirrors what <see cref="ProcessingLoop"/> does minus the frame-rate timing.
    /// Does not advance transition guards; callers do that after the frame.
    /// </summary>
    private void ProcessFrameNow(IFrameMetricsCollector? metrics = null)
    {
        // Read once so every contributor in this frame gets the same timestamp.
        long nowMs = _nowMs();
        IDisposable? phaseContrib = metrics?.TimeFramePhase(Phase.CONTRIB);
        IContributor[] contributors;
        try
        {
            // Cached snapshot, re-sorted when the dirty flag is set.
            contributors = GetSortedContributors();
        }
        finally
        {
            phaseContrib?.Dispose();
        }

        IDisposable? phaseBegin = metrics?.TimeFramePhase(Phase.BEGIN);
        try
        {
            _engine.BeginFrame();
        }
        finally
        {
            phaseBegin?.Dispose();
        }

        // Contributors run in ascending DefaultPriority order, each between the engine's
        // BeginFrame and EndFrame.
        foreach (IContributor contributor in contributors)
        {
            // Inactive contributors stay registered but add nothing to this frame.
            if (!contributor.IsActive)
            {
                continue;
            }

            try
            {
                using IDisposable? t = metrics?.TimeContributor(contributor.SourceType.ToString());
                contributor.Contribute(_engine, nowMs);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Contributor {SourceType}/{SourceInstance} failed",
                    contributor.SourceType,
                    contributor.SourceInstance);
                // Failures are only collected when a driver tick set up the list; on the internal
                // thread they are just logged and the frame goes on.
                _frameErrors?.Add(ex);
            }
        }

        IDisposable? phaseEnd = metrics?.TimeFramePhase(Phase.END);
        try
        {
            _engine.EndFrame();
        }
        finally
        {
            phaseEnd?.Dispose();
        }

        // In `Normal` (and not publish-paused) the capture follows every frame,
        // so `Waiting`/`Transitioning` can keep replaying the last normal frame.
        // A missing capture is always filled.
        if ((_state == MergeState.Normal && !_isPublishPaused) || _capturedSnapshot is null)
        {
            IDisposable? phaseSnap = metrics?.TimeFramePhase(Phase.SNAPSHOT);
            try
            {
                // Stores the live snapshot reference without cloning; BeginTransition and
                // SetPublishPaused make their own clones when they need a fixed frame.
                _capturedSnapshot = _engine.GetSnapshot();
            }
            finally
            {
                phaseSnap?.Dispose();
            }
        }

        // Not wrapped in a try: an exception here skips FrameCompleted and the frame counter
        // update and goes to the caller's catch.
        _postFrameAction?.Invoke();

        try
        {
            _postFrameHandler?.Invoke();
        }
        catch (Exception ex)
        {
            if (!_hasSubscriberError)
            {
                _hasSubscriberError = true;
                _logger.LogError(ex, "FrameCompleted subscriber failed");
            }
        }

        _frameNumber++;
        // Every 600th frame (15 s at 40 fps), if the security context reports an uninitialized
        // seed store and a poison store is set, the store is poisoned with the lock-file-expiry
        // source.
        if (_frameNumber % 600 == 0 && _securityContext is { IsSeedStoreInitialized: false }
            && _poisonStore is { } ps0)
        {
            ps0.Poison(PoisonSource.LockFileExpiry);
        }
    }


    /// <summary>
    /// Lower values sort first, so those contributors write into the engine earlier in the frame.
    /// </summary>
    private static int GetContributorSortKey(IContributor contributor)
        => contributor.DefaultPriority;

    private IContributor[] GetSortedContributors()
    {
        // Double-checked: the volatile flag is read without the lock, then checked again inside it
        // so only one thread rebuilds.
        if (_contributorCacheDirty)
        {
            using (_contributorLock.EnterScope())
            {
                if (_contributorCacheDirty)
                {
                    // LINQ OrderBy is a stable sort, so contributors with equal priority keep
                    // their registration order.
                    _cachedContributorSnapshot = _capturedContributors
                    .OrderBy(GetContributorSortKey)
                    .ToArray();
                    // The flag is cleared after the new array is stored, so a reader that sees it
                    // clear also gets the new array.
                    _contributorCacheDirty = false;
                }
            }
        }

        // The shared cached array is returned; callers must not modify it.
        return _cachedContributorSnapshot;
    }

    public void Dispose()
    {
        // A second Dispose returns at once, so the engine is disposed only once.
        if (_disposed)
        {
            return;
        }

        // Stop runs first so no frame uses the engine after it is disposed.
        Stop();
        _engine.Dispose();

        using (_contributorLock.EnterScope())
        {
            // The list is cleared without calling OnUnregistered on the removed contributors.
            _capturedContributors.Clear();
        }

        // Set last, so Stop and the cleanup above run without ThrowIfDisposed stopping them.
        _disposed = true;
        _logger.LogInformation("MergeService disposed");
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// One immutable record per EndTransitionAsync call; the frame thread reads only this
    /// reference, so deadline, timeout and task are always seen together.
    /// </summary>
    private sealed record TransitionWaiter(TaskCompletionSource Completion, long DeadlineMs, TimeSpan Timeout);

    /// <summary>
    /// Returned on platforms other than Windows, where no thread characteristics are applied;
    /// disposing it does nothing.
    /// </summary>
    private sealed class NoOpScope : IDisposable
    {
        public static readonly NoOpScope Instance = new();

        public void Dispose()
        {
        }
    }
}
