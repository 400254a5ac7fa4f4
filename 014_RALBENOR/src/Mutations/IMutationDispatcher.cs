using System.Reactive;

namespace RALBENOR.Mutations;

/// <summary>
/// The single entry point for applying show, patch and fixture mutations, with dirty tracking and
/// undo built on it.
/// </summary>
public interface IMutationDispatcher
{
    // The user performance tree (WorkingButNotCommitted, LiveBaseline) - every mutation
    // type's ShowState apply lands here.
    void Dispatch(IShowMutation mutation, IntentSource? intent = null);

    /// <summary>
    /// Patch-level changes to devices.
    /// </summary>
    void Dispatch(IDevicePatchMutation mutation, IntentSource? intent = null);

    /// <summary>
    /// Fixture-store changes.
    /// </summary>
    void Dispatch(IFixtureMutation mutation, IntentSource? intent = null);

    // Dispatches a batch as one unit. Opens at most one nested fixture transaction if none is
    // already running - existing transaction state (user/engine-wrapped) is respected.
    // Returns the bundle's logged bookkeeping for multi-editor sessions; local dispatch ignores it.
    IMutationBundle Dispatch(IMutationBundle bundle, IntentSource? intent = null);

    /// <summary>
    /// The programs that have edits not yet saved.
    /// </summary>
    IReadOnlyCollection<Guid> DirtyPrograms();

    /// <summary>
    /// True when the log holds changes not yet saved.
    /// </summary>
    bool HasUnsavedChanges { get; }

    // Unsaved presence, positions, cursors, width edits and fixture placement -
    // the edits that are not within Edit(show) mode.
    // Save/discard decisions consult it regardless of mode
    IReadOnlyList<LoggedChange> UnsavedSetupChanges();

    // Programmer programs are an multi-editor exchange surface: viewmodels
    // react before the one-writer rule has checked the sender's bank epoch.
    // A rejected bundle is dropped by RalbenorHost, where a viewmodel may have
    // held an edit-mode programmer bank on top of the locally saved one.
    bool HasUnsavedEditsOutsideTheLog { get; }

    /// <summary>
    /// Fires after the log is appended to or cleared.
    /// </summary>
    IObservable<Unit> LogChanged { get; }

    /// <summary>
    /// Mutations that bypass the deferred write path are emitted here.
    /// </summary>
    IObservable<IWrittenAtOnceShowMutation> WrittenAtOnce { get; }

    /// <summary>
    /// Performance writes made by the user, for listeners that react to them.
    /// </summary>
    IObservable<IPerformanceShowMutation> UserPerformanceDispatched { get; }

    /// <summary>
    /// Resets dirty state without saving, for example after a load.
    /// </summary>
    void ClearDirtyTracking();

    /// <summary>
    /// A summary of the pending changes.
    /// </summary>
    ChangeSummary GetChangeSummary();

    // Marks a programmatic hydration (program catalog rebuild, system defaults load,
    // fresh-install seed) so the autosave gate (AutosaveMarker) ignores the
    // mutations it produces.
    // Reason is diagnostic only (startup log readers, debug panel); gating uses
    // the returned scope alone.
    // Forgetting to Dispose strands the working memory in the
    // unhydrated state with no later signal - callers must dispose on
    // completion or failure
    IDisposable BeginHydration(string reason);
}
