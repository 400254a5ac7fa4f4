using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Data.Models.State;
using RALBENOR.Mutations;

namespace RALBENOR.Data.Services;

/// <summary>
/// Show-state store with transactions; subscribers see StateChanged only for published states.
/// </summary>
public interface IConfigurationStore : IMemento<ShowState>
{
    ShowState Current { get; }

    /// <summary>
    /// The last <b>whole</b> show state — never a partial transaction state — as held when a transition
    /// began.
    /// </summary>
    ShowState ActiveSnapshot { get; }

    /// <summary>True between <see cref="BeginTransition"/> and its matching <see cref="CommitTransition"/>/<see cref="AbortTransition"/> — the re-entrancy guard.</summary>
    bool IsTransitioning { get; }

    /// <summary>
    /// Last persisted state — the baseline that <see cref="Current"/> is diffed against.
    /// Referenced, not copied; reassigned by <see cref="SetState"/>.
    /// </summary>
    ShowState Committed { get; }

    /// <summary>
    /// Precomputed tree views of Current.
    /// </summary>
    ShowStateTrees Trees { get; }

    /// <summary>
    /// True while Current differs from Committed.
    /// </summary>
    bool IsDirty { get; }

    IObservable<ShowState> StateChanged { get; }

    /// <summary>
    /// Increments on change, so comparing versions is cheaper than comparing states.
    /// </summary>
    long Version { get; }

    /// <summary>
    /// Replaces Committed as well as Current, so after this call IsDirty reads false.
    /// </summary>
    void SetState(ShowState newState);

    /// <summary>Replaces Current with what <paramref name="updater"/> makes of it.</summary>
    void Update(Func<ShowState, ShowState> updater);

    /// <summary>
    /// Emissions are held until the handle is disposed; dispose it or subscribers go stale.
    /// </summary>
    IDisposable DeferStateChanged();

    /// <summary>
    /// Hides the memento Reset; calls through IMemento&lt;ShowState&gt; reach the other one.
    /// </summary>
    new void Reset();

    /// <summary>
    /// Starts a transaction for the edit being committed.
    /// </summary>
    void BeginTransition();

    /// <summary>Exits the transaction keeping the folded state — the atomic publish.</summary>
    void CommitTransition();

    /// <summary>
    /// Exits the transaction without folding — the exit-without-save path.
    /// </summary>
    void AbortTransition();
}
