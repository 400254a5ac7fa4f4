/*
 * Holds the show as immutable ShowState nodes: a working state, a committed state, an optional
 * live baseline, and an active snapshot that stays frozen while a transition runs. Every writer
 * takes _stateLock, swaps node references, bumps the version, and publishes the new working state
 * through a BehaviorSubject after the lock is released, or later if a deferral is open. Dirtiness
 * is plain reference inequality between committed and working. Mutations go to the working node
 * first and can then rebase committed and the baseline. Switching the active program or bank
 * rebuilds fixture states on whichever node changed.
 */
using System.Reactive.Disposables;
using System.Reactive.Subjects;

using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;

namespace RALBENOR.Services;

public sealed class ConfigurationStore
        : IConfigurationStore, IMemento<ShowState>, IDisposable
{
    private readonly IFixtureStore? _fixtureStore;

    /// <summary>
    /// With no fixture store the state passes through unchanged; otherwise its fixture states are
    /// rebuilt from every fixture the store returns.
    /// </summary>
    internal ShowState WithAllFixtureStates(ShowState state)
        => this._fixtureStore is null ? state : state.WithRebuiltStates(this._fixtureStore.GetAllFixtures());

    /// <summary>
    /// These fields are volatile so the properties can read them without the lock; all writes
    /// happen under _stateLock.
    /// </summary>
    private volatile ShowState _state = new();

    private volatile ShowState _committed;

    /// <summary>
    /// While a transition runs, writers leave this alone, so it keeps the pre-transition state
    /// until CommitTransition or AbortTransition.
    /// </summary>
    private volatile ShowState _activeSnapshot = new();

    /// <summary>
    /// Null unless CaptureLiveBaseline or PromoteEditSession set it; EndEditSession returns the
    /// working state to it.
    /// </summary>
    private volatile ShowState? _liveBaseline;

    private volatile bool _isTransitioning;

    /// <summary>
    /// Changed with Interlocked and read with Volatile.Read. It does not move on no-op calls,
    /// CommitTransition, or baseline capture and clear.
    /// </summary>
    private long _version;

    private readonly Lock _stateLock = new();

    public ConfigurationStore(IFixtureStore? fixtureStore = null)
    {
        this._fixtureStore = fixtureStore;
        this._committed = this._state;
        // The BehaviorSubject replays the latest state to each new subscriber, starting with this
        // initial one.
        this._stateChanged = new BehaviorSubject<ShowState>(this._state);
    }

    public ShowState Current => this._state;

    public ShowState ActiveSnapshot => this._activeSnapshot;

    public bool IsTransitioning => this._isTransitioning;

    public ShowState Committed => this._committed;

    /// <summary>
    /// This compares references, so an edit that yields an equal but new node still counts as
    /// dirty.
    /// </summary>
    public bool IsDirty => !ReferenceEquals(this._committed, this._state);

    public ShowStateTrees Trees
    {
        get
        {
            using Lock.Scope __ = this._stateLock.EnterScope();

            return new ShowStateTrees(this._state, this._committed, this._liveBaseline);
        }
    }

    /// <summary>
    /// Tree-scoped mutations are told which tree they are applied to; others apply the same way to
    /// any tree.
    /// </summary>
    private static ShowState ApplyTreeScoped(IShowMutation mutation, ShowState state, ShowTree scope)
        => mutation is ITreeScopedShowMutation treeScoped ? treeScoped.ApplyTo(state, scope) : mutation.Apply(state);

    private readonly BehaviorSubject<ShowState> _stateChanged;

    public IObservable<ShowState> StateChanged => this._stateChanged;

    public long Version => Volatile.Read(ref this._version);

    private int _deferDepth;

    private bool _stateChangedPending;

    /// <summary>
    /// Deferrals nest. Each returned handle closes one level, and only the outermost close can
    /// publish.
    /// </summary>
    public IDisposable DeferStateChanged()
    {
        using (this._stateLock.EnterScope())
        {
            this._deferDepth++;
        }

        return Disposable.Create(this.OnDeferEnded);
    }

    private void OnDeferEnded()
    {
        ShowState state;
        using (this._stateLock.EnterScope())
        {
            // Example: two nested deferrals. The first close takes the depth from 2 to 1 and
            // returns; the second takes it to 0 and publishes, but only if a publish was held.
            if (--this._deferDepth > 0 || !this._stateChangedPending)
            {
                return;
            }

            this._stateChangedPending = false;
            // The state sent is whatever is current now, not the one first held, so a burst
            // collapses to its latest result.
            state = this._state;
        }

        // This runs after leaving the lock, so observers do not run while other writers wait on
        // it.
        this._stateChanged.OnNext(state);
    }

    /// <summary>Publishes a changed committed state now, or once deferral ends.</summary>
    /// <remarks>
    /// Collapses a burst of publishes inside a deferral to a single run of the observer pipeline. Call it
    /// after releasing <see cref="_stateLock" />.
    /// </remarks>
    private void PublishStateChanged(ShowState state)
    {
        using (this._stateLock.EnterScope())
        {
            if (this._deferDepth > 0)
            {
                // The state argument is dropped here; OnDeferEnded sends the then-current state
                // instead.
                this._stateChangedPending = true;

                return;
            }
        }

        this._stateChanged.OnNext(state);
    }

    public void Update(Func<ShowState, ShowState> updater)
    {
        ArgumentNullException.ThrowIfNull(updater);

        ShowState? publish = null;

        using (this._stateLock.EnterScope())
        {
            // The updater runs under the lock. Returning the same reference counts as no change:
            // no version bump and no publish.
            ShowState newState = updater(this._state);
            if (!ReferenceEquals(newState, this._state))
            {
                if (this._state.ActiveProgramId != newState.ActiveProgramId
                    || this._state.ActiveBankId != newState.ActiveBankId)
                {
                    newState = this.WithAllFixtureStates(newState);
                }

                this._state = newState;

                // A non-mutation edit moves committed along with the working state.
                this._committed = newState;
                publish = newState;
                if (!this._isTransitioning)
                {
                    this._activeSnapshot = newState;
                }

                Interlocked.Increment(ref this._version);
            }
        }

        if (publish is not null)
        {
            this.PublishStateChanged(publish);
        }
    }

    /// <summary>
    /// Always publishes, even for the current node. It rebuilds fixture states, fills missing
    /// oscillator names, sets both working and committed, and drops the live baseline.
    /// </summary>
    public void SetState(ShowState newState)
    {
        ArgumentNullException.ThrowIfNull(newState);

        using (this._stateLock.EnterScope())
        {
            newState = this.WithAllFixtureStates(newState);
            if (this._fixtureStore is not null)
            {
                newState = OscillatorNaming.WithMissingOscillatorNames(newState, this._fixtureStore.GetAllFixtures());
            }

            this._state = newState;
            this._committed = newState;
            this._liveBaseline = null;
            if (!this._isTransitioning)
            {
                this._activeSnapshot = newState;
            }

            Interlocked.Increment(ref this._version);
        }

        this.PublishStateChanged(newState);
    }

    public void Reset() => this.SetState(new ShowState());

    public void Save()
    {
        ShowState? publish = null;
        using (this._stateLock.EnterScope())
        {
            if (ReferenceEquals(this._committed, this._state))
            {
                return; // nothing pending; keep quiet state quiet
            }

            // Committed catches up to the working state.
            this._committed = this._state;
            publish = this._state;
            Interlocked.Increment(ref this._version);
        }

        this.PublishStateChanged(publish);
    }

    public void Discard()
    {
        ShowState? publish = null;
        using (this._stateLock.EnterScope())
        {
            if (ReferenceEquals(this._committed, this._state))
            {
                return;
            }

            // The working state returns to committed.
            this._state = this._committed;
            if (!this._isTransitioning)
            {
                this._activeSnapshot = this._committed;
            }

            publish = this._state;
            Interlocked.Increment(ref this._version);
        }

        this.PublishStateChanged(publish);
    }

    public ShowState? LiveBaseline => this._liveBaseline;

    /// <summary>
    /// Neither publishes nor bumps the version, because the working state does not change.
    /// </summary>
    public void CaptureLiveBaseline()
    {
        using (this._stateLock.EnterScope())
        {
            this._liveBaseline = this._state;
        }
    }

    public void ClearLiveBaseline()
    {
        using (this._stateLock.EnterScope())
        {
            this._liveBaseline = null;
        }
    }

    public void PromoteEditSession(ShowState newCommitted, ShowState? newParked)
    {
        ArgumentNullException.ThrowIfNull(newCommitted);

        ShowState? publish = null;
        using (this._stateLock.EnterScope())
        {
            // The baseline is replaced before the early return, so a call with nothing to apply
            // still parks newParked.
            this._liveBaseline = newParked;

            if (ReferenceEquals(newCommitted, this._committed) && ReferenceEquals(newCommitted, this._state))
            {
                return; // Nothing pending and nothing to apply.
            }

            // When only committed moves, the version still bumps but nothing is published, since
            // StateChanged carries the working state.
            this._committed = newCommitted;
            if (!ReferenceEquals(newCommitted, this._state))
            {
                this._state = newCommitted;
                if (!this._isTransitioning)
                {
                    this._activeSnapshot = newCommitted;
                }

                publish = newCommitted;
            }

            Interlocked.Increment(ref this._version);
        }

        if (publish is not null)
        {
            this.PublishStateChanged(publish);
        }
    }

    public void EndEditSession()
    {
        ShowState newState;
        using (this._stateLock.EnterScope())
        {
            // The working state returns to the live baseline, or to committed when none was captured.
            newState = this._liveBaseline ?? this._committed;
            this._liveBaseline = null;

            if (ReferenceEquals(newState, this._state))
            {
                return; // Nothing changed; nothing to apply.
            }

            this._state = newState;
            if (!this._isTransitioning)
            {
                this._activeSnapshot = newState;
            }

            Interlocked.Increment(ref this._version);
        }

        this.PublishStateChanged(newState);
    }

    internal bool ApplyMutation(IShowMutation mutation, bool applyPendingToCommitted)
    {
        bool applied = this.ApplyMutation(mutation, applyPendingToCommitted, out ShowState? publish);
        if (publish is not null)
        {
            this.PublishStateChanged(publish);
        }

        return applied;
    }

    /// <summary>
    /// Returns false, with publish null, when the mutation leaves the working state unchanged;
    /// committed and the baseline are then left untouched too. This overload never publishes, so
    /// the caller must pass the out state to Publish.
    /// </summary>
    internal bool ApplyMutation(IShowMutation mutation, bool applyPendingToCommitted, out ShowState? publish)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        publish = null;
        using Lock.Scope __ = this._stateLock.EnterScope();

        // Apply to the working state first; committed and the live baseline are updated separately below.
        ShowState newState = ApplyTreeScoped(mutation, this._state, ShowTree.Working);
        if (ReferenceEquals(newState, this._state))
        {
            return false;
        }

        if (this._state.ActiveProgramId != newState.ActiveProgramId
            || this._state.ActiveBankId != newState.ActiveBankId)
        {
            newState = this.WithAllFixtureStates(newState);
        }

        // Committed takes the working result when both shared one node and the mutation is not tree-scoped.
        bool rideCommitted = ReferenceEquals(this._committed, this._state)
                             && mutation is not ITreeScopedShowMutation;

        // Capture committed before it is rebound; a held override is checked against it.
        ShowState heldAgainst = this._committed;

        this._state = newState;

        // Pending and committed are independent nodes that may have diverged, so a pending edit rebases each
        // of them the same way `_state` did: the full applier, with its fixture rebuild on fixture-set moves.
        if (applyPendingToCommitted)
        {
            if (rideCommitted)
            {
                this._committed = newState;
            }
            else
            {
                ShowState onCommitted = ApplyTreeScoped(mutation, this._committed, ShowTree.Committed);
                if (this._committed.ActiveProgramId != onCommitted.ActiveProgramId
                    || this._committed.ActiveBankId != onCommitted.ActiveBankId)
                {
                    onCommitted = this.WithAllFixtureStates(onCommitted);
                }

                this._committed = onCommitted;
            }
        }

        if (this._liveBaseline is not null)
        {
            // Setup changes, navigation and moment fires ride the live baseline, so that ending an edit
            // session does not revert them.
            bool rideBaseline = this._liveBaseline is not null
                                && mutation
                                        is ISetupShowMutation or INavigationMutation
                                        or IWrittenAtOnceShowMutation;

            // An override the baseline already holds is not applied to it again.
            if (rideBaseline
                && mutation is ILiveOverrideMutation liveOverride
                && liveOverride.IsHeldIn(this._liveBaseline, heldAgainst))
            {
                rideBaseline = false;
            }

            if (rideBaseline)
            {
                ShowState newBaseline = ApplyTreeScoped(mutation, this._liveBaseline!, ShowTree.LiveBaseline);
                if (this._liveBaseline!.ActiveProgramId != newBaseline.ActiveProgramId
                    || this._liveBaseline.ActiveBankId != newBaseline.ActiveBankId)
                {
                    newBaseline = this.WithAllFixtureStates(newBaseline);
                }

                this._liveBaseline = newBaseline;
            }
        }

        publish = newState;
        if (!this._isTransitioning)
        {
            this._activeSnapshot = newState;
        }

        Interlocked.Increment(ref this._version);

        return true;
    }

    /// <summary>
    /// Publishes a resolved state to <see cref="StateChanged" />. The other half of
    /// <see cref="ApplyMutation(IShowMutation,bool,out ShowState)" />: a caller that defers one announcement
    /// and applies several mutations announces once, at the end of the run, instead of once per mutation.
    /// </summary>
    internal void Publish(ShowState state) => this.PublishStateChanged(state);

    /// <summary>
    /// Committed is always set. The version bumps if either node moved, but a publish happens only
    /// when working moved.
    /// </summary>
    public void PromoteToCommitted(ShowState newCommitted, ShowState newWorking)
    {
        ArgumentNullException.ThrowIfNull(newCommitted);
        ArgumentNullException.ThrowIfNull(newWorking);

        ShowState? publish = null;
        using (this._stateLock.EnterScope())
        {
            bool committedMoved = !ReferenceEquals(newCommitted, this._committed);
            bool workingMoved = !ReferenceEquals(newWorking, this._state);
            if (!committedMoved && !workingMoved)
            {
                return; // Nothing pending and nothing to apply.
            }

            this._committed = newCommitted;
            if (workingMoved)
            {
                this._state = newWorking;
                if (!this._isTransitioning)
                {
                    this._activeSnapshot = newWorking;
                }

                publish = newWorking;
            }

            Interlocked.Increment(ref this._version);
        }

        if (publish is not null)
        {
            this.PublishStateChanged(publish);
        }
    }

    /// <summary>
    /// Calling this again while a transition runs does nothing.
    /// </summary>
    public void BeginTransition()
    {
        using (this._stateLock.EnterScope())
        {
            if (this._isTransitioning)
            {
                return;
            }

            this._isTransitioning = true;
        }
    }

    public void CommitTransition()
    {
        ShowState? publish = null;
        using (this._stateLock.EnterScope())
        {
            if (!this._isTransitioning)
            {
                return;
            }

            // Publishes without bumping the version, since the working state itself does not
            // change.
            this._activeSnapshot = this._state;
            this._isTransitioning = false;
            publish = this._state;
        }

        this.PublishStateChanged(publish);
    }

    public void AbortTransition()
    {
        ShowState? publish = null;
        using (this._stateLock.EnterScope())
        {
            if (!this._isTransitioning)
            {
                return;
            }

            // Only the working state is rolled back. Committed and the baseline stay as they were,
            // so IsDirty can change as a result.
            this._state = this._activeSnapshot;
            this._isTransitioning = false;
            publish = this._state;

            Interlocked.Increment(ref this._version);
        }

        this.PublishStateChanged(publish);
    }

    /// <summary>
    /// Returns the current immutable node as is. Restoring goes through SetState, which resets
    /// committed and drops the live baseline.
    /// </summary>
    public ShowState CreateMemento() => this.Current;

    public void SetMemento(ShowState state) => this.SetState(state);

    public void Dispose() => this._stateChanged.Dispose();
}
