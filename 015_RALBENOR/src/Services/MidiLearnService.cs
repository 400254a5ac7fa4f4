using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Services;

/// <summary>
///     Captures incoming MIDI messages and applies them as mappings to the armed learn targets
///     (executor, fixture group, etc.).
/// </summary>
public sealed class MidiLearnService : IMidiLearnService, IShowSessionParticipant, IDisposable
{
    private readonly IConfigurationStore configStore;
    private readonly IMutationDispatcher dispatcher;
    private readonly IUndoableDispatch? undoable;
    private readonly IGlobalAutomationService globalAutomationService;
    private readonly IProgrammerState? programmerState;
    private readonly List<LearnTarget> learnTargets = [];
    private readonly BehaviorSubject<bool> isLearningSubject = new(false);
    private readonly Subject<Unit> midiMappingCapturedSubject = new();
    private readonly Lock subjectsLock = new();
    private const int LearnDebounceMs = 100;
    private long lastCapturedMidiEventTicks;
    private bool disposed;

    public MidiLearnService(
        IConfigurationStore configStore,
        IMutationDispatcher dispatcher,
        IGlobalAutomationService globalAutomationService,
        IProgrammerState? programmerState = null,
        IUndoableDispatch? undoable = null)
    {
        ArgumentNullException.ThrowIfNull(configStore);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(globalAutomationService);
        this.configStore = configStore;
        this.dispatcher = dispatcher;
        this.globalAutomationService = globalAutomationService;
        this.programmerState = programmerState;
        this.undoable = undoable;
    }

    public IObservable<bool> IsLearningChanged => isLearningSubject.AsObservable();

    public IObservable<Unit> MidiMappingCaptured => midiMappingCapturedSubject.AsObservable();

    public bool IsLearning => isLearningSubject.Value;

    public IReadOnlyList<LearnTarget> TargetsInLearnMode
    {
        get
        {
            using (subjectsLock.EnterScope())
            {
                // Returns a copy so callers can enumerate without holding the lock while the list
                // is mutated.
                return [.. this.learnTargets];
            }
        }
    }

    /// <summary>
    ///     True if at least one currently-armed target supports clearing a channel/CC binding from the Learn
    ///     surface -- executors, fixture groups and similar kinds. Used to enable the panel-level Clear button.
    /// </summary>
    public bool HasArmedClearableTargets
    {
        get
        {
            // Locks the same Lock object as the EnterScope blocks elsewhere, so it is excluded
            // against them.
            lock (subjectsLock)
            {
                return learnTargets.Any(IsClearable);
            }
        }
    }

    private static bool IsClearable(LearnTarget target) =>
        target.Kind is AutomatableKind.Program or AutomatableKind.Group
            or AutomatableKind.AttributeRange or AutomatableKind.Fader;

    public void BeginLearn(IEnumerable<LearnTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);

        using (subjectsLock.EnterScope())
        {
            learnTargets.Clear();
            learnTargets.AddRange(targets);
            // An empty sequence both disarms everything and reports not learning.
            var anyLearning = learnTargets.Count > 0;
            isLearningSubject.OnNext(anyLearning);
        }
    }

    public ShowSessionPhase Phase => ShowSessionPhase.DataProjections;

    public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
    {
        // Learn state is transient: a new show must not inherit the previous show's armed target or
        // half-completed learn. Reuse the existing teardown.
        CancelLearn();
    }

    public void CancelLearn()
    {
        using (subjectsLock.EnterScope())
        {
            learnTargets.Clear();
            isLearningSubject.OnNext(false);
        }
    }

    /// <summary>
    ///     Clears all bound controls (channel and CC mappings) for every target currently in learn mode,
    ///     but only if the armed target has potential mappings — executors or fixture groups. Other kinds
    ///     no-op so the Learn view's panel-wide Clear button is harmless if pressed elsewhere. Returns
    ///     true if any mapping was removed.
    /// </summary>
    public bool ClearArmedMappings()
    {
        LearnTarget[] armed;
        using (subjectsLock.EnterScope())
        {
            armed = [.. learnTargets.Where(IsClearable)];

            if (armed.Length == 0)
            {
                return false;
            }

            // Clearable targets are disarmed before their mappings are removed; non-clearable
            // targets stay armed and keep learning on.
            learnTargets.RemoveAll(IsClearable);
            isLearningSubject.OnNext(learnTargets.Count > 0);
        }

        var any = false;
        foreach (var target in armed.Where(static t => t.Scope == AutomationScope.Global))
        {
            if (globalAutomationService.FindMappingByTargetId(target.Id) != null)
            {
                globalAutomationService.RemoveMapping(target.Id);
                any = true;
            }
        }

        var userSurfaceTargets = armed.Where(static t =>
            t.Scope != AutomationScope.Global).ToArray();
        if (userSurfaceTargets.Length > 0)
        {
            var snapshot = configStore.Current;
            MidiMapEditBundle
                .Remove([], userSurfaceTargets.Select(static t => t.Id).ToArray())
                .SendAsUndoable(undoable, dispatcher);
            // Whether the dispatched removal changed anything is judged by the store publishing a
            // new Current instance; the same reference means nothing was removed.
            any |= !ReferenceEquals(configStore.Current, snapshot);
        }

        // Fires even when no mapping existed, so listeners refresh after any Clear that had
        // clearable targets armed.
        midiMappingCapturedSubject.OnNext(Unit.Default);
        return any;
    }

    public void CaptureMidiEvent(MidiEventRalbenor midiEvent)
    {
        // Controllers can fire CC messages back-to-back during a fader move. Without this guard the
        // first event consumes the learn target and the second one (with a different channel/control
        // value) immediately rebinds it, so the user ends up with only the LAST channel mapped.
        var now = Environment.TickCount64;
        // The debounce is checked before the lock and before confirming anything is armed, so an
        // event that arrives within 100 ms of the last capture is dropped even if new targets were
        // armed in between.
        if (now - lastCapturedMidiEventTicks < LearnDebounceMs)
        {
            return;
        }

        LearnTarget[] targets;
        MidiMappingData mappingData;

        using (subjectsLock.EnterScope())
        {
            if (learnTargets.Count == 0)
            {
                return;
            }

            // The timestamp is stamped only when an event actually consumes targets, so stray MIDI
            // while nothing is armed never extends the debounce window.
            lastCapturedMidiEventTicks = now;
            // Targets are copied and the list is cleared inside the lock, so one event consumes
            // the whole armed set and a concurrent capture sees it empty.
            targets = learnTargets.ToArray();
            learnTargets.Clear();
            isLearningSubject.OnNext(false);
        }

        // Specific MIDI messages
        mappingData = new MidiMappingData(midiEvent.Type, midiEvent.Channel, midiEvent.Id);

        // Apply MIDI mapping
        foreach (var target in targets.Where(static t => t.Scope == AutomationScope.Global).ToArray())
        {
            var mapping = new AutomationMapping
            {
                TargetId = target.Id,
                TargetKind = target.Kind,
                TargetName = target.Name,
                TargetPath = target.Path,
                SourceType = AutomationSourceType.Midi,
                Midi = mappingData
            };

            globalAutomationService.SetMapping(mapping);
        }

        LearnTarget[] userMappables =
        [
            .. targets.Where(static t => t.Scope != AutomationScope.Global)
        ];
        ShowState show = configStore.Current;
        LearnTarget[] visibleForBind =
        [
            .. userMappables.Where(t =>
                t.Scope == AutomationScope.Fader &&
                !MapBlock.For(show, programmerState, t.Id, LiveAutomationKind.Midi).IsBlocked)
        ];
        // Everything else that is neither real-time nor fixture scope is passed to Bind
        // separately, without the block check.
        LearnTarget[] bindChecks = [.. userMappables.Where(static t => t.Scope != AutomationScope.Fader)];

        // No mutation is dispatched when nothing is left to bind, but MidiMappingCaptured still
        // fires below.
        if (bindChecks.Length > 0 || visibleForBind.Length > 0)
        {
            MidiMapEditBundle
                .Bind(visibleForBind, bindChecks, mappingData)
                .SendAsUndoable(undoable, dispatcher);
        }

        midiMappingCapturedSubject.OnNext(Unit.Default);
    }


    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;

        // Dispose subjects
        isLearningSubject.Dispose();
        midiMappingCapturedSubject.Dispose();
    }
}
