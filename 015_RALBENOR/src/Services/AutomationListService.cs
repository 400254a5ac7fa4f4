using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using RALBENOR.Audio;
using RALBENOR.Commands.Core;
using RALBENOR.Commands.Mutations;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Utils;
using RALBENOR.ViewModels;
using ReactiveUI;
namespace RALBENOR.Services;

/// <summary>
/// Default <see cref="IAutomationListService"/> implementation. Holds the
/// three cached entry collections (MIDI / Audio / VST), subscribes to
/// show-state and global-automation change signals, and turns them into
/// <see cref="AutomationEntry"/> rows.
/// </summary>
/// <remarks>
/// Other components (the show tree, the track-pane timeline panel, dialogs)
/// parameterise against the per-type properties rather than walking the show
/// state themselves; the per-type caches are the single source of truth.
/// IDs are deterministic (taken from existing model fields).
/// </remarks>
public sealed class AutomationListService : IAutomationListService, IDisposable
{
    // Receiving-hold (3 s): a mapped address stays shown as "receiving" for
    // this long after its last MIDI message, smoothing per-tick flicker.
    public static readonly TimeSpan ReceivingHold = TimeSpan.FromSeconds(3);

    private readonly IScheduler timeScheduler;
    private readonly IConfigurationStore store;
    private readonly IMutationDispatcher mutationDispatcher;
    private readonly IFixturePresenterCache presenters;
    private readonly IVstLearnService vstLearn;
    private readonly IGlobalAutomationService globalAutomation;
    private readonly Func<AudioConfig?> audioConfig;
    private readonly Func<string, string> localize;
    private readonly CompositeDisposable subscriptions = new();
    private readonly IUndoableDispatch undoableDispatch;
    private readonly ICommandManager commandManager;
    private bool disposed;

    private readonly ReadOnlyObservableCollection<IAutomationEntry> midiMappings;
    private readonly ReadOnlyObservableCollection<IAutomationEntry> audioMappings;
    private readonly ReadOnlyObservableCollection<IAutomationEntry> vstMappings;
    private readonly ObservableCollection<IAutomationEntry> selectedEntries = [];
    private readonly ObservableCollection<IAutomationEntry> selectedMidiEntries = [];
    private readonly ObservableCollection<IAutomationEntry> selectedAudioEntries = [];
    private readonly ObservableCollection<IAutomationEntry> selectedVstEntries = [];
    private readonly ObservableCollection<IAutomationEntry> midiEntries = [];
    private readonly ObservableCollection<IAutomationEntry> audioEntries = [];
    private readonly ObservableCollection<IAutomationEntry> vstEntries = [];
    private readonly ConcurrentDictionary<MidiAddress, DateTimeOffset> lastReceivedAt = new();
    private readonly ConcurrentDictionary<MidiAddress, byte> pendingHolds = new();
    private readonly HashSet<MidiAddress> receivingAddresses = [];

    public AutomationListService(
        IConfigurationStore configStore,
        IMutationDispatcher dispatcher,
        IGlobalAutomationService? globalAutomationService = null,
        Func<AudioConfig?>? audioConfigProvider = null,
        IFixturePresenterCache? presenterCache = null,
        IRalbenorSchedulers? schedulers = null,
        ILocalizationViewModel? localization = null,
        IObservable<RALBENOR.Data.MidiEventRalbenor>? midiMessages = null,
        IVstLearnService? vstLearnService = null,
        IUndoableDispatch? undoable = null,
        ICommandManager? commands = null)
    {
        this.vstLearn = vstLearnService;
        this.undoableDispatch = undoable;
        this.commandManager = commands;
        // A test (or any caller without DI) may omit the localisation service; an
        // identity pass-through then yields the canonical key names back.
        localize = localization is { } ? localization.FindLocalizedStringOrReturnTheKey : static key => key;
        // Without injected schedulers, the system clock drives the throttles and hold timers.
        timeScheduler = (schedulers ?? new RalbenorSchedulers(TimeProvider.System)).Time;
        // Validation runs after the first fields are assigned. A null store or dispatcher still
        // throws before anything is subscribed.
        ArgumentNullException.ThrowIfNull(configStore);
        ArgumentNullException.ThrowIfNull(dispatcher);

        store = configStore;
        mutationDispatcher = dispatcher;
        globalAutomation = globalAutomationService;
        audioConfig = audioConfigProvider;
        presenters = presenterCache;

        midiMappings = new ReadOnlyObservableCollection<IAutomationEntry>(midiEntries);
        audioMappings = new ReadOnlyObservableCollection<IAutomationEntry>(audioEntries);
        vstMappings = new ReadOnlyObservableCollection<IAutomationEntry>(vstEntries);

        // Both sources are throttled by 50 ms, so a burst of state changes causes one rebuild, run
        // on the main thread because the rebuild mutates bound collections.
        IDisposable stateSub = store.StateChanged
            .Throttle(TimeSpan.FromMilliseconds(50), timeScheduler)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnStateChanged);
        subscriptions.Add(stateSub);

        if (globalAutomation is not null)
        {
            IDisposable global = globalAutomation.MappingsChanged
                .Throttle(TimeSpan.FromMilliseconds(50), timeScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnGlobalMappingsChanged);
            subscriptions.Add(global);
        }

        if (midiMessages is not null)
        {
            subscriptions.Add(midiMessages.Subscribe(OnLiveMidi));
        }

        // The initial fill runs synchronously so the lists are populated before the first
        // throttled signal arrives.
        RebuildAll();
    }

    public ReadOnlyObservableCollection<IAutomationEntry> MidiMappings => midiMappings;
    public ReadOnlyObservableCollection<IAutomationEntry> AudioMappings => audioMappings;
    public ReadOnlyObservableCollection<IAutomationEntry> VstMappings => vstMappings;
    public ObservableCollection<IAutomationEntry> SelectedEntries => selectedEntries;
    public ObservableCollection<IAutomationEntry> SelectedMidiEntries => selectedMidiEntries;
    public ObservableCollection<IAutomationEntry> SelectedAudioEntries => selectedAudioEntries;
    public ObservableCollection<IAutomationEntry> SelectedVstEntries => selectedVstEntries;

    private void RebuildAll()
    {
        ShowState state = this.store.Current;
        BuildMidi(state);
        BuildAudio(state);
        BuildVst(state);
    }

    private void BuildMidi(ShowState state)
    {
        List<IAutomationEntry> midi = [];

        if (globalAutomation is not null)
        {
            foreach (AutomationMapping mapping in globalAutomation.Mappings.Where(m => m.SourceType == AutomationSourceType.Midi))
            {
                midi.Add(new AutomationEntry
                {
                    TargetId = mapping.TargetId,
                    Name = mapping.TargetName,
                    Path = mapping.TargetPath,
                    Kind = mapping.TargetKind,
                    SourceType = AutomationSourceType.Midi,
                    Details = mapping.Midi is not null ? FormatMidiDetails(mapping.Midi.EventType, mapping.Midi.Channel, mapping.Midi.Id) : string.Empty,
                    Midi = mapping.Midi is null
                        ? null
                        : MidiAddress.Of(mapping.Midi.EventType, mapping.Midi.Channel, mapping.Midi.Id)
                });
            }
        }

        (string bankPath, string programPathPrefix) = BankAndProgramPaths(state);

        // Legacy per-fader automations.
        foreach (FaderState fader in state.ActiveFaders)
        {
            // The live-change binding, when present, takes over
            // automation — so the Automations list shows the bind's control
            // (flagged "live change") rather than the superseded fader binding.
            MidiMappingData? effectiveMidi = EffectiveFaderBinding.EffectiveMidi(fader, state.LiveAutomation);
            // Faders whose effective binding is null, whether from the fader or a live-change
            // bind, get no MIDI row.
            if (effectiveMidi is null)
            {
                continue;
            }

            (string name, string path) = FaderNameAndPath(fader);
            midi.Add(new AutomationEntry
            {
                TargetId = fader.Id,
                Name = name,
                Path = path,
                Kind = AutomatableKind.Fader,
                SourceType = AutomationSourceType.Midi,
                Details = FormatMidiDetails(effectiveMidi.EventType, effectiveMidi.Channel, effectiveMidi.Id),
                Midi = MidiAddress.Of(
                    effectiveMidi.EventType,
                    effectiveMidi.Channel,
                    effectiveMidi.Id),
                IsLiveChange = state.LiveAutomation.TryGetBind(fader.Id, LiveAutomationKind.Midi, out _),
            });
        }

        // Synthesized automatables: bank level, program volume, mute, MIDI trigger.
        foreach (AutomationMapping mapping in state.ShowAutomations.Where(m => m.SourceType == AutomationSourceType.Midi))
        {
            midi.Add(new AutomationEntry
            {
                TargetId = mapping.TargetId,
                Name = mapping.TargetName,
                Path = mapping.TargetPath,
                Kind = mapping.TargetKind,
                SourceType = AutomationSourceType.Midi,
                Details = mapping.Midi is not null ? FormatMidiDetails(mapping.Midi.EventType, mapping.Midi.Channel, mapping.Midi.Id) : string.Empty,
                Midi = mapping.Midi is null
                    ? null
                    : MidiAddress.Of(mapping.Midi.EventType, mapping.Midi.Channel, mapping.Midi.Id)
            });
        }

        foreach (AutomationMapping mapping in state.ActiveProgram?.ProgramAutomations.Where(m => m.SourceType == AutomationSourceType.Midi) ?? [])
        {
            midi.Add(new AutomationEntry
            {
                TargetId = mapping.TargetId,
                Name = mapping.TargetName,
                Path = mapping.TargetPath,
                Kind = mapping.TargetKind,
                SourceType = AutomationSourceType.Midi,
                Details = mapping.Midi is not null ? FormatMidiDetails(mapping.Midi.EventType, mapping.Midi.Channel, mapping.Midi.Id) : string.Empty,
                Midi = mapping.Midi is null
                    ? null
                    : MidiAddress.Of(mapping.Midi.EventType, mapping.Midi.Channel, mapping.Midi.Id)
            });
        }

        // Programs MIDI-trigger inside the active Bank — listed alongside the
        // other Midi entries so the "Received by" picker can offer them as
        // mapping targets directly. Gated on a configured MIDI event type.
        if (state.ActiveBank is { } bank)
        {
            for (int i = 0; i < bank.Programs.Count; i++)
            {
                ProgramState program = bank.Programs[i];
                // Programs whose event type is NONE have no MIDI trigger and are left out.
                if (program.MidiEventType != RALBENOR.Data.MidiEventType.NONE)
                {
                    midi.Add(new AutomationEntry
                    {
                        TargetId = RALBENOR.Utils.ProgramTriggerMapping.IdFor(program.Name, bank.Name),
                        Name = program.Name,
                        Path = $"{bankPath}/{localize("Programs")}",
                        Kind = AutomatableKind.Program,
                        SourceType = AutomationSourceType.Midi,
                        Details = FormatMidiDetails(program.MidiEventType, program.MidiEventChannel, program.MidiEventId),
                        Midi = MidiAddress.Of(program.MidiEventType, program.MidiEventChannel, program.MidiEventId)
                    });
                }
            }
        }

        // Rebuilding replaces every row object. Rows keep the receiving highlight only through the
        // reapply below, which reads receivingAddresses, the set SetReceiving keeps in step.
        midiEntries.Clear();
        foreach (IAutomationEntry entry in midi)
        {
            // Transient receiving flag: reapply for rows whose
            // address is live after a per-type rebuild.
            if (entry is AutomationEntry { Midi: MidiAddress addr } row && receivingAddresses.Contains(addr))
            {
                row.IsReceiving = true;
            }

            midiEntries.Add(entry);
        }
    }

    private void BuildAudio(ShowState state)
    {
        List<IAutomationEntry> audio = [];
        (string _, string programPathPrefix) = BankAndProgramPaths(state);

        // Legacy per-fader Audio automations (FaderId-keyed). Live-change
        // supersedes the fader binding when present.
        foreach (FaderState fader in state.ActiveFaders)
        {
            global::RALBENOR.Data.Models.State.AudioBindingPayload? effectiveAudio =
                EffectiveFaderBinding.EffectiveAudio(fader, state.LiveAutomation);
            // A null effective binding means the fader has no audio automation, so it is skipped.
            if (effectiveAudio is not { } a)
            {
                continue;
            }
            int level = a.SoundLevel;
            int bandIndex = a.SoundBandIndex;
            (string name, string path) = FaderNameAndPath(fader);
            audio.Add(new AutomationEntry
            {
                TargetId = fader.Id,
                Name = name,
                Path = path,
                Kind = AutomatableKind.Fader,
                SourceType = AutomationSourceType.Audio,
                Details = FormatAudioDetails(bandIndex, level),
                IsLiveChange = state.LiveAutomation.TryGetBind(fader.Id, LiveAutomationKind.Audio, out _),
            });
        }

        audioEntries.Clear();
        foreach (IAutomationEntry entry in audio)
        {
            audioEntries.Add(entry);
        }
    }

    private void BuildVst(ShowState state)
    {
        List<IAutomationEntry> vst = [];
        (string _, string programPathPrefix) = BankAndProgramPaths(state);

        // Legacy per-fader VST automations (FaderId-keyed).
        // Live-change supersedes the fader binding when present.
        foreach (FaderState fader in state.ActiveFaders)
        {
            ushort effectiveVstId = EffectiveFaderBinding.EffectiveVstId(fader, state.LiveAutomation);
            // A parameter id of 0 means the fader has no VST binding, so no row is listed.
            if (effectiveVstId == 0)
            {
                continue;
            }
            int parameterId = effectiveVstId;
            (string name, string path) = FaderNameAndPath(fader);
            vst.Add(new AutomationEntry
            {
                TargetId = fader.Id,
                Name = name,
                Path = path,
                Kind = AutomatableKind.Fader,
                SourceType = AutomationSourceType.Vst,
                Details = AutomationText.Vst(parameterId, localize),
                IsLiveChange = state.LiveAutomation.TryGetBind(fader.Id, LiveAutomationKind.Vst, out _),
            });
        }

        // Program-level.
        foreach (AutomationMapping mapping in state.ActiveProgram?.ProgramAutomations.Where(m => m.SourceType == AutomationSourceType.Vst) ?? [])
        {
            string details = mapping.Vst is not null ? AutomationText.Vst(mapping.Vst.ParameterId, localize) : string.Empty;

            vst.Add(new AutomationEntry
            {
                TargetId = mapping.TargetId,
                Name = mapping.TargetName,
                Path = mapping.TargetPath,
                Kind = mapping.TargetKind,
                SourceType = AutomationSourceType.Vst,
                Details = details,
            });
        }

        vstEntries.Clear();
        foreach (IAutomationEntry entry in vst)
        {
            vstEntries.Add(entry);
        }
    }

    private (string Name, string Path) FaderNameAndPath(FaderState fader) => HumanNameAndPath(presenters, fader);

    /// <summary>
    /// The fader's mapping name and, as its path, the name of the fixture that owns it; a fader
    /// whose fixture is not among the presenters is named by its DMX address, without a path.
    /// </summary>
    private static (string Name, string Path) HumanNameAndPath(IFixturePresenterCache presenters, FaderState fader)
    {
        if (presenters.Presenters.TryGetValue(fader.OwnerFixtureId, out var presenter))
        {
            var mappingName = presenter.Faders.FirstOrDefault(f => f.Id == fader.Id)?.MappingName;
            return (string.IsNullOrEmpty(mappingName) ? fader.DmxAddress.ToString() : mappingName, presenter.FixtureName);
        }

        return (fader.DmxAddress.ToString(), string.Empty);
    }

    /// <summary>MIDI-faithful presentation of a binding-address row — one shared <see cref="AutomationText"/> grammar for the automation list, the Value-Fields binding list and the MIDI/Audio/VST map dialogs.</summary>
    private string FormatMidiDetails(MidiEventType type, byte channel, byte id) => AutomationText.Midi(type, channel, id, localize);

    private string FormatAudioDetails(int bandIndex, int level) => AutomationText.Audio(audioConfig?.Invoke(), bandIndex, level, localize);

    private (string BankPath, string ProgramPath) BankAndProgramPaths(ShowState state)
    {
        string bankLabelFormat = localize("AutomationPathBank");
        // With no active bank object, the label falls back to the one-based index. Example: index
        // 0 is shown as "1". The program path below uses the same one-based rule.
        string bankName = state.ActiveBank?.Name ?? (state.ActiveBankIndex + 1).ToString();
        // The localised "AutomationPathBank" string is used as a format pattern with the bank name
        // as argument {0}.
        string bankPath = string.Format(bankLabelFormat, bankName);

        string programName = state.ActiveProgram?.Name ?? string.Format(localize("AutomationPathProgram"), state.ActiveProgramIndex + 1);
        string programPath = $"{bankPath}/{programName}";

        return (bankPath, programPath);
    }

    public void RemoveMidiMapping(IEnumerable<Guid> targetIds)
    {
        // Duplicate ids collapse here, and an empty request does nothing.
        HashSet<Guid> ids = [.. targetIds];
        if (ids.Count == 0)
        {
            return;
        }

        // Global mappings are removed through the registry; fader ids and ids that
        // are neither a fader nor a global mapping go into the undoable bundle.
        HashSet<Guid> globalIds = globalAutomation is null
            ? []
            : [.. globalAutomation.Mappings.Select(m => m.TargetId).Where(ids.Contains)];

        HashSet<Guid> faderIds = [.. store.Current.ActiveFaders.Select(f => f.Id)];

        List<Guid> legacyFaderIds = [.. ids.Where(faderIds.Contains)];
        List<Guid> otherIds = [.. ids.Where(id => !faderIds.Contains(id) && !globalIds.Contains(id))];

        // No bundle is built when every id is global, so no empty undo step is recorded.
        MidiMapEditBundle? bundle = otherIds.Count > 0 || legacyFaderIds.Count > 0
            ? MidiMapEditBundle.Remove(legacyFaderIds, otherIds)
            : null;

        // When a command manager is present, global removals and the show bundle travel as one
        // command. Undo then restores both together.
        if (globalIds.Count > 0 && commandManager is not null)
        {
            RemoveMidiMapsCommand commandResult = new(
                this.globalAutomation,
                globalIds,
                bundle is null ? null : new BundleUndoCommand(mutationDispatcher, bundle));

            Utils.Utils.FireAndForget(commandManager.ExecuteAsync(commandResult));
        }
        else
        {
            // Without a command manager, global removals go straight to the registry, outside the
            // undo step the bundle records.
            foreach (var mid in globalIds)
            {
                globalAutomation.RemoveMapping(mid);
            }

            // Mutation-mediated bundle: the dispatcher owns the undo step.
            bundle?.SendAsUndoable(undoableDispatch, mutationDispatcher);
        }
    }

    public void RemoveAudioAutomation(IEnumerable<Guid> targetIds)
    {
        HashSet<Guid> ids = [.. targetIds];
        if (ids.Count == 0)
        {
            return;
        }

        // All ids go into one bundle, so the whole removal is undone as a single step.
        AudioMapEditBundle.Remove(ids).SendAsUndoable(undoableDispatch, mutationDispatcher);
    }

    public async Task RemoveVstAutomationAsync(IEnumerable<Guid> targetIds)
    {
        HashSet<Guid> ids = [.. targetIds];
        if (ids.Count == 0)
        {
            return;
        }

        // Fader rows are unmapped through the VST learn service; the rest
        // through a show mutation.
        HashSet<Guid> faderIds = [.. store.Current.ActiveFaders.Select(f => f.Id)];
        List<Guid> faderTargetIds = [.. ids.Where(faderIds.Contains)];
        List<Guid> otherTargetIds = [.. ids.Where(id => !faderIds.Contains(id))];

        // The show mutation is dispatched first. If the learn service is missing, the throw below
        // happens after non-fader mappings are already removed.
        if (otherTargetIds.Count > 0)
        {
            this.mutationDispatcher.Dispatch(new RemoveVstAutomation(otherTargetIds));
        }

        if (faderTargetIds.Count > 0)
        {
            // The VST learn service is optional at construction but required here whenever a fader
            // row is removed.
            await (this.vstLearn ?? throw new InvalidOperationException("AutomationListService needs the VST learn service to unmap faders."))
                .ClearMappingAsync(faderTargetIds);
        }
    }

    private void OnStateChanged(ShowState _)
    {
        RebuildAll();
    }

    private void OnGlobalMappingsChanged(Unit _)
    {
        RebuildAll();
    }

    /// <summary>
    /// Forwards a live MIDI message to the automation rows' receiving indicator.
    /// </summary>
    /// <remarks>
    /// Messages may arrive off the UI thread; row updates are scheduled onto the
    /// main thread.
    /// </remarks>
    private void OnLiveMidi(MidiEventRalbenor midi)
    {
        // Every event type keys on the id (for control-change messages, the controller id), and
        // mapping addresses must be built the same way for rows to light.
        byte key = midi.Id;
        if (MidiAddress.Of(midi.Type, midi.Channel, key) is not { } addr)
        {
            return;
        }

        // Stamp the last-received time; only the first message of a hold window
        // schedules the indicator.
        this.lastReceivedAt[addr] = timeScheduler.Now;

        // pendingHolds acts as a per-address gate: TryAdd succeeds only when no hold chain is
        // running. Later messages within the window only refresh the stamp, and CheckHoldRelease
        // extends the hold from that stamp.
        if (pendingHolds.TryAdd(addr, 0))
        {
            // receivingAddresses, midiEntries and the row flags are touched only on the main
            // thread, so the indicator update is marshalled there.
            RxApp.MainThreadScheduler.Schedule(() => this.MarkReceiving(addr));
        }
    }

    /// <summary>Turns the "received" indicator on for one address and (re)schedules its hold-release check.</summary>
    private void MarkReceiving(MidiAddress addr)
    {
        this.receivingAddresses.Add(addr);
        this.SetReceiving(addr, true);
        this.ScheduleHoldCheck(addr, ReceivingHold);
    }

    /// <summary>Schedules a hold-release check for one address.</summary>
    private void ScheduleHoldCheck(MidiAddress addr, TimeSpan due)
    {
        // The delay runs on the time scheduler, so a test scheduler controls it. The check itself
        // then hops to the main thread, where the receiving set and the rows live.
        Scheduler.Schedule(timeScheduler, due,
            () => RxApp.MainThreadScheduler.Schedule(() => CheckHoldRelease(addr)));
    }

    /// <summary>
    /// Fires at the scheduled moment for one address. Still active → reschedules
    /// at the remainder; elapsed → clears the in-flight gate and sweeps the
    /// address's rows.
    /// </summary>
    /// <remarks>
    /// The sweep also re-checks the recency stamp after releasing the indicator:
    /// a message landing in between must not be wiped out.
    /// </remarks>
    private void CheckHoldRelease(MidiAddress addr)
    {
        // A timer scheduled before Dispose can still fire afterwards. Those timers are not held in
        // the subscriptions, so this flag is what stops them.
        if (disposed)
        {
            return;
        }

        // A missing stamp reads as the default time, so the elapsed span comes out huge and the
        // address is released at once rather than held.
        TimeSpan elapsed = timeScheduler.Now - this.lastReceivedAt.GetValueOrDefault(addr);
        if (elapsed < ReceivingHold)
        {
            // Reschedule only for the remaining part of the hold. Example: with a 3 s hold and the
            // last message 1.2 s ago, the next check runs in 1.8 s. A burst of messages therefore
            // costs one pending check, not one per message.
            this.ScheduleHoldCheck(addr, ReceivingHold - elapsed);
            return;
        }

        // Clear the in-flight gate before the final recency check below. A message arriving from
        // here on can then schedule its own MarkReceiving instead of being dropped by a gate that
        // is still set.
        this.pendingHolds.TryRemove(addr, out _);
        this.receivingAddresses.Remove(addr);
        this.SetReceiving(addr, false);

        // A message may have landed after the elapsed read; if so, restore the
        // indicator and let its own check drive the next release.
        if (timeScheduler.Now - this.lastReceivedAt.GetValueOrDefault(addr) < ReceivingHold && this.pendingHolds.TryAdd(addr, 0))
        {
            this.MarkReceiving(addr);
        }
    }

    /// <summary>Sets the transient receiving flag on every MIDI row bound to <paramref name="addr"/>.</summary>
    /// <remarks>
    /// Rows rebuilt in the meantime pick the flag back up from the set of
    /// receiving addresses.
    /// </remarks>
    private void SetReceiving(MidiAddress addr, bool value)
    {
        // Several rows may share one address, for example a global mapping and a fader on the same
        // control, so every match is updated.
        foreach (AutomationEntry row in this.midiEntries.OfType<AutomationEntry>())
        {
            if (row.Midi == addr)
            {
                row.IsReceiving = value;
            }
        }
    }

    public void Dispose()
    {
        // Set before disposing subscriptions so hold checks already queued see it and return.
        this.disposed = true;
        subscriptions.Dispose();
    }
}
