/*
 * Tracks whether the app is in Live or Edit mode and drives every switch between them through the
 * mutation dispatcher, the programmer state and the configuration store. Entering Edit opens a
 * dispatcher edit session, stashes and clears the programmer and reverts working to committed;
 * with carry-over, the differences between the live look and committed are collected first, then
 * dispatched again inside the session and recorded so a later Save can keep them. Leaving Edit
 * goes through a change review shown by the exit presenter, and both Save and Discard then run the
 * same commit-a-kept-selection path before ExitToLive closes the session, restores the stash and
 * replays queued back-to-live mutations. Callers capture the state before each change so the
 * working-revert stream can report a before/after pair, and separate subjects announce mode
 * changes, clears and live-output jumps. Clear means a revert or committed-value restore in Live
 * and a send-to-home in Edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Services;
using RALBENOR.Merge;
using RALBENOR.Models;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Services
{
    /// <summary>
    /// Mode authority: switches between Live and Edit, optionally carries the live look
    /// into an edit session, and handles Save / Discard / exit decisions and Clear.
    /// </summary>
    public sealed class ModeService : IModeService, IShowSessionParticipant, IDisposable
    {
        /// <inheritdoc/>
        public RalbenorMode CurrentMode => (RalbenorMode)_mode;

        /// <summary>
        /// In-memory only: when <c>true</c>, output publishing is paused. Only ever set while
        /// in Edit mode; cleared automatically when leaving edit mode.
        /// </summary>
        public bool IsBlind => _blindPublish;

        /// <inheritdoc/>
        public IObservable<RalbenorMode> ModeChanged => _modeSubject;

        /// <summary>
        /// <c>true</c> while in <see cref="RalbenorMode.Edit"/>. <c>false</c> in <see cref="RalbenorMode.Live"/>.
        /// </summary>
        public bool IsStructureEditable => CurrentMode == RalbenorMode.Edit;

        /// <summary>
        /// Starts with the CURRENT value and emits on every edit-mode switch, so a late
        /// subscriber still gets the live value.
        /// </summary>
        public IObservable<bool> StructureEditable =>
            Observable.Defer(() => _modeSubject.StartWith(CurrentMode))
                .Select(m => m == RalbenorMode.Edit)
                .DistinctUntilChanged();

        /// <inheritdoc/>
        public IObservable<WorkingRevert> WorkingReverted => _workingReverted;

        /// <inheritdoc/>
        public IObservable<ClearScope> Cleared => _cleared;

        /// <inheritdoc/>
        public IObservable<Unit> LiveOutputJumped => _liveOutputJumped;

        /// <summary>
        /// Two dispatcher references: the concrete one is used for session-level calls (begin/end
        /// session, commit, revert, dirty programs, checkpoint), the interface for dispatching
        /// single mutations.
        /// </summary>
        private readonly MutationDispatcher _dispatcher;
        private readonly IMutationDispatcher _changes;
        private readonly ConfigurationStore _config;
        private readonly IProgrammerState _programmerState;
        private readonly IFixtureStore _fixtures;
        private readonly IChannelKindResolver _resolver;
        private readonly IExitConfirmationPresenter _exitPresenter;
        private readonly IMergeService _merge;
        private readonly IShowPersistenceService _persistence;
        private readonly IAppSettings _settings;
        /// <summary>
        /// Lazy to break a construction cycle; by the time Save fires both exist.
        /// </summary>
        private readonly System.Lazy<IShowManager>? _shows;
        /// <summary>
        /// Resolved lazily on first carry-over; when not supplied, the carried-with window is
        /// treated as empty.
        /// </summary>
        private readonly System.Lazy<ILiveCarryOver>? _carriedWith;
        /// <summary>
        /// Subscription to active-program changes, held only so Dispose can end it.
        /// </summary>
        private readonly IDisposable _programIdSub;
        private readonly RALBENOR.Commands.Core.ICommandManager? _commands;
        /// <summary>
        /// Mode is held as an int and cast back in CurrentMode; it is written with plain
        /// assignments, so volatile only gives readers on other threads the latest value.
        /// </summary>
        private volatile int _mode; // (int)RalbenorMode
        /// <summary>
        /// Mirrors the merge service's paused flag: every place here that clears it also calls
        /// SetPublishPaused(false).
        /// </summary>
        private volatile bool _blindPublish;

        // The organiser program last seen on a committed state change.
        private Guid _activeProgramId;
        /// <summary>True while carried-over values are recorded and not yet promoted or dropped.</summary>
        private bool _carryOverPending;
        /// <summary>
        /// Created only by EnterEditMode with carry-over, and released by PromoteCarryOver,
        /// ExitToLive and EndProgrammingSession.
        /// </summary>
        private CarryOverRecorder? _carryOverRecorder;

        /// <summary>
        /// Plain subjects do not replay, so a subscriber only sees emissions made after it
        /// subscribes; StructureEditable prepends the current mode for that reason.
        /// </summary>
        private readonly Subject<RalbenorMode> _modeSubject = new();
        private readonly Subject<WorkingRevert> _workingReverted = new();
        private readonly Subject<ClearScope> _cleared = new();
        private readonly Subject<Unit> _liveOutputJumped = new();

        // Mutations dispatched on the way back to Live after a Save kept carried values.
        private readonly List<IShowMutation> _backToLive = [];

        /// <summary>
        /// The first ten dependencies are required and throw on null; the last three are optional,
        /// and leaving one out disables waiting for the show manager, the carried-with window or
        /// the undo/redo hooks.
        /// </summary>
        public ModeService(
            MutationDispatcher dispatcher,
            IMutationDispatcher changes,
            ConfigurationStore config,
            IProgrammerState programmerState,
            IFixtureStore fixtures,
            IChannelKindResolver resolver,
            IExitConfirmationPresenter exitPresenter,
            IMergeService merge,
            IShowPersistenceService persistence,
            IAppSettings settings,
            System.Lazy<IShowManager>? shows = null,
            System.Lazy<ILiveCarryOver>? carriedWith = null,
            RALBENOR.Commands.Core.ICommandManager? commands = null)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _changes = changes ?? throw new ArgumentNullException(nameof(changes));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _programmerState = programmerState ?? throw new ArgumentNullException(nameof(programmerState));
            _fixtures = fixtures ?? throw new ArgumentNullException(nameof(fixtures));
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _exitPresenter = exitPresenter ?? throw new ArgumentNullException(nameof(exitPresenter));
            _merge = merge ?? throw new ArgumentNullException(nameof(merge));
            _persistence = persistence ?? throw new ArgumentNullException(nameof(persistence));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _shows = shows;
            _carriedWith = carriedWith;
            // The starting mode comes from settings rather than always Live, and no ModeChanged
            // value is emitted for it.
            _mode = (int)settings.DefaultProgrammerMode;
            _activeProgramId = _config.Current.ActiveProgramId;
            // Edit-origin programmer entries belong to the organiser program they were made on.
            _programIdSub = config.StateChanged
                .Select(s => s.ActiveProgramId)
                .DistinctUntilChanged()
                .Subscribe(OnActiveProgramIdChanged);
            _commands = commands;

            // Undo/redo hooks are attached only with a command manager and detached again in
            // Dispose.
            if (_commands is not null)
            {
                _commands.UndoCompleted += OnActiveProgramRevert;
                _commands.RedoCompleted += OnActiveProgramRevert;
            }
        }

        /// <summary>
        /// Every carried mutation is both dispatched and recorded, so PromoteCarryOver can later
        /// split the recording by the saved selection; the recorder must exist first, which
        /// EnterEditMode ensures before the first call.
        /// </summary>
        private void DispatchCarried(IShowMutation mutation)
        {
            _changes.Dispatch(mutation);
            _carryOverRecorder!.Record(mutation);
        }

        /// <summary>An undo or redo in Edit mode drops the edit-origin programmer entries.</summary>
        private void OnActiveProgramRevert(object? _, EventArgs __)
        {
            // Outside Edit an undo or redo leaves the programmer untouched.
            if (CurrentMode != RalbenorMode.Edit) return;
            _programmerState.ClearEditOriginEntries();
        }

        /// <summary>
        /// A switch to a different organiser program in Edit mode clears the edit-origin
        /// overlay, which belongs to the old program.
        /// </summary>
        private void OnActiveProgramIdChanged(Guid next)
        {
            // The stored id is updated before the checks, so a switch made in Live still moves the
            // baseline that a later switch in Edit is compared against.
            Guid old = _activeProgramId;
            _activeProgramId = next;
            if (old == next) return;
            if (CurrentMode != RalbenorMode.Edit) return;
            // The breadcrumb logs the first eight characters of each id's default string form,
            // e.g. "3f2a9c1e→7b04d612".
            Breadcrumbs.Drop("UI", "EditProgramSwitch.ClearEditOverlay",
                $"{old.ToString().Substring(0, 8)}→{next.ToString().Substring(0, 8)}");
            _programmerState.ClearEditOriginEntries();
        }

        /// <summary>
        /// The caller supplies the state captured before its changes; the "after" side is whatever
        /// _config.Current holds at publish time.
        /// </summary>
        private void PublishWorkingRevert(ShowState before)
        {
            _workingReverted.OnNext(new WorkingRevert(before, _config.Current));
        }

        /// <summary>
        /// Enters Edit mode: opens the edit session, stashes and clears the programmer and
        /// reverts the working state to committed.
        /// </summary>
        /// <param name="carryOver">
        /// Carry the live look into the session: programmer values, virtual dimmers, the
        /// carried-with window, fader switches, fade times, automation switches, oscillators
        /// and live bindings are dispatched and recorded so a later Save can keep them.
        /// </param>
        public void EnterEditMode(bool carryOver = false)
        {
            // Captured before any revert so the published WorkingRevert shows the look as it was
            // before entering Edit.
            var before = _config.Current;

            // Entering Edit while already in Edit does nothing and emits nothing.
            if (CurrentMode == RalbenorMode.Edit) return;

            Breadcrumbs.Drop("UI", nameof(EnterEditMode), carryOver ? "carryOver=true" : "carryOver=false");

            // These lists stay empty without carry-over, so the dispatch loops further down have
            // nothing to send.
            var cvFader = new List<(Guid FaderId, byte Value, AttributeKey Attr)>();
            var cvVdim = new List<(Guid FixtureId, byte Value)>();
            IReadOnlyList<IShowMutation> cvWindow = Array.Empty<IShowMutation>();
            IReadOnlyList<LiveBindSnapshot> carriedLiveBinds = Array.Empty<LiveBindSnapshot>();
            IReadOnlyList<LiveOscillatorEntry> carriedLiveOscillators = Array.Empty<LiveOscillatorEntry>();
            // Snapshot of the live look taken before the revert below; every carry-over diff
            // compares committed against this snapshot rather than against _config.Current, which
            // the revert replaces.
            var liveIsWorking = _config.Current;
            var liveAuto = liveIsWorking.LiveAutomation;
            // Only without carry-over: if programmer faders exist or live differs from committed,
            // entering Edit will visibly change the output, and LiveOutputJumped is raised at the
            // end.
            var hadStyleEdits = !carryOver
                && (_programmerState.GetProgrammerFaders().Any()
                    || HasCommittedChanges(liveIsWorking, _config.Committed));
            if (carryOver)
            {
                carriedLiveBinds = liveAuto.Binds;
                carriedLiveOscillators = liveAuto.Oscillators;
                foreach (var f in _programmerState.GetProgrammerFaders())
                {
                    // Only entries of Programmer origin are carried, and a fader whose channel key
                    // no longer resolves is dropped.
                    if (f.Origin != ProgrammerEntryOrigin.Programmer) continue;
                    var resolved = _resolver.ResolveKey(f.Target.ChannelId);
                    if (resolved is { } rk)
                        cvFader.Add((f.Target.ChannelId, f.Value, rk));
                }

                // Virtual dimmers that differ from committed (missing committed = 0).
                var current = _config.Current;
                // A fixture without a committed entry counts as 0: live 0 with no committed value
                // is not carried, live 128 against a missing entry is.
                var committed = _config.Committed;
                foreach (var kv in current.VirtualDimmerValues)
                {
                    byte committedValue = committed.VirtualDimmerValues.TryGetValue(kv.Key, out var cv) ? cv : (byte)0;
                    if (kv.Value != committedValue)
                        cvVdim.Add((kv.Key, kv.Value));
                }

                // The carried-with window is computed from the ids of the faders and fixtures
                // being carried.
                cvWindow = _carriedWith?.Value.CarriedWith(
                        cvFader.Select(t => t.FaderId).ToHashSet(),
                        cvVdim.Select(t => t.FixtureId).ToHashSet())
                    ?? Array.Empty<IShowMutation>();
            }

            // Order matters: the session opens first, then the programmer is stashed and cleared,
            // then working is reverted; the carried mutations are dispatched only afterwards, so
            // they land inside the session as edits on top of committed.
            _dispatcher.BeginEditSession();
            _programmerState.StashAndClear();
            _dispatcher.RevertWorkingToCommitted();
            _mode = (int)RalbenorMode.Edit;
            if (carryOver)
            {
                // The recorder is keyed to the active program id as it stands after the revert.
                _carryOverRecorder = new CarryOverRecorder(_config.Current.ActiveProgramId);
                foreach (var t in cvFader)
                    DispatchCarried(new SetFaderValue(t.FaderId, t.Value, Key: t.Attr));
                foreach (var t in cvVdim)
                    DispatchCarried(new SetVirtualDimmerValue(t.FixtureId, t.Value));
                foreach (var m in cvWindow)
                    DispatchCarried(m);
                // Fader switches and fade times are carried only where the live snapshot differs
                // from committed.
                foreach (var fader in LiveSettingsDiff.FaderSwitches(_config.Committed, liveIsWorking))
                    DispatchCarried(new FlushFader(fader.Id, FaderFields.Switches,
                        FaderProgramData.FromFaderState(fader), fader, _resolver.ResolveKey(fader.Id)));
                foreach (var fade in LiveSettingsDiff.FadeTimes(_config.Committed, liveIsWorking))
                    DispatchCarried(fade);
                foreach (var kind in AutomationSwitchKinds.All)
                {
                    // An automation switch is carried only when its on/off state differs between
                    // live and committed, and it is carried with the live value.
                    if (AutomationSwitchKinds.IsOn(kind, liveIsWorking) != AutomationSwitchKinds.IsOn(kind, _config.Committed))
                        DispatchCarried(new CarriedAutomationSwitch(kind, AutomationSwitchKinds.IsOn(kind, liveIsWorking)));
                }
                foreach (var m in OscillatorDiff.Diff(_config.Committed, liveIsWorking).ToList())
                    DispatchCarried(m);
                foreach (var m in AudioBindingDiff.Diff(_config.Committed, liveIsWorking).ToList())
                    DispatchCarried(m);
                // Cleared entries first, then the bindings still in place.
                foreach (var lc in carriedLiveBinds.OrderBy(c => c.Entry.IsCleared ? 0 : 1))
                {
                    // Midi entries with a payload bind and cleared Midi entries remove; Vst
                    // entries are bound with their id, or 0 when cleared; Audio mirrors Midi; a
                    // Midi or Audio entry that is neither cleared nor carries its payload
                    // dispatches nothing.
                    switch (lc.Entry.Kind)
                    {
                        case LiveAutomationKind.Midi when !lc.Entry.IsCleared && lc.Entry.Midi is { } mm:
                            DispatchCarried(new BindFaderMidi(
                                new[] { new LearnTarget(lc.FaderId, string.Empty, string.Empty, AutomationScope.Fader, AutomatableKind.Fader) }, mm));
                            break;
                        case LiveAutomationKind.Midi when lc.Entry.IsCleared:
                            DispatchCarried(new RemoveFaderMidi(new[] { lc.FaderId }));
                            break;
                        case LiveAutomationKind.Vst:
                            DispatchCarried(new BindVstFaders(new[] { (lc.FaderId, lc.Entry.IsCleared ? (ushort)0 : lc.Entry.VstId) }));
                            break;
                        case LiveAutomationKind.Audio when !lc.Entry.IsCleared && lc.Entry.Audio is { } ap:
                            DispatchCarried(new SetFaderAudioBinding(
                                lc.FaderId, ap.SoundLevel, ap.SoundAttack, ap.SoundRelease, ap.SoundBandIndex));
                            break;
                        case LiveAutomationKind.Audio when lc.Entry.IsCleared:
                            DispatchCarried(new RemoveAudioAutomation(new[] { lc.FaderId }));
                            break;
                    }
                }
                // Cleared oscillators are removed; one with state is added when committed has no
                // oscillator with that id (including when there is no oscillation manager, since
                // the null-conditional yields null, which is not true) and otherwise has its state
                // set; an entry with neither dispatches nothing.
                foreach (var lo in carriedLiveOscillators)
                {
                    if (lo.IsCleared)
                        DispatchCarried(new RemoveOscillator(lo.OscId));
                    else if (lo.State is { } st)
                        DispatchCarried(_config.Committed.ActiveOscillationManager?.Oscillators.Any(o => o.Id == lo.OscId) != true
                            ? new AddOscillator(st)
                            : new SetOscillatorState(lo.OscId, st));
                }
                // Marked pending only after every carried mutation has been dispatched and
                // recorded.
                _carryOverPending = true;
            }

            // Listeners see the mode change first, then the working revert, then the optional
            // live-output jump.
            _modeSubject.OnNext(RalbenorMode.Edit);
            PublishWorkingRevert(before);
            if (hadStyleEdits) _liveOutputJumped.OnNext(Unit.Default);
        }

        /// <summary>
        /// True when the live state holds live automation, or fader / virtual dimmer values
        /// that differ from committed.
        /// </summary>
        private static bool HasCommittedChanges(ShowState live, ShowState committed)
        {
            // Any live automation bind or oscillator counts as a change on its own.
            if (live.LiveAutomation.Binds.Count > 0 || live.LiveAutomation.Oscillators.Count > 0)
                return true;

            // Committed fader values indexed by id; a live fader missing from committed, or with a
            // different value, counts as a change, e.g. live 0.5 vs committed 0.4; committed
            // faders absent from live are not checked.
            var committedValues = new Dictionary<Guid, double>();
            foreach (var fader in committed.ActiveFaders)
                committedValues[fader.Id] = fader.Value;
            foreach (var fader in live.ActiveFaders)
            {
                if (!committedValues.TryGetValue(fader.Id, out var value) || value != fader.Value)
                    return true;
            }
            foreach (var kv in live.VirtualDimmerValues)
            {
                byte committedValue = committed.VirtualDimmerValues.TryGetValue(kv.Key, out var cv) ? cv : (byte)0;
                if (kv.Value != committedValue)
                    return true;
            }
            return false;
        }

        // ---- Save / Discard / exit ----

        /// <summary>
        /// Leaves Edit mode. With no dirty programs it commits and exits without a modal;
        /// otherwise the exit presenter decides between Save, Discard and Stay.
        /// </summary>
        public async Task<EditExitOutcome> RequestExitAsync()
        {
            // Outside Edit there is nothing to exit, so the call returns Clean without touching
            // anything.
            if (CurrentMode != RalbenorMode.Edit)
                return EditExitOutcome.Clean;

            // With no dirty programs the session is committed with an empty selection and left
            // without showing a modal.
            if (_dispatcher.DirtyPrograms().Count == 0)
            {
                _dispatcher.Commit(Array.Empty<Guid>());
                ExitToLive(); // Nothing edited → plain exit, no modal.
                return EditExitOutcome.Clean;
            }

            var review = BuildReview();
            Breadcrumbs.Drop("UI", "ExitModalOpen", $"changes={review.ChangeCount} programs={review.ProgramCount}");
            // ConfigureAwait(true) resumes on the captured context, so the commit and mode switch
            // that follow run there.
            var decision = await _exitPresenter.RequestExitDecisionAsync(review).ConfigureAwait(true);
            switch (decision.Action)
            {
                case ExitAction.Save:
                    // The save commits while still in the session, before ExitToLive; the outcome
                    // is computed from the review taken before the save.
                    await SaveKeepingAsync(decision.ChangesToKeep, CancellationToken.None).ConfigureAwait(true);
                    ExitToLive();
                    return ComputeEditOutcome(review, decision.ChangesToKeep);

                case ExitAction.Discard:
                    DiscardKeeping(decision.ChangesToKeep);
                    ExitToLive();
                    // A Discard against a review with no changes reports Swept; otherwise the kept
                    // selection decides, as for Save.
                    return review.ChangeCount == 0
                        ? EditExitOutcome.Swept
                        : ComputeEditOutcome(review, decision.ChangesToKeep);

                // Stay returns without committing, so mode and session stay as they are.
                case ExitAction.Stay:
                    return EditExitOutcome.Cancelled;

                default:
                    throw new InvalidOperationException(
                        $"Unknown ExitAction: {decision.Action}");
            }
        }

        /// <summary>
        /// Same modal as on exit but with IsExit false and no mode change; after a Save it returns
        /// the number of distinct programs kept, e.g. selections (A,k1), (A,k2), (B,whole) give 2;
        /// Discard and Stay return 0.
        /// </summary>
        public async Task<int> ReviewChangesAsync()
        {
            if (CurrentMode != RalbenorMode.Edit)
                return 0;

            // Unlike RequestExitAsync, the modal also opens when there are unsaved changes but no
            // dirty program.
            if (_dispatcher.DirtyPrograms().Count == 0 && !_dispatcher.HasUnsavedChanges)
                return 0;

            var review = BuildReview() with
            {
                IsExit = false
            };
            Breadcrumbs.Drop("UI", "ReviewModalOpen", $"changes={review.ChangeCount} programs={review.ProgramCount}");

            var decision = await _exitPresenter.RequestExitDecisionAsync(review).ConfigureAwait(true);
            switch (decision.Action)
            {
                case ExitAction.Save:
                    await SaveKeepingAsync(decision.ChangesToKeep, CancellationToken.None).ConfigureAwait(true);
                    return decision.ChangesToKeep.Select(s => s.ProgramId).Distinct().Count();
                case ExitAction.Discard:
                    DiscardKeeping(decision.ChangesToKeep);
                    return 0;
                default:
                    return 0;
            }
        }

        /// <inheritdoc/>
        public int UnsavedChangeCount => BuildReview().RowCount;

        /// <summary>
        /// The dirty state as Save/Discard will treat it: committed vs the current state,
        /// with setup changes described alongside via <see cref="SetupChangeDescriber"/>.
        /// </summary>
        private EditChangeReview BuildReview()
        {
            // Audio config is null when preferences are absent.
            var audio = _settings.Preferences?.AudioConfig;
            var review = EditChangeReviewBuilder.Build(
                _dispatcher.GetChangeSummary(), _config.Committed, _config.Current, _fixtures, audio);
            // Setup changes are described separately from the program change summary and appended
            // to the review.
            var setup = SetupChangeDescriber.DescribeAll(_dispatcher.UnsavedSetupChanges()).ToList();
            // Edits that are not in the log are counted into one extra setup row.
            if (_dispatcher.HasUnsavedEditsOutsideTheLog)
            {
                setup.Add(new SetupChangeText("SetupChange_EarlierEdits", Array.Empty<string>()));
            }
            return review with
            {
                Setup = setup
            };
        }

        /// <summary>
        /// Save — commit the given programs (null = every dirty program).
        /// </summary>
        public void Save(IReadOnlyCollection<Guid>? programs = null)
        {
            // Null means every dirty program, each saved whole because ToSelections leaves the key
            // null.
            var keep = programs ?? _dispatcher.DirtyPrograms();
            SaveKeeping(ToSelections(keep));
        }

        private void SaveKeeping(IReadOnlyCollection<ChangeSelection> keep)
        {
            Breadcrumbs.Drop("UI", "ModeSave", $"keep={keep.Count}");
            var before = _config.Current;
            // The commit can swap the current state by reverting unselected changes, so a revert
            // is published only when the reference actually changed.
            CommitKeeping(keep);
            // The commit reverts the changes left out of the selection, so listeners are told as after a discard.
            if (!ReferenceEquals(before, _config.Current))
                PublishWorkingRevert(before);
        }

        /// <summary>
        /// Shared by Save and Discard: the selection lists what survives, everything else in the
        /// session is reverted by the commit, and the carry-over is promoted against the same
        /// selection.
        /// </summary>
        private void CommitKeeping(IReadOnlyCollection<ChangeSelection> keep)
        {
            _dispatcher.Commit(keep);
            _programmerState.ClearEditOriginEntries();
            PromoteCarryOver(keep);
        }

        /// <summary>
        /// Kept carried-over values are checkpointed, dropped from the programmer stash, and
        /// their counterparts queued for the return to Live. The recorder is released either way.
        /// </summary>
        private void PromoteCarryOver(IReadOnlyCollection<ChangeSelection> keep)
        {
            // Does nothing unless a carry-over is pending and its recorder still exists.
            if (!_carryOverPending || _carryOverRecorder is not { } recorder)
                return;

            // The recorder divides its recorded mutations by the selection into those kept and the
            // counterparts to dispatch on the return to Live.
            var (kept, backToLive) = recorder.Split(keep);
            // When nothing carried was kept, the back-to-live counterparts are not queued and only
            // the recorder is released.
            if (kept.Count > 0)
            {
                // After the checkpoint, the kept faders are dropped from the programmer stash so
                // that restoring the stash at exit does not bring them back as programmer values.
                _dispatcher.Checkpoint();
                _programmerState.DropFromStash(CarryOverRecorder.FaderIds(kept));
                _backToLive.AddRange(backToLive);
            }
            _carryOverRecorder = null;
            _carryOverPending = false;
        }

        /// <summary>
        /// Passes null, so in Edit mode every dirty program is committed before persisting.
        /// </summary>
        public Task SaveAsync(CancellationToken ct = default) => SaveKeepingAsync(null, ct);

        /// <summary>
        /// Waits for the show manager to go idle, commits the kept selection when in Edit
        /// mode (null = every dirty program) and persists the show, inside a Sentry transaction.
        /// </summary>
        private async Task SaveKeepingAsync(IReadOnlyCollection<ChangeSelection>? keep, CancellationToken ct)
        {
            // Without a show manager the idle wait is skipped.
            if (_shows is not null)
                await _shows.Value.WhenIdle().ConfigureAwait(true);
            // The transaction finishes normally after persisting; on any failure it is finished
            // with InternalError unless already finished, and the exception is rethrown.
            var saveTx = Sentry.SentrySdk.StartTransaction("show.save", "show");
            try
            {
                // In Live mode nothing is committed and only persistence runs.
                if (CurrentMode == RalbenorMode.Edit)
                    SaveKeeping(keep ?? ToSelections(_dispatcher.DirtyPrograms()));
                Breadcrumbs.Drop("UI", "ModeSaveAsync", CurrentMode == RalbenorMode.Edit ? "edit" : "live");
                await _persistence.SaveAsync(ct).ConfigureAwait(true);
                saveTx.Finish();
            }
            catch
            {
                if (!saveTx.IsFinished) saveTx.Finish(Sentry.SpanStatus.InternalError);
                throw;
            }
        }

        /// <summary>
        /// Discard. <paramref name="programs"/> null = discard everything; otherwise the
        /// listed programs are discarded and the other dirty programs kept.
        /// </summary>
        public void Discard(IReadOnlyCollection<Guid>? programs = null)
        {
            IReadOnlyCollection<ChangeSelection> selections;
            // Null discards everything by keeping an empty selection; a list keeps the dirty
            // programs not named, e.g. dirty {A,B,C} with programs {B} keeps {A,C}.
            if (programs is null)
            {
                Breadcrumbs.Drop("UI", "ModeDiscardAll");
                selections = [];
            }
            else
            {
                var discard = new HashSet<Guid>(_dispatcher.DirtyPrograms());
                foreach (var p in programs) discard.Remove(p);
                Breadcrumbs.Drop("UI", "ModeDiscardSelected", $"discard={programs.Count} keep={discard.Count}");
                selections = ToSelections(discard);
            }
            DiscardKeeping(selections);
        }

        private void DiscardKeeping(IReadOnlyCollection<ChangeSelection> keep)
        {
            Breadcrumbs.Drop("UI", "ModeDiscard", $"keep={keep.Count}");

            // Unlike SaveKeeping, the revert is always published, whether or not the current state
            // changed.
            var before = _config.Current;
            CommitKeeping(keep);
            PublishWorkingRevert(before);
        }

        /// <summary>
        /// A null key selects the whole program.
        /// </summary>
        private static IReadOnlyCollection<ChangeSelection> ToSelections(IEnumerable<Guid> programs) =>
            programs.Select(p => new ChangeSelection(p, null)).ToArray();

        /// <summary>
        /// Clean when everything (or nothing to begin with) was kept, Swept when nothing
        /// was kept, Partial otherwise.
        /// </summary>
        private static EditExitOutcome ComputeEditOutcome(
            EditChangeReview review,
            IReadOnlyCollection<ChangeSelection> changesToKeep)
        {
            // A review without changes is Clean whatever the selection.
            if (review.ChangeCount == 0)
                return EditExitOutcome.Clean;

            // A change counts as kept when either its exact (program, key) selection or its
            // whole-program selection is present; e.g. keeping (A, whole) against changes A.k1,
            // A.k2, B.k3 keeps 2 of 3, giving Partial.
            var keepSet = changesToKeep as HashSet<ChangeSelection> ?? [.. changesToKeep];
            int keptCount = 0;
            foreach (var change in review.Changes)
            {
                bool kept = keepSet.Contains(new ChangeSelection(change.ProgramId, change.Key))
                            || keepSet.Contains(new ChangeSelection(change.ProgramId, null));
                if (kept) keptCount++;
            }
            if (keptCount == 0)
                return EditExitOutcome.Swept;
            if (keptCount != review.ChangeCount)
                return EditExitOutcome.Partial;
            return EditExitOutcome.Clean;
        }

        // ---- Clear (scoped by selection) ----

        public void Clear(IReadOnlyCollection<Guid>? fixtureIds = null)
        {
            // The clear is applied first and then announced; the announced scope is null for a
            // whole clear.
            ApplyClearScope(fixtureIds);
            _cleared.OnNext(new ClearScope(SelectedOrAll(fixtureIds)));
        }

        /// <summary>
        /// Live: a whole Clear reverts working to committed and empties the programmer; a
        /// selection restores the committed fader values and drops live automation for its
        /// channels. Edit: the channels are sent to their home positions.
        /// </summary>
        private void ApplyClearScope(IReadOnlyCollection<Guid>? fixtureIds)
        {
            // Null or empty fixture ids mean a whole clear.
            var scopedSet = SelectedOrAll(fixtureIds);
            var before = _config.Current;
            if (CurrentMode == RalbenorMode.Live)
            {
                // A whole clear in Live drops both the programmer and its stash, not only the
                // visible programmer.
                if (scopedSet is null)
                {
                    Breadcrumbs.Drop("UI", "ClearLive");
                    _dispatcher.RevertWorkingToCommitted();
                    _programmerState.Clear();
                    _programmerState.DropStash();
                    PublishWorkingRevert(before);
                    return;
                }

                // Restores the committed value for each selected channel that has committed state
                // and a resolvable key; the automation scope covers every channel of the selected
                // fixtures regardless.
                var bulk = BuildClearFaderUpdates(scopedSet);
                var liveScope = BuildClearFaderIds(scopedSet);
                Breadcrumbs.Drop("UI", "ClearLive.Selection",
                    $"fixtures={scopedSet.Count}, channels={bulk.Count}, faders={liveScope.Count}");
                if (bulk.Count > 0)
                    _changes.Dispatch(new RestoreFaderValues(bulk, BuildClearPaletteIntentRoots(scopedSet)));
                if (liveScope.Count > 0)
                    _changes.Dispatch(new ClearLiveAutomationForFaders(liveScope));
                _programmerState.ClearFixtures(scopedSet);
                PublishWorkingRevert(before);
                return;
            }

            // In Edit, homes are built for every fixture when the scope is null, otherwise only
            // for the selected ones.
            var homes = BuildHomeUpdates(scopedSet);

            Breadcrumbs.Drop("UI", scopedSet is null ? "ClearEdit" : "ClearEdit.Selection",
                scopedSet is null ? $"channels={homes.Count}" : $"fixtures={scopedSet.Count}, channels={homes.Count}");
            if (homes.Count > 0)
                _changes.Dispatch(new BulkSetFixturesToHome(homes));
            if (scopedSet is null) _programmerState.Clear();
            else _programmerState.ClearFixtures(scopedSet);
            PublishWorkingRevert(before);
        }

        public void SetBlind(bool on)
        {
            // Blind is ignored outside Edit, so it can never be switched on in Live.
            if (CurrentMode != RalbenorMode.Edit) return;
            _blindPublish = on;
            Breadcrumbs.Drop("UI", on ? "BlindOn" : "BlindOff");
            _merge.SetPublishPaused(on);
        }

        /// <summary>
        /// Runs in the data-projections phase of a show session.
        /// </summary>
        ShowSessionPhase IShowSessionParticipant.Phase => ShowSessionPhase.DataProjections;

        void IShowSessionParticipant.Attach(ShowSession session, CompositeDisposable disposables)
        {
            // Disposing the session's disposables ends the programming session.
            disposables.Add(Disposable.Create(EndProgrammingSession));
        }

        /// <summary>
        /// Resets programmer, stash, carry-over and Blind but leaves the current mode unchanged and
        /// emits no events.
        /// </summary>
        private void EndProgrammingSession()
        {
            Breadcrumbs.Drop("UI", "ProgrammingSession.End", CurrentMode.ToString());
            _programmerState.Clear();
            _programmerState.DropStash();
            _carryOverPending = false;
            _carryOverRecorder = null;
            _backToLive.Clear();
            if (_blindPublish)
            {
                _blindPublish = false;
                _merge.SetPublishPaused(false);
            }
        }

        /// <summary>
        /// Ends the program-id subscription, detaches undo/redo hooks and completes the subjects.
        /// </summary>
        public void Dispose()
        {
            _programIdSub.Dispose();
            if (_commands is not null)
            {
                _commands.UndoCompleted -= OnActiveProgramRevert;
                _commands.RedoCompleted -= OnActiveProgramRevert;
            }
            _modeSubject.Dispose();
            _liveOutputJumped.Dispose();
            _cleared.Dispose();
        }

        private static HashSet<Guid>? SelectedOrAll(IReadOnlyCollection<Guid>? fixtureIds)
        {
            // An empty collection is treated like null, so clearing an empty selection clears
            // everything; an existing HashSet is reused rather than copied.
            if (fixtureIds is null || fixtureIds.Count == 0) return null;
            return fixtureIds as HashSet<Guid> ?? new HashSet<Guid>(fixtureIds);
        }

        private System.Collections.Generic.IReadOnlyList<BulkHomeUpdate> BuildHomeUpdates(
            System.Collections.Generic.HashSet<System.Guid>? setFilter = null)
        {
            var updates = new System.Collections.Generic.List<BulkHomeUpdate>();
            // Every channel of each fixture in scope gets its home position; channels whose key no
            // longer resolves are skipped.
            foreach (var fixture in _fixtures.GetAllFixtures())
            {
                if (setFilter is not null && !setFilter.Contains(fixture.Id)) continue;
                foreach (var ch in fixture.Channels)
                {
                    var key = _resolver.ResolveKey(ch.Id);
                    if (key is null) continue; // channel no longer resolves — skip
                    updates.Add(new BulkHomeUpdate(ch.Id, RALBENOR.Data.Fixtures.HomePosition.ForChannel(ch), key.Value));
                }
            }
            return updates;
        }

        private System.Collections.Generic.HashSet<System.Guid> BuildClearFaderIds(
            System.Collections.Generic.HashSet<System.Guid> setFilter)
        {
            // Collects every channel id of the selected fixtures, without checking that keys
            // resolve.
            var ids = new System.Collections.Generic.HashSet<System.Guid>();
            foreach (var fixture in _fixtures.GetAllFixtures())
                if (setFilter.Contains(fixture.Id))
                    foreach (var ch in fixture.Channels)
                        ids.Add(ch.Id);
            return ids;
        }

        private System.Collections.Generic.IReadOnlyList<BulkHomeUpdate> BuildClearFaderUpdates(
            System.Collections.Generic.HashSet<System.Guid> setFilter)
        {
            // Values come from the committed active program's states; with no active program or no
            // states nothing is restored.
            var stateById = _config.Committed.ActiveProgram?.States;
            if (stateById is null || stateById.Count == 0)
                return System.Array.Empty<BulkHomeUpdate>();

            // The committed per-fader value for every channel of the selected fixtures.
            var valueByFader = new Dictionary<Guid, byte>(stateById.Count);
            // Values are clamped to a byte, e.g. 300 becomes 255 and -5 becomes 0; a later state
            // with the same id overwrites an earlier one.
            foreach (var fs in stateById) valueByFader[fs.Id] = (byte)Math.Clamp(fs.Value, 0, 255);

            var updates = new System.Collections.Generic.List<BulkHomeUpdate>();
            foreach (var fixture in _fixtures.GetAllFixtures())
            {
                if (!setFilter.Contains(fixture.Id)) continue;
                foreach (var ch in fixture.Channels)
                {
                    if (!valueByFader.TryGetValue(ch.Id, out var v)) continue;
                    var key = _resolver.ResolveKey(ch.Id);
                    if (key is null) continue; // channel no longer resolves — skip
                    updates.Add(new BulkHomeUpdate(ch.Id, v, key.Value));
                }
            }
            return updates;
        }

        /// <summary>
        /// The committed palette links of the selected fixtures, dispatched alongside
        /// <see cref="RestoreFaderValues"/>; null when there are none.
        /// </summary>
        private IReadOnlyDictionary<PaletteLinkKey, Guid>? BuildClearPaletteIntentRoots(
            System.Collections.Generic.HashSet<System.Guid> setFilter)
        {
            // Null when there are no committed links; when links exist but none match the
            // selection, an empty dictionary is returned instead.
            var links = _config.Committed.ActiveProgram?.PaletteLinks;
            if (links is null || links.IsEmpty) return null;
            return links
                .Where(kv => setFilter.Contains(kv.Key.FixtureId))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>
        /// Returns to Live: closes the edit session, restores the stashed programmer,
        /// dispatches the queued back-to-live mutations and lifts Blind.
        /// </summary>
        private void ExitToLive()
        {
            // Mode becomes Live first, so undo/redo and program-switch handlers fired during the
            // rest see Live; the before-state is taken after the edit-origin entries are cleared
            // but before the session ends, the stash is restored, and the queued back-to-live
            // mutations are dispatched outside the session.
            Breadcrumbs.Drop("UI", "ExitToLive", $"backToLive={_backToLive.Count}");
            _mode = (int)RalbenorMode.Live;
            _programmerState.ClearEditOriginEntries();
            var before = _config.Current;
            _dispatcher.EndEditSession();
            _programmerState.RestoreFromStash();
            foreach (var m in _backToLive)
                _changes.Dispatch(m);
            _backToLive.Clear();
            if (!ReferenceEquals(before, _config.Current))
                PublishWorkingRevert(before);
            _carryOverRecorder = null;
            _carryOverPending = false;
            if (_blindPublish)
            {
                _blindPublish = false;
                _merge.SetPublishPaused(false);
            }
            // ModeChanged is emitted last, after Blind is lifted and all state is reset.
            _modeSubject.OnNext(RalbenorMode.Live);
        }
    }
}
