using RALBENOR.Data.Enums;
using System.Reactive;

namespace RALBENOR.Data.Services;

/// <summary>
/// Holds the desk's current mode and blind flag, and announces mode changes, reverts, clears and
/// live jumps as observables.
/// </summary>
public interface IModeService
{
    /// <summary>
    /// Read this for the mode as it stands now; subscribe to ModeChanged to hear when it moves.
    /// </summary>
    RalbenorMode CurrentMode { get; }

    bool IsBlind { get; }

    // Fires when the mode changes
    IObservable<RalbenorMode> ModeChanged { get; }

    // True while the mode allows changes to the show's shape (e.g. Edit).
    // Program editing, records, clears, and use modifications are allowed in all modes.
    bool IsStructureEditable { get; }

    /// <summary>
    /// The observable form of IsStructureEditable, for bindings that enable structural commands.
    /// </summary>
    IObservable<bool> StructureEditable { get; }

    // Fires when a programmer edit is reverted to the saved show (cancel, or on entering Edit)
    IObservable<WorkingRevert> WorkingReverted { get; }

    // Fires when the user says 'clear' — the request carries the fixtures it covers
    // (when the caller knows them: the operational-screen Clear HQ button passes the
    // active group so viewmodels and capability caches blank the same fixtures
    // the engine actually clears, instead of guessing on an empty list)
    IObservable<ClearScope> Cleared { get; }

    // Fires when the operator asks to jump the live output straight to the selection
    IObservable<Unit> LiveOutputJumped { get; }

    // Enters Edit mode; by default edits start empty, when carryOver is true the LTP programmer keeps its
    // entries and so is watched for changes by the hot track detector
    void EnterEditMode(bool carryOver = false);

    // Asks to leave Edit. When unsaved edits exist, fires the review request (backed by a
    // confirm-exit window); the outcome is awaited asynchronously. The task resolves as
    // Completed when nothing is pending or the window deliberately cancels (the user
    // picked Review changes), and as Discarded when they pick Discard - the caller acts
    // on that result only. Completion of Save or Discard on the underlying actions is
    // observed via ModeChanged / WorkingReverted.
    Task<EditExitOutcome> RequestExitAsync();

    /// <summary>
    /// Returns a count, which by its name is the number of changes the review covers.
    /// </summary>
    Task<int> ReviewChangesAsync();

    /// <summary>
    /// A snapshot taken at the moment of reading; the dialogs that report pending edits read it.
    /// </summary>
    int UnsavedChangeCount { get; }

    // Persists changes back to the show. When programs are given, persists only those.
    // The final write and its bundle are committed synchronously before returning.
    void Save(IReadOnlyCollection<Guid>? programs = null);

    // Resolves once that write is durable: everything the save dispatched - including any
    // mutation bundle it opened - has reached the log. Awaiting callers should use this.
    Task SaveAsync(CancellationToken ct = default);

    // Discards the working memory back to the saved shape in Edit mode (no-op in Live).
    // When programs are given, only those are reverted; the rest stay edited.
    void Discard(IReadOnlyCollection<Guid>? programs = null);

    // The user's intent to blank levels (the 'clear' command / Clear HQ button).
    // fixtureIds scopes the accompanying Cleared notification to those fixtures - pass the
    // exact fixture set the level-clearing code will clear (the operational screen's
    // GetSelectedOrCurrentGroup()), so the Cleared scope matches that path instead of
    // being null when nothing is strictly "selected".
    // When null the Cleared notification carries null = the engine treats it as a master-wide clear
    void Clear(IReadOnlyCollection<Guid>? fixtureIds = null);

    // Toggles Blind mode, gates output rendering and blind-scoped mutations
    void SetBlind(bool on);
}
