/*
 * Applies show, device-patch and fixture mutations to their stores and keeps a session log of user
 * changes, from which dirty state, change summaries and commits are derived. A show dispatch
 * resolves its intent (explicit, or the ambient hydration intent) and drops refused Live writes.
 * In Live it sends bindings and oscillator writes to the live automation layer. Everything else
 * goes through ConfigurationStore, and qualifying user writes are logged under _dirtyLock before
 * the state is published and the subjects fire. Queries build a net view in which performance
 * entries are filtered by LogNet and the rest are compared against tracking baselines. Log resets
 * carry net entries over into tracked edits, and only a complete checkpoint or ClearDirtyTracking
 * resets the baselines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Services;
using RALBENOR.Utils.Analytics;
using RALBENOR.Visualiser;
using Serilog;
using Unit = System.Reactive.Unit;

namespace RALBENOR.Mutations
{
    /// <summary>
    /// Single entry point for show, device-patch and fixture mutations. Every UI input submits a
    /// typed mutation with an <see cref="IntentSource"/>; the dispatcher applies it, records user
    /// changes in the session log and emits a single <see cref="Unit"/> on <see cref="LogChanged"/>.
    /// </summary>
    public sealed class MutationDispatcher : IMutationDispatcher
    {
        /// <summary>
        /// The only mandatory store: show mutations, committed and current show state and the live
        /// baseline all go through it.
        /// </summary>
        private readonly ConfigurationStore _configStore;
        /// <summary>
        /// Null when built with the single-argument constructor; device-patch dispatch then throws
        /// InvalidOperationException.
        /// </summary>
        private readonly DevicePatchStore? _patchStore;
        /// <summary>
        /// When null, fixture-stamp completion, fixture baselines, LiveIds and palette replay in
        /// ReplayOnto are all skipped, and LogNet admits every performance entry.
        /// </summary>
        private readonly FixtureStore? _fixtureStore;
        /// <summary>
        /// Lazy, so the mode service is resolved on first use. When null the dispatcher has no Live
        /// mode: every mutation reaches the show, user performance writes are logged, no unchanged
        /// keys are computed and Checkpoint captures the live baseline.
        /// </summary>
        private readonly Lazy<IModeService>? _mode;
        // The 3-D visualiser is out of the build.

        private int _hydrationDepth;

        // Set when a performance entry was dropped from the log but its change still stands.
        private bool _editTrackingShowChanges;

        // Baselines the retained setup and fixture entries are compared against.
        private ShowState? _trackingShowBaseline;
        /// <summary>
        /// Taken from the fixture store's current state at reset time; it stays null without a
        /// fixture store, and fixture net-effect entries then count as still changing.
        /// </summary>
        private FixtureStoreState? _trackingFixtureBaseline;

        /// <summary>
        /// The four state instances the cached StillChanges results were computed for; StillChanges
        /// compares them by reference and clears the cache when any differs.
        /// </summary>
        private (ShowState? ShowBaseline, ShowState? ShowNow, FixtureStoreState? FixtureBaseline, FixtureStoreState? FixturesNow) _netEffectCacheKey;

        /// <summary>
        /// Guards the session log, the write-key table, tracked edits, the tracking flag and the
        /// hydration depth; every subject in this class is signalled after the lock is released.
        /// </summary>
        private readonly object _dirtyLock = new object();
        /// <summary>
        /// Ordered user entries since the last reset. Order matters because ReplayOnto replays them
        /// in sequence and PalettesBeforeEachEntry indexes them by position; a linked list lets a
        /// last-write-wins entry drop its earlier node directly.
        /// </summary>
        private readonly LinkedList<SessionLogEntry> _sessionLog = new LinkedList<SessionLogEntry>();
        /// <summary>
        /// Maps (program id, write key) to the log node holding the latest write for that key; it
        /// is cleared wherever the log is cleared, so its nodes stay inside the log.
        /// </summary>
        private readonly Dictionary<(Guid, object), LinkedListNode<SessionLogEntry>> _logDifferenceTable = new Dictionary<(Guid, object), LinkedListNode<SessionLogEntry>>();
        /// <summary>
        /// Non-performance entries carried over across log resets; StillChanges compares them
        /// against the tracking baselines.
        /// </summary>
        private readonly List<SessionLogEntry> _trackedEdits = new List<SessionLogEntry>();
        /// <summary>
        /// Keyed by mutation instance with reference equality, so two value-equal record mutations
        /// get separate cache slots.
        /// </summary>
        private readonly Dictionary<object, bool> _netEffectCache = new Dictionary<object, bool>(ReferenceEqualityComparer.Instance);

        private readonly Subject<Unit> _logChanged = new Subject<Unit>();
        private readonly Subject<IWrittenAtOnceShowMutation> _writtenAtOnce = new Subject<IWrittenAtOnceShowMutation>();
        private readonly Subject<IPerformanceShowMutation> _userPerformanceDispatched = new Subject<IPerformanceShowMutation>();

        /// <summary>
        /// Static, so the ambient intent belongs to the async flow rather than to one dispatcher
        /// instance; BeginHydration sets it to Hydration and each scope's Dispose restores the
        /// previous value.
        /// </summary>
        private static readonly AsyncLocal<IntentSource?> _hydrationIntent = new AsyncLocal<IntentSource?>();

        /// <summary>
        /// Every constructor rejects null arguments with ArgumentNullException; any store or
        /// service not passed in stays null and its features are off.
        /// </summary>
        public MutationDispatcher(ConfigurationStore configStore)
        {
            configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));

            _configStore = configStore;
            _patchStore = null;
            _fixtureStore = null;
            _mode = null;
        }

        /// <summary>
        /// Allows device-patch dispatch; fixture dispatch still throws and LiveIds returns null.
        /// </summary>
        public MutationDispatcher(ConfigurationStore configStore, DevicePatchStore patchStore)
        {
            configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
            patchStore = patchStore ?? throw new ArgumentNullException(nameof(patchStore));

            _configStore = configStore;
            _patchStore = patchStore;
            _fixtureStore = null;
            _mode = null;
        }

        public MutationDispatcher(ConfigurationStore configStore, DevicePatchStore patchStore, FixtureStore fixtureStore)
        {
            configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
            patchStore = patchStore ?? throw new ArgumentNullException(nameof(patchStore));
            fixtureStore = fixtureStore ?? throw new ArgumentNullException(nameof(fixtureStore));

            _configStore = configStore;
            _patchStore = patchStore;
            _fixtureStore = fixtureStore;
            _mode = null;
        }

        /// <summary>
        /// Mode-aware but without a fixture store, so Live routing works while LogNet has no id set
        /// to drop removed targets.
        /// </summary>
        public MutationDispatcher(ConfigurationStore configStore, DevicePatchStore patchStore, Lazy<IModeService> mode)
        {
            configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
            patchStore = patchStore ?? throw new ArgumentNullException(nameof(patchStore));
            mode = mode ?? throw new ArgumentNullException(nameof(mode));

            _configStore = configStore;
            _patchStore = patchStore;
            _fixtureStore = null;
            _mode = mode;
        }

        public MutationDispatcher(ConfigurationStore configStore, DevicePatchStore patchStore, FixtureStore fixtureStore, Lazy<IModeService> mode)
        {
            configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
            patchStore = patchStore ?? throw new ArgumentNullException(nameof(patchStore));
            fixtureStore = fixtureStore ?? throw new ArgumentNullException(nameof(fixtureStore));
            mode = mode ?? throw new ArgumentNullException(nameof(mode));

            _configStore = configStore;
            _patchStore = patchStore;
            _fixtureStore = fixtureStore;
            _mode = mode;
            // The 3-D visualiser is out of the build.
        }

        /// <summary>
        /// Whether a retained setup or fixture entry still differs from the tracking baseline.
        /// Results are cached per mutation for as long as the compared states stay the same.
        /// </summary>
        private bool StillChanges(SessionLogEntry entry)
        {
            // The baselines and current fixtures are read into locals so the comparability test,
            // the cache key and the comparison all use the same instances.
            var showBaseline = _trackingShowBaseline;
            var fixtureBaseline = _trackingFixtureBaseline;
            var fixturesNow = _fixtureStore?.Current;

            // An entry is comparable only when the baseline for its kind exists, and for fixture
            // effects only when a current fixture state exists as well.
            bool comparable = (entry.Mutation is ISetupNetEffect && showBaseline is not null)
                              || (entry.Mutation is IFixtureNetEffect && fixtureBaseline is not null && fixturesNow is not null);

            if (!comparable)
            {
                // Entries that cannot be compared (other mutation kinds, or a missing baseline)
                // count as still changing, so they keep the show marked unsaved.
                return true;
            }

            var showNow = _configStore.Current;
            var cacheKey = (showBaseline, showNow, fixtureBaseline, fixturesNow);

            // Any move to a new state instance, including a baseline reset, discards every cached
            // result; two distinct instances with equal values also count as a change.
            if (!ReferenceEquals(_netEffectCacheKey.ShowBaseline, showBaseline)
                || !ReferenceEquals(_netEffectCacheKey.ShowNow, showNow)
                || !ReferenceEquals(_netEffectCacheKey.FixtureBaseline, fixtureBaseline)
                || !ReferenceEquals(_netEffectCacheKey.FixturesNow, fixturesNow))
            {
                _netEffectCache.Clear();
                _netEffectCacheKey = cacheKey;
            }

            if (_netEffectCache.TryGetValue(entry.Mutation, out var changes))
            {
                return changes;
            }

            // Setup net effects are judged between the show baseline and the current show, and
            // fixture net effects between the fixture baseline and the current fixtures.
            changes = entry.Mutation is ISetupNetEffect setup
                ? setup.StillChanges(showBaseline!, showNow)
                : ((IFixtureNetEffect)entry.Mutation).StillChanges(fixtureBaseline!, fixturesNow!);

            _netEffectCache[entry.Mutation] = changes;
            return changes;
        }

        private IEnumerable<SessionLogEntry> RetainedEntries()
        {
            // Lazily filtered; callers enumerate it while holding _dirtyLock.
            return _trackedEdits.Where(StillChanges);
        }

        // Keeps the net entries matching the predicate across a log reset: performance entries only
        // mark the show as changed, everything else is retained for later comparison.
        private void RetainEntries(Func<SessionLogEntry, bool> predicate)
        {
            // NetEntries builds a fresh LogNet, so performance entries that cancelled out or point
            // at removed ids are not carried over.
            foreach (var entry in NetEntries().Where(predicate))
            {
                if (entry.Mutation is IPerformanceShowMutation)
                {
                    // Performance entries are not kept one by one; a single flag records that some
                    // performance change still stands.
                    _editTrackingShowChanges = true;
                }
                else
                {
                    // Other entries are re-checked later by StillChanges against the baselines,
                    // which a plain Checkpoint does not move.
                    _trackedEdits.Add(entry);
                }
            }
        }

        /// <summary>
        /// Runs on a complete checkpoint and in ClearDirtyTracking. The show baseline becomes the
        /// committed show, while the fixture baseline is whatever fixture state is current at that
        /// moment.
        /// </summary>
        private void ResetEditTracking()
        {
            _trackedEdits.Clear();
            _editTrackingShowChanges = false;
            _trackingShowBaseline = _configStore.Committed;
            _trackingFixtureBaseline = _fixtureStore?.Current;
        }

        private static IntentSource ResolveIntent(IntentSource? intent)
        {
            // An explicit intent wins. Otherwise the ambient hydration intent applies, and outside
            // any scope the AsyncLocal holds null, so GetValueOrDefault yields the enum's zero
            // value.
            return intent ?? _hydrationIntent.Value.GetValueOrDefault();
        }

        private static bool WritesSession(IntentSource intent)
        {
            // Only User writes are logged or refused; any other intent applies without a session
            // entry.
            return intent == IntentSource.User;
        }

        /// <summary>In Live, a user write of a live-override mutation changes only the live layer.</summary>
        private bool IsLiveOverride(IShowMutation mutation, IntentSource intent)
        {
            // All four conditions must hold (live-override kind, mode service present, Live mode,
            // user intent); non-user writes of such mutations take the ordinary path.
            if (mutation is ILiveOverrideMutation && _mode is not null && _mode.Value.CurrentMode == RalbenorMode.Live)
            {
                return WritesSession(intent);
            }

            return false;
        }

        /// <summary>Refuses a user write in Live that would change the show's locked structure.</summary>
        private bool RefuseStaleLive(object mutation, IntentSource intent)
        {
            // Without a mode service, or outside Live, nothing is refused.
            if (_mode is null || _mode.Value.CurrentMode != RalbenorMode.Live)
            {
                return false;
            }

            // Only user writes are checked, and LiveLock judges them against the current show.
            if (!WritesSession(intent) || !LiveLock.IsLocked(mutation, _configStore.Current))
            {
                return false;
            }

            // Returning true makes the caller drop the mutation with no store write, log entry,
            // breadcrumb or event; only this warning remains.
            Log.Warning("[LiveLock] Refused {Mutation} in Live: the show's structure can only be changed in Edit, and a control let it through",
                mutation.GetType().Name);
            return true;
        }

        /// <summary>True when the mutation targets an oscillator of the live layer that is not cleared.</summary>
        private bool TargetsLiveOscillator(IShowMutation mutation)
        {
            // Reads the live automation layer of the current show, not the committed one.
            var liveAutomation = _configStore.Current.LiveAutomation;

            if (liveAutomation.Oscillators.Count == 0)
            {
                return false;
            }

            // Only SetOscillatorState and RemoveOscillator carry an id that is checked; every
            // other mutation yields false.
            Guid? oscillatorId = mutation switch
            {
                Mutations.Show.SetOscillatorState set => set.OscillatorId,
                Mutations.Show.RemoveOscillator remove => remove.OscillatorId,
                _ => null,
            };

            if (oscillatorId is not { } id)
            {
                return false;
            }

            // The first entry with a matching id decides: a cleared oscillator gives false, so a
            // non-user write to it bypasses the live layer.
            foreach (var entry in liveAutomation.Oscillators)
            {
                if (entry.OscId == id)
                {
                    return !entry.IsCleared;
                }
            }

            // An id absent from the live layer also gives false.
            return false;
        }

        /// <summary>
        /// In Live, fader bindings and oscillator writes go to the live automation layer instead of the show.
        /// Returns false for every other mutation.
        /// </summary>
        private bool ApplyLiveAutomationMutation(IShowMutation mutation)
        {
            // Each handled case is rewritten into live-layer mutations applied with
            // applyPendingToCommitted false. Returning true makes Dispatch stop there, so these
            // writes get no session entry, breadcrumb or event.
            switch (mutation)
            {
                case Mutations.Show.BindFaderMidi add:
                    // One SetLiveBind per fader target, all sharing the same MIDI data; an empty
                    // target list applies nothing but still returns true.
                    foreach (var target in add.FaderTargets)
                    {
                        _configStore.ApplyMutation(
                            new Mutations.Show.SetLiveBind(target.Id, LiveBindEntry.SetMidi(add.MidiData)),
                            applyPendingToCommitted: false);
                    }
                    return true;

                case Mutations.Show.RemoveFaderMidi remove:
                    foreach (var id in remove.FaderIds)
                    {
                        _configStore.ApplyMutation(
                            new Mutations.Show.ClearLiveBind(id, LiveAutomationKind.Midi),
                            applyPendingToCommitted: false);
                    }
                    return true;

                case Mutations.Show.BindVstFaders vstBind:
                    foreach (var m in vstBind.Mappings)
                    {
                        // A zero second value clears the VST bind and any other value sets it. For
                        // example, (fader, 0) clears while (fader, 5) binds VST value 5.
                        _configStore.ApplyMutation(m.Item2 != 0
                                ? (IShowMutation)new Mutations.Show.SetLiveBind(m.Item1,
                                    LiveBindEntry.SetVst(m.Item2))
                                : new Mutations.Show.ClearLiveBind(m.Item1, LiveAutomationKind.Vst),
                            applyPendingToCommitted: false);
                    }
                    return true;

                case Mutations.Show.SetFaderAudioBinding setAudio:
                    // A sound level of zero or below clears the audio bind. For example, level 0.4
                    // sets a binding carrying that level with its attack, release and band index.
                    _configStore.ApplyMutation(
                        setAudio.SoundLevel <= 0
                            ? (IShowMutation)new Mutations.Show.ClearLiveBind(setAudio.FaderId,
                                LiveAutomationKind.Audio)
                            : new Mutations.Show.SetLiveBind(setAudio.FaderId, LiveBindEntry.SetAudio(
                                new Data.Models.State.AudioBindingPayload(setAudio.SoundLevel,
                                    setAudio.SoundAttack, setAudio.SoundRelease, setAudio.SoundBandIndex))),
                        applyPendingToCommitted: false);
                    return true;

                case Mutations.Show.RemoveAudioAutomation removeAudio:
                    foreach (var id in removeAudio.TargetIds)
                    {
                        _configStore.ApplyMutation(
                            new Mutations.Show.ClearLiveBind(id, LiveAutomationKind.Audio),
                            applyPendingToCommitted: false);
                    }
                    return true;

                case Mutations.Show.AddOscillator add:
                    _configStore.ApplyMutation(new Mutations.Show.SetLiveOscillator(add.State), applyPendingToCommitted: false);
                    return true;

                case Mutations.Show.SetOscillatorState set:
                    _configStore.ApplyMutation(new Mutations.Show.SetLiveOscillator(set.NewState), applyPendingToCommitted: false);
                    return true;

                case Mutations.Show.RemoveOscillator remove:
                    _configStore.ApplyMutation(new Mutations.Show.RemoveLiveOscillator(remove.OscillatorId),
                        applyPendingToCommitted: false);
                    return true;

                case Mutations.Show.ClearAllOscillators:
                    // The ids come from the committed show's active oscillation manager, not the
                    // current show; with no manager an empty list is passed.
                    _configStore.ApplyMutation(
                        new Mutations.Show.ClearLiveOscillators(_configStore.Committed.ActiveOscillationManager
                            ?.Oscillators.Select(o => o.Id).ToList() ?? new List<Guid>()), applyPendingToCommitted: false);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Dispatch signals this only when it adds a session entry; the reset methods (revert,
        /// commit, checkpoint, begin edit, clear) signal it unconditionally.
        /// </summary>
        public System.IObservable<Unit> LogChanged => _logChanged;
        /// <summary>
        /// Receives user show mutations of this kind once the store has treated them as show
        /// mutations, whether or not they were logged.
        /// </summary>
        public System.IObservable<IWrittenAtOnceShowMutation> WrittenAtOnce => _writtenAtOnce;

        /// <summary>
        /// Fires for user performance writes in every mode, including Live where they are not
        /// logged.
        /// </summary>
        public System.IObservable<IPerformanceShowMutation> UserPerformanceDispatched => _userPerformanceDispatched;

        /// <summary>
        /// Dispatch IShowMutation. User writes of setup mutations, and of performance mutations
        /// outside Live, are recorded in the session log.
        /// </summary>
        public void Dispatch(IShowMutation mutation, IntentSource? intent = null)
        {
            ArgumentNullException.ThrowIfNull(mutation);

            // A stamped mutation arrives with its fixture map not yet joined; complete it from the store.
            if (_fixtureStore is not null
                && mutation is IFixtureStampedShowMutation { Fixtures: null } stamped)
            {
                // Only mutations whose Fixtures is still null are completed. This runs before the
                // Live-lock check, so both LiveLock and the store see the completed mutation.
                mutation = stamped.WithFixtures(_fixtureStore.Current.Fixtures);
            }

            var resolvedIntent = ResolveIntent(intent);

            // The refusal happens before any store is touched.
            if (RefuseStaleLive(mutation, resolvedIntent))
            {
                return;
            }

            // In Live, user writes and non-user writes aimed at an uncleared live oscillator try
            // the live layer first; kinds it does not handle continue below.
            if (_mode is not null && _mode.Value.CurrentMode == RalbenorMode.Live
                && (WritesSession(resolvedIntent) || TargetsLiveOscillator(mutation)))
            {
                if (ApplyLiveAutomationMutation(mutation))
                {
                    return;
                }
            }

            // A live override never reaches the show; for anything else ReachesShow decides, and
            // the result is passed as ApplyMutation's second argument.
            bool isLiveOverride = IsLiveOverride(mutation, resolvedIntent);
            bool reachesShow = !isLiveOverride && ReachesShow(mutation);

            // Live overrides and non-user writes are never logged. User performance writes are
            // logged only with no mode service or in Edit, so in Live they apply unlogged. User
            // setup writes are always logged, and other kinds never are.
            bool writesLog = !isLiveOverride && WritesSession(resolvedIntent) && mutation switch
            {
                IPerformanceShowMutation => _mode is null || _mode.Value.CurrentMode == RalbenorMode.Edit,
                ISetupShowMutation => true,
                _ => false,
            };

            bool isShowMutation;
            ShowState? pendingState;
            var hasLogEntry = false;

            // The lock spans reading showBefore, applying the mutation and appending the entry, so
            // the recorded before-state is the state the mutation was applied to.
            lock (_dirtyLock)
            {
                var showBefore = _configStore.Current;
                // The store reports whether this counted as a show mutation, and only then is it
                // logged; it may also return a pending state to publish.
                isShowMutation = _configStore.ApplyMutation(mutation, reachesShow, out pendingState);

                if (isShowMutation && writesLog)
                {
                    // Program-targeted mutations record their own program and bank, and
                    // performance mutations record the active slot before the write. Everything
                    // else also captures the full show, fixture and stage state from before the
                    // write.
                    var sessionEntry = mutation switch
                    {
                        IProgramTargetedMutation targeted
                            => new SessionLogEntry(mutation, resolvedIntent, targeted.ProgramId, targeted.BankId),
                        IPerformanceShowMutation
                            => new SessionLogEntry(mutation, resolvedIntent,
                                showBefore.ActiveProgramId, showBefore.ActiveBankId),
                        _ => new SessionLogEntry(mutation, resolvedIntent,
                            showBefore.ActiveProgramId, showBefore.ActiveBankId,
                            ShowBefore: showBefore,
                            FixturesBefore: _fixtureStore?.Current,
                            StageBefore: StageBefore(showBefore)),
                    };

                    hasLogEntry = true;

                    // Writes with the same write key replace the earlier entry, so a drag is one entry.
                    object? writeKey = mutation is ILastWriteWins lww ? lww.WriteKey : null;

                    if (writeKey is not null)
                    {
                        // Performance writes are keyed per recorded program, so the same write key
                        // in programs A and B keeps two entries; all other writes share
                        // Guid.Empty.
                        var key = (mutation is IPerformanceShowMutation ? sessionEntry.ActiveProgramId : Guid.Empty, writeKey);

                        if (_logDifferenceTable.TryGetValue(key, out var existingNode))
                        {
                            // The earlier node is removed and the new entry is appended at the
                            // end. For example, writes W1(key k), X, W2(key k) leave the log as X,
                            // W2.
                            _sessionLog.Remove(existingNode);
                        }

                        _logDifferenceTable[key] = _sessionLog.AddLast(sessionEntry);
                    }
                    else
                    {
                        // Mutations without a write key are appended every time, so repeats give
                        // separate entries.
                        _sessionLog.AddLast(sessionEntry);
                    }
                }
            }

            if (pendingState is not null)
            {
                // Publishing happens after _dirtyLock is released, and whenever the store produced
                // a pending state, even for a mutation it did not count as a show mutation.
                _configStore.Publish(pendingState);
            }

            // Non-show mutations get no breadcrumb or events.
            if (!isShowMutation)
                return;

            Breadcrumbs.Drop("Config", mutation.GetType().Name, $"{mutation.Description} [{resolvedIntent}]");

            // Both streams fire for user writes whether or not a log entry was added.
            if (mutation is IWrittenAtOnceShowMutation writtenAtOnce && WritesSession(resolvedIntent))
            {
                _writtenAtOnce.OnNext(writtenAtOnce);
            }

            if (mutation is IPerformanceShowMutation performance && WritesSession(resolvedIntent))
            {
                _userPerformanceDispatched.OnNext(performance);
            }

            // LogChanged fires only when this call added a session entry.
            if (!hasLogEntry)
                return;

            _logChanged.OnNext(Unit.Default);
        }

        private bool ReachesShow(IShowMutation mutation)
        {
            // Without a mode service every show mutation is reported as reaching the show.
            if (_mode is null)
            {
                return true;
            }

            // With a mode service only setup, navigation, written-at-once and tick mutations
            // return true; any other performance mutation returns false.
            return mutation is ISetupShowMutation
                   || mutation is INavigationMutation
                   || mutation is IWrittenAtOnceShowMutation
                   || mutation is ITickMutation;
        }

        /// <summary>
        /// Reverts all working changes back to the committed state.
        /// </summary>
        public void RevertWorkingToCommitted()
        {
            lock (_dirtyLock)
            {
                // Net entries are retained before the log is cleared because RetainEntries reads
                // it. Performance entries are excluded, so a revert does not set the tracking
                // flag.
                RetainEntries(e => e.Mutation is not IPerformanceShowMutation);
                _sessionLog.Clear();
                _logDifferenceTable.Clear();
                // The store discards its working state under the same lock that cleared the log.
                _configStore.Discard();
            }

            _logChanged.OnNext(Unit.Default);
        }

        private IEnumerable<SessionLogEntry> NetEntries()
        {
            // Builds a fresh LogNet on every call.
            return NetEntries(ComputeLogNet());
        }

        private IEnumerable<SessionLogEntry> NetEntries(LogNet net)
        {
            // Performance entries are filtered by the LogNet; every other entry by StillChanges.
            return _sessionLog.Where(e => e.Mutation is IPerformanceShowMutation performance
                ? net.Survives(e.ActiveProgramId, performance)
                : StillChanges(e));
        }

        private LogNet ComputeLogNet()
        {
            // LiveIds is null without a fixture store, and the LogNet then admits every
            // performance entry.
            var net = new LogNet(LiveIds(), new Dictionary<Guid, IReadOnlySet<AttributeKey>>());

            if (_mode is null)
            {
                // Without a mode service no unchanged keys are computed, so every admitted
                // performance entry survives.
                return net;
            }

            // Only admitted performance entries are grouped by the program they were recorded
            // under.
            var groups = _sessionLog
                .Where(e => e.Mutation is IPerformanceShowMutation performance && net.Admits(e.ActiveProgramId, performance))
                .GroupBy(e => e.ActiveProgramId);

            foreach (var group in groups)
            {
                // NetEffect works out, per program, which touched keys end with the same value in
                // the current show as in the committed show.
                net.Unchanged[group.Key] = NetEffect.UnchangedKeys(group.Key,
                    group.Select(e => (IPerformanceShowMutation)e.Mutation),
                    _configStore.Committed, _configStore.Current, _fixtureStore);
            }

            return net;
        }

        public IReadOnlyCollection<Guid> DirtyPrograms()
        {
            lock (_dirtyLock)
            {
                // Distinct programs among the surviving performance entries; an entry recorded
                // with Guid.Empty counts as live and can appear here.
                return NetEntries()
                    .Where(e => e.Mutation is IPerformanceShowMutation)
                    .Select(e => e.ActiveProgramId)
                    .Distinct()
                    .ToList();
            }
        }

        public IReadOnlyDictionary<Guid, IReadOnlyCollection<AttributeKey>> TouchedByProgramSinceCheckpoint()
        {
            lock (_dirtyLock)
            {
                // A single LogNet serves both the entry filter and the key removal, so they agree.
                var net = ComputeLogNet();

                // Per program: the union of keys touched by surviving entries, minus unchanged
                // keys. For example, entries touching {a,b} and {b,c} with b unchanged give {a,c}.
                return NetEntries(net)
                    .Where(e => e.Mutation is IPerformanceShowMutation)
                    .GroupBy(e => e.ActiveProgramId)
                    .ToDictionary(
                        g => g.Key,
                        g => (IReadOnlyCollection<AttributeKey>)g
                            .SelectMany(e => ((IPerformanceShowMutation)e.Mutation).Touches)
                            .Where(key => net.UnchangedFor(g.Key)?.Contains(key) != true)
                            .ToHashSet());
            }
        }

        public void Commit(IReadOnlyCollection<Guid> programsToCommit)
        {
            ArgumentNullException.ThrowIfNull(programsToCommit);

            // Each program becomes one ChangeSelection with null as its second argument; duplicate
            // ids collapse in the set.
            var selections = new HashSet<ChangeSelection>(programsToCommit.Count);

            foreach (var programId in programsToCommit)
            {
                selections.Add(new ChangeSelection(programId, null));
            }

            // The cast picks the selection overload, which reuses this HashSet rather than copying
            // it.
            Commit((IReadOnlyCollection<ChangeSelection>)selections);
        }

        /// <summary>
        /// Replays the kept changes onto the committed show (and the live baseline) and promotes the
        /// result as the new edit session.
        /// </summary>
        public void Commit(IReadOnlyCollection<ChangeSelection> changesToKeep)
        {
            ArgumentNullException.ThrowIfNull(changesToKeep);

            var keep = changesToKeep as HashSet<ChangeSelection> ?? new HashSet<ChangeSelection>(changesToKeep);

            lock (_dirtyLock)
            {
                // The active bank and program are captured so the replay can restore them at the
                // end.
                var activeSlot = (BankId: _configStore.Current.ActiveBankId, ProgramId: _configStore.Current.ActiveProgramId);
                var committed = _configStore.Committed;
                var liveBaseline = _configStore.LiveBaseline;
                var liveIds = LiveIds();

                // The replay starts from the committed show, not from the current working state.
                var promoted = ReplayOnto(committed, activeSlot, keep, liveIds);
                // With no live baseline none is produced. When the baseline is the committed
                // instance itself, the promoted show is reused rather than replayed twice.
                ShowState? promotedBaseline = liveBaseline is null
                    ? null
                    : ReferenceEquals(liveBaseline, committed) ? promoted : ReplayOnto(liveBaseline, activeSlot, keep, liveIds);

                // Non-performance entries are retained, as are performance entries with a kept
                // part; the latter set the tracking flag rather than being stored.
                RetainEntries(e => e.Mutation is not IPerformanceShowMutation performance
                                   || SelectedPart(e.ActiveProgramId, performance, keep) is not null);
                _sessionLog.Clear();
                _logDifferenceTable.Clear();
                // Promotes the replayed show (and replayed baseline) as the new edit session under
                // the same lock.
                _configStore.PromoteEditSession(promoted, promotedBaseline);
            }

            _logChanged.OnNext(Unit.Default);
        }

        private ShowState ReplayOnto(ShowState baseline, (Guid BankId, Guid ProgramId) activeSlot, HashSet<ChangeSelection> keep, HashSet<Guid>? liveIds)
        {
            // Performance entries are applied to this running show in log order.
            var show = baseline;
            // Without a fixture store this is null and palette restoration is skipped.
            var fixtures = _fixtureStore?.GetAllFixtures();
            var palettesBefore = PalettesBeforeEachEntry(baseline.Palettes);
            // Starts at -1 and is advanced first on every entry, including skipped ones, so it
            // stays aligned with the palettes array.
            int index = -1;

            foreach (var entry in _sessionLog)
            {
                index++;

                // Patch and fixture entries are skipped here but still advance the index.
                if (entry.Mutation is not IShowMutation showMutation)
                {
                    continue;
                }

                if (showMutation is IReplayedSetupShowMutation replayed)
                {
                    // Replayable setup mutations are reapplied regardless of the selection or of
                    // which ids still exist.
                    show = replayed.Reapply(show);
                }
                else if (showMutation is not ISetupShowMutation && showMutation is IPerformanceShowMutation performance)
                {
                    // Only the part of the entry chosen in keep is applied; null drops the whole
                    // entry.
                    var kept = SelectedPart(entry.ActiveProgramId, performance, keep);

                    if (kept is null)
                    {
                        continue;
                    }

                    // Skipped when every target it touches has been removed.
                    if (liveIds is not null && TouchesOnlyRemovedTargets(kept, liveIds))
                    {
                        continue;
                    }

                    // Skipped when its program no longer exists; Guid.Empty counts as live.
                    if (liveIds is not null && !IsLive(liveIds, entry.ActiveProgramId))
                    {
                        continue;
                    }

                    // Each performance entry is applied with the bank and program it was recorded
                    // under active.
                    show = WithActiveSlot(show, entry.ActiveBankId, entry.ActiveProgramId);

                    if (fixtures is not null)
                    {
                        // Before each entry, the palettes are set back to what was in force at
                        // that point in the log.
                        show = PaletteLinks.WithReplayedPalettes(show, palettesBefore[index], baseline, fixtures);
                    }

                    show = kept.Apply(show);
                }
            }

            if (fixtures is not null)
            {
                // After the loop the palettes are set back to the baseline's own list.
                show = PaletteLinks.WithReplayedPalettes(show, baseline.Palettes, baseline, fixtures);
            }

            return WithActiveSlot(show, activeSlot.BankId, activeSlot.ProgramId);
        }

        // The palettes in force before each log entry, taken from the nearest later entry that captured its show.
        private IReadOnlyList<ImmutableListWithValueSemantics<PaletteState>> PalettesBeforeEachEntry(ImmutableListWithValueSemantics<PaletteState> current)
        {
            // Walks the log backwards. Each slot takes the palettes from the nearest entry at or
            // after it that captured ShowBefore; slots after the last capture get current. For
            // example, for [P0, S1 with palettes A, P2] the result is [A, A, current].
            var result = new ImmutableListWithValueSemantics<PaletteState>[_sessionLog.Count];
            var palettes = current;
            int index = result.Length;

            for (var node = _sessionLog.Last; node is not null; node = node.Previous)
            {
                if (node.Value.ShowBefore is { } before)
                {
                    palettes = before.Palettes;
                }

                result[--index] = palettes;
            }

            return result;
        }

        private ShowState WithActiveSlot(ShowState show, Guid bankId, Guid programId)
        {
            // An unchanged slot returns the same instance and skips WithAllFixtureStates.
            if (show.ActiveBankId == bankId && show.ActiveProgramId == programId)
            {
                return show;
            }

            return _configStore.WithAllFixtureStates(show with { ActiveBankId = bankId, ActiveProgramId = programId });
        }

        // Ids of every fixture, channel, program and canvas that currently exists; null without a fixture store.
        private HashSet<Guid>? LiveIds()
        {
            if (_fixtureStore is null)
            {
                return null;
            }

            // Built from the current fixtures and the current show's banks, so anything deleted
            // since a write is missing.
            var ids = new HashSet<Guid>();

            foreach (var fixture in _fixtureStore.Current.Fixtures.Values)
            {
                ids.Add(fixture.Id);

                foreach (var channel in fixture.Channels)
                {
                    ids.Add(channel.Id);
                }
            }

            foreach (var bank in _configStore.Current.Banks)
            {
                foreach (var program in bank.Programs)
                {
                    ids.Add(program.Id);

                    foreach (var canvas in program.CanvasStates)
                    {
                        ids.Add(canvas.Id);
                    }
                }
            }

            return ids;
        }

        private static bool IsLive(HashSet<Guid> liveIds, Guid id)
        {
            // Guid.Empty counts as live, so entries recorded with no program are never dropped by
            // this test.
            return id == Guid.Empty || liveIds.Contains(id);
        }

        // True when the mutation touches something and every touched target no longer exists.
        private static bool TouchesOnlyRemovedTargets(IPerformanceShowMutation mutation, HashSet<Guid> liveIds)
        {
            // A mutation that touches nothing returns false and is kept.
            bool touchesAny = false;

            foreach (var key in mutation.Touches)
            {
                touchesAny = true;

                // Any key without a fixture, on a palette, group or oscillator, or on an existing
                // fixture keeps the mutation; it returns false at the first such key.
                if (key.FixtureId == Guid.Empty
                    || key.Kind == AttributeKind.Palette
                    || key.Kind == AttributeKind.Group
                    || key.Kind == AttributeKind.Oscillator
                    || liveIds.Contains(key.FixtureId))
                {
                    return false;
                }
            }

            // Reached only when every touched key named a removed fixture.
            return touchesAny;
        }

        private static IPerformanceShowMutation? SelectedPart(Guid programId, IPerformanceShowMutation mutation, HashSet<ChangeSelection> keep)
        {
            // Item1 of the pair that Divide returns is the kept part.
            return ChangeSelection.Divide(keep, programId, mutation).Item1;
        }

        /// <summary>
        /// Checkpoint the current state and clear the session log.
        /// Called after Save to mark the current state as the new committed state.
        /// </summary>
        public void Checkpoint()
        {
            Checkpoint(complete: false);
        }

        private void Checkpoint(bool complete)
        {
            // The mode is read before taking the lock. Edit mode, or no mode service, captures the
            // live baseline; Live clears it.
            bool captureLiveBaseline = _mode is null || _mode.Value.CurrentMode == RalbenorMode.Edit;
            lock (_dirtyLock)
            {
                if (captureLiveBaseline)
                {
                    _configStore.CaptureLiveBaseline();
                }
                else
                {
                    _configStore.ClearLiveBaseline();
                }

                // A complete checkpoint resets baselines and drops tracked edits, while a plain
                // one folds net entries into tracked edits and keeps the baselines.
                if (complete)
                {
                    ResetEditTracking();
                }
                else
                {
                    RetainEntries(_ => true);
                }

                // The write-key table is cleared with the log so none of its nodes outlive it.
                _sessionLog.Clear();
                _logDifferenceTable.Clear();
            }

            _logChanged.OnNext(Unit.Default);
        }

        /// <summary>
        /// Marks the start of an edit session: captures the live baseline and clears the session log,
        /// keeping the net changes for comparison.
        /// </summary>
        public void BeginEditSession()
        {
            lock (_dirtyLock)
            {
                // Unlike Checkpoint, this captures the live baseline in any mode.
                _configStore.CaptureLiveBaseline();
                RetainEntries(_ => true);
                _sessionLog.Clear();
                _logDifferenceTable.Clear();
            }

            _logChanged.OnNext(Unit.Default);
        }

        /// <summary>
        /// Marks the end of the edit session.
        /// </summary>
        public void EndEditSession()
        {
            lock (_dirtyLock)
            {
                // Leaves the session log and tracked edits as they are and signals nothing.
                _configStore.EndEditSession();
            }
        }

        /// <summary>
        /// Dispatches without a stated intent are treated as hydration until the returned scope disposes.
        /// Reentrant — nested begins restore the outer intent on dispose; when the outermost scope
        /// disposes, dirty tracking restarts from the current state.
        /// </summary>
        public IDisposable BeginHydration(string reason)
        {
            // The reason is only stored on the scope.
            ArgumentNullException.ThrowIfNull(reason);

            // The previous value for this async flow is saved so nested scopes restore it.
            var savedIntent = _hydrationIntent.Value;
            _hydrationIntent.Value = IntentSource.Hydration;

            lock (_dirtyLock)
            {
                // Counts open scopes across all flows on this dispatcher; only the scope that
                // brings it back to zero checkpoints.
                _hydrationDepth++;
            }

            return new HydrationScope(this, reason, savedIntent);
        }

        public bool HasUnsavedChanges
        {
            get
            {
                lock (_dirtyLock)
                {
                    // Short-circuits in order: the tracking flag, tracked edits that still differ,
                    // then surviving log entries.
                    return _editTrackingShowChanges
                           || RetainedEntries().Any()
                           || NetEntries().Any();
                }
            }
        }

        /// <summary>
        /// The unsaved non-performance changes with the contributing mutation attached.
        /// </summary>
        public IReadOnlyList<LoggedChange> UnsavedSetupChanges()
        {
            lock (_dirtyLock)
            {
                // Tracked edits that still differ come first, then non-performance net entries
                // from the log, patch and fixture entries included, each with its captured
                // before-states.
                return RetainedEntries()
                    .Concat(NetEntries().Where(e => e.Mutation is not IPerformanceShowMutation))
                    .Select(e => new LoggedChange(e.Mutation, e.Intent, e.ActiveProgramId,
                        e.ShowBefore, e.FixturesBefore, e.StageBefore))
                    .ToList();
            }
        }

        /// <summary>
        /// Whether performance changes stand that are no longer in the session log.
        /// </summary>
        public bool HasUnsavedEditsOutsideTheLog
        {
            // Set when performance entries were folded into the flag during a log reset; cleared
            // only by ResetEditTracking.
            get { lock (_dirtyLock) { return _editTrackingShowChanges; } }
        }

        /// <summary>
        /// Structured summary of the net changes in the session log,
        /// organised by program and by kind (setup, patch, fixture).
        /// </summary>
        public ChangeSummary GetChangeSummary()
        {
            lock (_dirtyLock)
            {
                var byProgram = new Dictionary<Guid, List<LoggedChange>>();
                var setupChanges = new List<LoggedChange>();
                var patchChanges = new List<LoggedChange>();
                var fixtureChanges = new List<LoggedChange>();
                // Only the current log is summarised; tracked edits carried over from earlier
                // resets are not included.
                var net = ComputeLogNet();

                foreach (var e in NetEntries(net))
                {
                    // Before-states are left null in the summary.
                    var loggedChange = new LoggedChange(e.Mutation, e.Intent, e.ActiveProgramId, null, null, null);

                    // Cases are checked in order, so a mutation of several kinds lands in the
                    // first that matches, and any other kind is left out.
                    switch (e.Mutation)
                    {
                        case IPerformanceShowMutation:
                            if (!byProgram.TryGetValue(e.ActiveProgramId, out var programChanges))
                            {
                                programChanges = new List<LoggedChange>();
                                byProgram[e.ActiveProgramId] = programChanges;
                            }
                            programChanges.Add(loggedChange);
                            break;

                        case ISetupShowMutation:
                            setupChanges.Add(loggedChange);
                            break;

                        case IDevicePatchMutation:
                            patchChanges.Add(loggedChange);
                            break;

                        case IFixtureMutation:
                            fixtureChanges.Add(loggedChange);
                            break;
                    }
                }

                // Each program group carries its unchanged keys, or null when it has none.
                var programGroups = byProgram
                    .Select(kvp => new ProgramChangeGroup(kvp.Key, kvp.Value, net.UnchangedFor(kvp.Key)))
                    .ToList();

                return new ChangeSummary(programGroups, setupChanges, patchChanges, fixtureChanges);
            }
        }

        /// <summary>
        /// Clears dirty tracking after a save operation.
        /// </summary>
        public void ClearDirtyTracking()
        {
            lock (_dirtyLock)
            {
                // Resets baselines and drops tracked edits and the flag, unlike Checkpoint, and
                // does not touch the live baseline.
                ResetEditTracking();
                _sessionLog.Clear();
                _logDifferenceTable.Clear();
            }

            _logChanged.OnNext(Unit.Default);
        }

        /// <summary>
        /// Number of entries currently in the session log.
        /// </summary>
        internal int DirtyStreamCountForTest
        {
            get
            {
                lock (_dirtyLock)
                {
                    // The raw entry count, including entries the net view would drop.
                    return _sessionLog.Count;
                }
            }
        }

        // The staging before a change, when it differs from the show's own layout.
        private VisualiserLayout? StageBefore(ShowState before)
        {
            // The 3-D visualiser is out of the build.
            return null;
        }

        /// <summary>
        /// Applies a device-patch mutation.
        /// </summary>
        public void Dispatch(IDevicePatchMutation mutation, IntentSource? intent = null)
        {
            // Device-patch mutations skip the Live routing and last-write-wins handling of show
            // dispatch.
            ArgumentNullException.ThrowIfNull(mutation);

            if (_patchStore is null)
            {
                throw new InvalidOperationException(
                    "Dispatch(IDevicePatchMutation) requires a DevicePatchStore. " +
                    "This MutationDispatcher was constructed with the ShowMutation-only test ctor; " +
                    "use the two-arg or three-arg ctor that takes a DevicePatchStore.");
            }

            var resolvedIntent = ResolveIntent(intent);

            // Refused Live writes return before the patch store is touched.
            if (RefuseStaleLive(mutation, resolvedIntent)) return;

            // Before-states are captured before Mutate so the entry records the prior show and
            // fixtures.
            var showsBefore = _configStore.Current;
            var fixturesBefore = _fixtureStore?.Current;

            // markClean is false; a false result means nothing changed, so nothing is logged or
            // signalled.
            if (!_patchStore.Mutate(mutation, markClean: false))
            {
                return;
            }

            Breadcrumbs.Drop("Config", mutation.GetType().Name, $"{mutation.Description} [{resolvedIntent}]");

            // Non-user and runtime-only mutations are applied but not logged.
            if (!WritesSession(resolvedIntent) || mutation is IRuntimeOnlyMutation)
            {
                return;
            }

            // Patch entries carry no program or bank and have no write key, so every write appends
            // a new entry.
            var sessionEntry = new SessionLogEntry(mutation, resolvedIntent, Guid.Empty, Guid.Empty, showsBefore, fixturesBefore);

            lock (_dirtyLock)
            {
                // Only the append is under the lock; the patch store was mutated outside it.
                _sessionLog.AddLast(sessionEntry);
            }

            _logChanged.OnNext(Unit.Default);
        }

        /// <summary>
        /// Applies a fixture mutation through the standard typed-mutation surface.
        /// </summary>
        public void Dispatch(IFixtureMutation mutation, IntentSource? intent = null)
        {
            // Unlike show dispatch, this gets no Live routing or last-write-wins handling.
            ArgumentNullException.ThrowIfNull(mutation);

            if (_fixtureStore is null)
            {
                throw new InvalidOperationException(
                    "Dispatch(IFixtureMutation) requires a FixtureStore. " +
                    "This MutationDispatcher was constructed with a test ctor that did not wire one — " +
                    "use the three-arg or four-arg ctor.");
            }

            var resolvedIntent = ResolveIntent(intent);

            if (RefuseStaleLive(mutation, resolvedIntent)) return;

            var showsBefore = _configStore.Current;
            var fixturesBefore = _fixtureStore.Current;

            // commit is false; a false result ends the dispatch after the breadcrumb.
            bool wasApplied = _fixtureStore.ExecuteMutation(mutation, commit: false);
            // The breadcrumb is dropped even when the mutation was not applied.
            Breadcrumbs.Drop("Show", "Dispatcher.Fixture.Applied", $"{mutation.GetType().Name} emitted={wasApplied} intent={resolvedIntent} thr={Thread.CurrentThread.ManagedThreadId}");

            if (!wasApplied)
            {
                return;
            }

            // Non-user writes are applied but not logged.
            if (!WritesSession(resolvedIntent))
            {
                return;
            }

            // Fixture entries carry no program and are always appended, never replaced.
            var sessionEntry = new SessionLogEntry(mutation, resolvedIntent, Guid.Empty, Guid.Empty, showsBefore, fixturesBefore);

            lock (_dirtyLock)
            {
                _sessionLog.AddLast(sessionEntry);
            }

            _logChanged.OnNext(Unit.Default);
        }

        /// <summary>
        /// Applies each group in <paramref name="bundle"/> under a single intent,
        /// then returns the bundle's inverse, built from the states captured before this call.
        /// </summary>
        public IMutationBundle Dispatch(IMutationBundle bundle, IntentSource? intent = null)
        {
            // Every member is dispatched with the same resolved intent, so an ambient hydration
            // intent covers the whole bundle.
            ArgumentNullException.ThrowIfNull(bundle);

            var resolvedIntent = ResolveIntent(intent);

            // If any member would be refused, the whole bundle is dropped before anything is
            // applied and an inverse with three null states is returned.
            if (bundle.ShowMutations.Cast<object>()
                .Concat(bundle.PatchMutations).Concat(bundle.FixtureMutations)
                .Any(m => RefuseStaleLive(m, resolvedIntent))) return new RestoreStatesBundle(null, null, null);

            Breadcrumbs.Drop("Config", "Dispatcher.Bundle.Begin", $"{bundle.Description} order={bundle.DispatchOrder} intent={resolvedIntent} thr={Thread.CurrentThread.ManagedThreadId}");

            // States are captured before any member applies so the inverse can restore them.
            var inverseStates = new BundleStateContext(
                _configStore.Trees,
                _patchStore?.Current,
                _fixtureStore?.Current);

            // ShowFirst runs show, patch, then fixture mutations; any other order runs fixture,
            // patch, then show.
            if (bundle.DispatchOrder == BundleDispatchOrder.ShowFirst)
            {
                foreach (var showMutation in bundle.ShowMutations)
                {
                    // Each member goes through its own Dispatch, so logging, Live routing and
                    // refusal apply to it individually.
                    Dispatch(showMutation, resolvedIntent);
                }

                foreach (var patchMutation in bundle.PatchMutations)
                {
                    Dispatch(patchMutation, resolvedIntent);
                }

                foreach (var fixtureMutation in bundle.FixtureMutations)
                {
                    Dispatch(fixtureMutation, resolvedIntent);
                }
            }
            else
            {
                foreach (var fixtureMutation in bundle.FixtureMutations)
                {
                    Dispatch(fixtureMutation, resolvedIntent);
                }

                foreach (var patchMutation in bundle.PatchMutations)
                {
                    Dispatch(patchMutation, resolvedIntent);
                }

                foreach (var showMutation in bundle.ShowMutations)
                {
                    Dispatch(showMutation, resolvedIntent);
                }
            }

            Breadcrumbs.Drop("Config", "Dispatcher.Bundle.End", bundle.Description);
            // The inverse is built by the bundle from the states captured before dispatch.
            return bundle.Inverse(inverseStates);
        }

        /// <summary>
        /// The net view of the performance entries: which ids still exist, and per program the
        /// attribute keys whose values ended up unchanged.
        /// </summary>
        private sealed record LogNet(HashSet<Guid>? LiveIds, Dictionary<Guid, IReadOnlySet<AttributeKey>> Unchanged)
        {
            public bool Admits(Guid programId, IPerformanceShowMutation mutation)
            {
                // With no id set everything is admitted; otherwise the program must exist and not
                // every touched target may be removed.
                return LiveIds is null || (IsLive(LiveIds, programId) && !TouchesOnlyRemovedTargets(mutation, LiveIds));
            }

            public bool Survives(Guid programId, IPerformanceShowMutation mutation)
            {
                if (!Admits(programId, mutation))
                {
                    return false;
                }

                // A program with no unchanged keys keeps every admitted entry.
                if (!Unchanged.TryGetValue(programId, out var unchanged) || unchanged.Count == 0)
                {
                    return true;
                }

                bool touchesAny = false;

                // Survives if it touches any key that did change. For example, with {a} unchanged,
                // touching {a} drops it while touching {a,b} keeps it.
                foreach (var key in mutation.Touches)
                {
                    touchesAny = true;

                    if (!unchanged.Contains(key))
                    {
                        return true;
                    }
                }

                // A mutation that touches no keys survives.
                return !touchesAny;
            }

            public IReadOnlySet<AttributeKey>? UnchangedFor(Guid programId)
            {
                // An empty set is reported as null, so callers test only for null.
                if (!Unchanged.TryGetValue(programId, out var unchanged) || unchanged.Count <= 0)
                {
                    return null;
                }

                return unchanged;
            }
        }

        private sealed class HydrationScope : IDisposable
        {
            private readonly MutationDispatcher _owner;
            private readonly string _reason;
            private readonly IntentSource? _savedIntent;
            private int _disposed;

            internal HydrationScope(MutationDispatcher owner, string reason, IntentSource? savedIntent)
            {
                _owner = owner;
                _reason = reason;
                _savedIntent = savedIntent;
            }

            public void Dispose()
            {
                // The exchange makes a second Dispose a no-op, so the depth is decremented once.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                // Restores the intent saved when this scope began, which undoes nesting in reverse
                // order.
                _hydrationIntent.Value = _savedIntent;

                bool outermost;
                lock (_owner._dirtyLock)
                {
                    // Decremented under the dispatcher's lock, matching the increment in
                    // BeginHydration.
                    outermost = --_owner._hydrationDepth == 0;
                }

                if (outermost)
                {
                    // The outermost scope runs a complete checkpoint, so the hydrated state
                    // becomes the new clean baseline with an empty log.
                    _owner.Checkpoint(complete: true);
                }
            }
        }

        /// <summary>
        /// Session-log entry: the mutation, its resolved intent, and the active program and bank
        /// at dispatch time.
        /// </summary>
        private readonly record struct SessionLogEntry(
            object Mutation,
            IntentSource Intent,
            Guid ActiveProgramId,
            Guid ActiveBankId,
            // Show state before this change was applied.
            ShowState? ShowBefore = null,
            // Fixture store state before this change was applied.
            FixtureStoreState? FixturesBefore = null,
            // Staging layout before this change, when it differs from the show's own.
            VisualiserLayout? StageBefore = null);
    }
}
