/*
 * Bridges the app's show state and merge output to one connected VST plugin over an IPC session,
 * and turns the plugin's messages into observable events. The constructor assigns callbacks on the
 * sync, session and transport objects, starts the server, and then subscribes to config, fixture,
 * selection and mode changes. Structural changes are collapsed into one rebuild on the UI
 * scheduler. That rebuild refreshes the shown-inputs snapshot, refills the mirrored document, and
 * re-sends fader values and what each fader shows. Each completed merge frame sends only what
 * differs from what the plugin was last told. That memory lives in per-fader arrays guarded by
 * _sentGate for values and _shownGate for display state, and a handshake or snapshot clears it so
 * everything goes out again.
 */
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Merge;
using RALBENOR.Mutations;
using RALBENOR.VstPlugin.Ipc;
using Serilog;

namespace RALBENOR.VstPlugin;

/// <summary>
/// Owns the transport, document, session and sync objects it creates, plus the subjects behind its
/// public observables; Dispose unhooks and tears them down.
/// </summary>
public sealed class VstConnector : IVstConnector, IDisposable, IVstMessageSource
{
    /// <summary>
    /// A VST id of zero means no binding: every check below treats only ids above zero as mapped.
    /// </summary>
    public const UInt16 NOT_MAPPED_TO_VST = 0;

    /// <summary>
    /// A 0/1 flag swapped with Interlocked so a version mismatch is reported once per connection;
    /// it is reset to 0 whenever the transport reports Connected.
    /// </summary>
    private Int32 _mismatchSaid;
    /// <summary>
    /// A 0/1 flag set on handshake and cleared on any other transport state; each edge raises
    /// PluginConnected exactly once, and OnFrameCompleted does nothing while it is 0.
    /// </summary>
    private Int32 _pluginIsConnected;
    private readonly IConfigurationStore _configStore;
    private readonly IFixtureStore _fixtureStore;
    private readonly IMergeService _merge;
    private readonly IModeService _mode;
    /// <summary>
    /// Optional; passed as is to MapBlock.HasLiveChange and may be null.
    /// </summary>
    private readonly IProgrammerState? _programmer;
    private readonly SessionChannel _session;
    private readonly RalbenorSync _sync;
    /// <summary>
    /// Stays null when StartServerAsync throws synchronously in the constructor.
    /// </summary>
    private Task? _serverTask;
    private IDisposable? _configSub;
    private IDisposable? _selectionSub;
    private IDisposable? _modeSub;
    private readonly IScheduler _uiScheduler;
    /// <summary>
    /// A 0/1 flag meaning a rebuild is already scheduled on the UI scheduler; see QueueRebuild.
    /// </summary>
    private Int32 _rebuildQueued;
    private Boolean _disposed;

    // The program the automation flags in _automated belong to.
    private Guid _automatedIn;

    /// <summary>
    /// Called with the effective VST id and value when a DAW or app value arrives for a fader that
    /// has a VST binding.
    /// </summary>
    public Action<UInt16, Byte>? ParameterHandler { get; set; }

    /// <summary>
    /// Asked right after a handshake for a value the host still holds for a VST id; a null answer
    /// lets the stored value go out instead.
    /// </summary>
    public Func<UInt16, Byte?>? HeldValue { get; set; }

    /// <summary>
    /// Set only when starting the server throws synchronously; otherwise null.
    /// </summary>
    public Exception? LinkStartFailure { get; }

    public IObservable<TimeInfo> TimeUpdated => _timeUpdated.AsObservable();

    /// <summary>
    /// Carries the fader's Guid and the value the plugin moved it to.
    /// </summary>
    public IObservable<(Guid, Byte)> FaderDraggedInPlugin => _faderDragged.AsObservable();

    public IObservable<VstProgramPick> ProgramPicked => _programPicked.AsObservable();

    public IObservable<ConnectedPlugin> PluginIntroduced => _pluginIntroduced.AsObservable();

    public IObservable<Boolean> PluginConnected => _pluginConnected.AsObservable();

    /// <summary>
    /// Each mapping request from the plugin is published as a one-element list of (fader, VST
    /// parameter).
    /// </summary>
    public IObservable<IReadOnlyList<(UInt16, UInt16)>> VstMappingRequested => _vstMapRequested.AsObservable();

    private readonly Subject<TimeInfo> _timeUpdated = new();
    private readonly Subject<(Guid, Byte)> _faderDragged = new();
    private readonly Subject<VstProgramPick> _programPicked = new();
    private readonly Subject<ConnectedPlugin> _pluginIntroduced = new();
    private readonly Subject<Boolean> _pluginConnected = new();
    private readonly Subject<IReadOnlyList<(UInt16, UInt16)>> _vstMapRequested = new();

    private readonly IpcTransport _transport = new();
    private readonly RalbenorDocument _doc = new();
    private readonly CancellationTokenSource _cts = new();

    // What the plugin has been sent as each fader's value, and which faders the
    // DAW is automating, so a stored value only goes out when it really changed.
    private readonly Object _sentGate = new();
    /// <summary>
    /// All these arrays are indexed by the fader's slot in the active program; loops elsewhere stop
    /// at 16384 slots.
    /// </summary>
    private readonly Byte[] _sentValues = new Byte[16384];
    private readonly Boolean[] _sentKnown = new Boolean[16384];
    private readonly Boolean[] _automated = new Boolean[16384];
    private readonly Byte[] _storedValues = new Byte[16384];
    private readonly Boolean[] _storedKnown = new Boolean[16384];

    // What each fader of the active program shows on the plugin. Readers take
    // their own snapshot reference; the rebuild swaps the whole record and never
    // mutates it in place, so no reader ever sees a half-built set.
    private readonly record struct ShownInput(
        Int32 Universe,
        Int32 Channel,
        Byte StoredValue,
        Boolean IsLocked,
        Boolean IsLiveOverride,
        Boolean HasMidi,
        Boolean HasVst,
        Boolean HasAudio,
        Guid FaderId,
        LiveAutomationKind? OtherMap,
        ChannelMetadata Metadata);

    private sealed record ShownInputs(Boolean IsLive, ShownInput[] Faders);

    /// <summary>
    /// Starts empty, which makes EmitChangedShown return at once until the first rebuild.
    /// </summary>
    private ShownInputs _shownInputs = new(IsLive: false, Faders: []);

    // Echo suppression. A fader the plugin moved is not echoed back to it until
    // the merge has had a few frames to take the value; after that it echoes
    // normally.
    private const int EchoGraceFrames = 2;
    /// <summary>
    /// Per slot, the display frame number from which the shown value may be echoed again; written
    /// under _shownGate.
    /// </summary>
    private readonly int[] _echoUntilFrame = new int[16384];

    // The mapping block last sent to the plugin for each fader.
    private readonly RalbenorVstIpc.VstMapBlock[] _blocks = new RalbenorVstIpc.VstMapBlock[16384];
    /// <summary>
    /// False forces the slot's mapping block to be sent on the next pass whatever it is.
    /// </summary>
    private readonly Boolean[] _blockKnown = new Boolean[16384];

    private readonly Object _shownGate = new();
    /// <summary>
    /// Last value, look and thumb text the plugin was told per slot; a cleared _shownKnown forces a
    /// resend of value and look.
    /// </summary>
    private readonly Byte[] _shownValues = new Byte[16384];
    private readonly FaderLook[] _shownLooks = new FaderLook[16384];
    private readonly Boolean[] _shownKnown = new Boolean[16384];
    private readonly String[] _shownTexts = new String[16384];

    /// <summary>
    /// Throws ArgumentNullException for any null service; a null socketPath falls back to
    /// RendezvousPath.Get(). Callbacks are assigned before the server starts, and subscriptions and
    /// the frame hook come after it.
    /// </summary>
    public VstConnector(
    IScheduler uiScheduler,
    IBackgroundWork backgroundWork,
    IConfigurationStore configStore,
    IFixtureStore fixtureStore,
    IMergeService mergeService,
    IModeService modeService,
    String? socketPath = null,
    IProgrammerState? programmerState = null)
    {
        _programmer = programmerState;
        ArgumentNullException.ThrowIfNull(uiScheduler);
        ArgumentNullException.ThrowIfNull(backgroundWork);
        _uiScheduler = uiScheduler;
        _merge = mergeService ?? throw new ArgumentNullException(nameof(mergeService));
        _mode = modeService ?? throw new ArgumentNullException(nameof(modeService));
        _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        _fixtureStore = fixtureStore ?? throw new ArgumentNullException(nameof(fixtureStore));

        Log.Information("VstConnector: starting at {Path}", socketPath ?? RendezvousPath.Get());

        // The second plugin receives this prepared reject frame instead of a session.
        _session = new SessionChannel(_transport, Role.Server, 3, 3);
        // What a second plugin reads while another one holds the link.
        _transport.WaitingNotice = _session.BuildRejectFrame(RalbenorVstIpc.RejectReason.AnotherPluginConnected,
            "RALBENOR is already connected to another plugin");
        _sync = new RalbenorSync(_session, _doc, Role.Server, backgroundWork);

        // The id is the fader's slot in the active program; values for a missing program or an
        // out-of-range slot are dropped.
        _sync.OnFaderValueIn = (id, value, src) =>
        {
            ShowState state = _configStore.Current;
            ProgramState? prog = state.ActiveProgram;
            if (prog is null || id < 0 || id >= prog.States.Count)
            {
                return;
            }

            lock (_sentGate)
            {
                // A value the plugin itself sent is marked not known, so the next value pass sends
                // the stored value back rather than assuming the plugin holds it.
                _sentKnown[id] = src != RalbenorVstIpc.SourceTag.Vst;
                _sentValues[id] = value;
                // Automation flags and stored-value memory belong to one program; when the active
                // program differs, both are cleared before this fader's flag is written.
                if (_automatedIn != prog.Id)
                {
                    Array.Clear(_automated);
                    Array.Clear(_storedKnown);
                }
                // A DAW value marks the fader automated, and any other source clears the flag for
                // that fader.
                _automated[id] = src == RalbenorVstIpc.SourceTag.Daw;
                _automatedIn = prog.Id;
            }

            // The plugin moved this fader: remember what it shows and hold back
            // the echo until the merge has taken the value.
            if (src == RalbenorVstIpc.SourceTag.Vst)
            {
                lock (_shownGate)
                {
                    _shownValues[id] = value;
                    // Example: at display frame 100 the guard becomes 102, so EmitChangedShown
                    // skips this fader's value, look and text for frames 100 and 101 and resumes
                    // at 102.
                    _echoUntilFrame[id] = _merge.GetDisplaySnapshot().FrameNumber + EchoGraceFrames;
                }
                // Returns here so a plugin move is never handed back to ParameterHandler.
                _faderDragged.OnNext((prog.States[id].Id, value));
                return;
            }

            // For DAW and app values, the fader's effective VST id decides whether
            // ParameterHandler is called; unmapped faders (id 0) are skipped.
            UInt16 fadervstId = EffectiveFaderBinding.EffectiveVstId(prog.States[id], state.LiveAutomation);
            if (fadervstId > 0)
            {
                ParameterHandler?.Invoke(fadervstId, value);
            }
        };

        _sync.OnTimeInfoIn = (bpm, ppq, bar) =>
        {
            _timeUpdated.OnNext(new TimeInfo { bpm = bpm, ppq = ppq, bar = bar });
        };

        // The callback receives program before bank; the third argument is ignored.
        _sync.OnProgramChangeIn = (prog, bank, _) =>
        {
            _programPicked.OnNext(new VstProgramPick(Bank: bank, Program: prog));
        };

        _sync.OnMappingRequested = (fader, vstParam, _) =>
        {
            _vstMapRequested.OnNext([(fader, vstParam)]);
        };

        _sync.OnPluginHello = (sourceId) =>
        {
            _pluginIntroduced.OnNext(new ConnectedPlugin(sourceId, true));
        };

        // Reported once per connection.
        _session.OnVersionMismatch = (_) =>
        {
            // Only the first mismatch since the last Connected state raises an event, flagged by
            // an empty source id and false.
            if (Interlocked.Exchange(ref _mismatchSaid, 1) == 0)
            {
                _pluginIntroduced.OnNext(new ConnectedPlugin("", false));
            }
        };

        // Connected only re-arms the mismatch report; any other state counts as an outage and
        // reports disconnection once.
        _transport.StateChanged += (state) =>
        {
            if (state == RALBENOR.VstPlugin.Ipc.TransportState.Connected)
            {
                Interlocked.Exchange(ref _mismatchSaid, 0);
                return;
            }
            // One transition per outage.
            if (Interlocked.Exchange(ref _pluginIsConnected, 0) == 1)
            {
                _pluginConnected.OnNext(false);
            }
        };

        // Only the shown-side memory is cleared here, while sent-value memory is kept, and then
        // everything shown is pushed again.
        _sync.OnSnapshotSent = () =>
        {
            // The new mirror holds none of what went before: everything it shows
            // has to be sent again.
            lock (_shownGate)
            {
                Array.Clear(_shownKnown);
                Array.Clear(_blockKnown);
                Array.Clear(_echoUntilFrame);
                Array.Clear(_shownTexts);
            }
            EmitChangedShown();
        };

        // Clears both the sent-value and shown-side memory, because the fresh mirror holds nothing
        // from before.
        _sync.OnHandshakeComplete = () =>
        {
            Log.Information("VstConnector: handshake complete — pushing initial fader values");
            // The new mirror holds no values from the old one, so the sent-value
            // memory and the echo guard start over with it.
            lock (_sentGate)
            {
                Array.Clear(_sentKnown);
                Array.Clear(_automated);
                Array.Clear(_storedKnown);
            }
            lock (_shownGate)
            {
                Array.Clear(_shownKnown);
                Array.Clear(_blockKnown);
                Array.Clear(_echoUntilFrame);
                Array.Clear(_shownTexts);
            }

            // Publish the link before the pushes below.
            if (Interlocked.Exchange(ref _pluginIsConnected, 1) == 0)
            {
                _pluginConnected.OnNext(true);
            }

            // Not awaited, but its locked loop runs synchronously up to the send, so values are
            // decided before the shown inputs are rebuilt below; afterHandshake lets host-held
            // values win.
            _ = EmitChangedFaderValuesAsync(afterHandshake: true);
            RebuildShownInputs();
            EmitChangedShown();
        };

        String path = socketPath ?? RendezvousPath.Get();
        try
        {
            // Only a synchronous throw is caught here; a failure inside the returned task surfaces
            // at Dispose, where it is swallowed.
            _serverTask = _transport.StartServerAsync(path, _cts.Token);
        }
        catch (Exception ex)
        {
            LinkStartFailure = ex;
            Log.Information(ex,
                "VstConnector: the plugin link could not open {Path}; no plugin can connect",
                path);
        }

        // Config or fixture changes -> rebuild the structural tier and push the
        // labels again.
        _configSub = Observable.Merge(
            _configStore.StateChanged.Select(_ => Unit.Default),
            _fixtureStore.StateChanged.Select(_ => Unit.Default))
            .Subscribe(_ => QueueRebuild());

        // Selection moves go to the plugin as a program change. Only indices that
        // fit the wire byte go onward.
        _selectionSub = _configStore.StateChanged
            .Select(state => (state.ActiveBankIndex, state.ActiveProgramIndex))
            .DistinctUntilChanged()
            .Where(sel => sel.ActiveBankIndex is >= 0 and <= byte.MaxValue
                       && sel.ActiveProgramIndex is >= 0 and <= byte.MaxValue)
            .Subscribe(sel =>
            {
                // Not awaited; program index goes first and bank second, each already checked to
                // fit a byte.
                _ = _session.SendProgramChangeAsync((Byte)sel.ActiveProgramIndex, (Byte)sel.ActiveBankIndex, RalbenorVstIpc.SourceTag.App);
            });

        // A mode change alters what the faders show, so it rebuilds too.
        _modeSub = _mode.ModeChanged.Subscribe(_ => QueueRebuild());

        // Unhooked first in Dispose.
        _merge.FrameCompleted += OnFrameCompleted;
    }

    // One rebuild per structural burst. The flag collapses everything that
    // arrives while a rebuild is queued into the single rebuild already on its
    // way. Cleared before the rebuild snapshots, so an event that lands
    // mid-rebuild queues a fresh one that sees it.
    private void QueueRebuild()
    {
        // Example: three config events in a row; the first swaps 0 to 1 and schedules, the next
        // two see 1 and return, and the scheduled action resets the flag and rebuilds once.
        if (Interlocked.Exchange(ref _rebuildQueued, 1) == 1)
        {
            return;
        }
        _ = _uiScheduler.Schedule(() =>
        {
            Volatile.Write(ref _rebuildQueued, 0);
            // Not awaited; the rebuild catches and logs its own failures.
            _ = RebuildStructuralFromAppAsync();
        });
    }

    /// <summary>
    /// Order matters: the shown snapshot is rebuilt before the document refill, then values and
    /// display state are re-sent against the refilled mirror.
    /// </summary>
    private async Task RebuildStructuralFromAppAsync()
    {
        try
        {
            RebuildShownInputs();
            // FillFromApp runs as the sync's fill step, writing the structural tier from the
            // current stores.
            await _sync.OnAppStateChangedAsync(doc => FillFromApp(doc, _configStore, _fixtureStore)).ConfigureAwait(false);
            // The mirror is refilled above: what the faders hold is re-sent now
            // rather than waiting for the next move.
            await EmitChangedFaderValuesAsync().ConfigureAwait(false);
            EmitChangedShown();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "VstConnector: structural rebuild failed");
        }
    }

    // Structural tier: the slot documents (banks, programs, fixtures, fader defs)
    // and the session mirror's active indices, filled in from the app's models.
    private static void FillFromApp(RalbenorDocument doc, IConfigurationStore cs, IFixtureStore fs)
    {
        // Reads ActiveSnapshot throughout; names fall back to 1-based labels, so bank 0 without a
        // name becomes "Bank 1".
        RalbenorDocument.StructuralTier tier = doc.Structural;
        ShowState show = cs.ActiveSnapshot;
        tier.ShowName = show.ShowName ?? "";

        tier.Banks.Clear();
        for (Int32 b = 0; b < show.Banks.Count; b++)
        {
            tier.Banks.Add(new RalbenorDocument.BankInfo
            {
                Index = (Byte)b,
                Name = show.Banks[b].Name ?? $"Bank {b + 1}",
            });
        }

        tier.Programs.Clear();
        // Programs are listed for the active bank only; with no active bank the list stays empty.
        BankState? activeBank = show.ActiveBank;
        if (activeBank is not null)
        {
            for (Int32 p = 0; p < activeBank.Programs.Count; p++)
            {
                tier.Programs.Add(new RalbenorDocument.ProgramInfo
                {
                    Index = (Byte)p,
                    Name = activeBank.Programs[p].Name ?? $"Program {p + 1}",
                });
            }
        }

        // Id -> slot in the active program, for the fixture-to-fader links below.
        ProgramState? activeProgram = show.ActiveProgram;
        // Maps each fader's Guid to its slot; if two faders share an id, the later slot wins.
        var statesById = new Dictionary<Guid, UInt16>();
        if (activeProgram is not null)
        {
            for (Int32 s = 0; s < activeProgram.States.Count; s++)
            {
                statesById[activeProgram.States[s].Id] = (UInt16)s;
            }
        }

        // Each fixture lists the slots its channels drive, which is what lets the
        // plugin present one group per fixture.
        List<FixtureRecord> fixtures = fs.GetAllFixtures().OrderBy(f => f.AbsoluteStartAddress).ToList();
        // Fixtures are indexed in start-address order, and channels not in the active program are
        // mapped to ushort.MaxValue and filtered out of FaderIndices.
        tier.Fixtures.Clear();
        for (Int32 f = 0; f < fixtures.Count; f++)
        {
            FixtureRecord fixture = fixtures[f];
            tier.Fixtures.Add(new RalbenorDocument.FixtureInfo
            {
                Index = (UInt16)f,
                Name = fixture.Name ?? "",
                Manufacturer = fixture.Manufacturer ?? "",
                DmxStart = (UInt16)Math.Clamp(fixture.AbsoluteStartAddress, 0, ushort.MaxValue),
                DmxEnd = (UInt16)Math.Clamp(fixture.AbsoluteEndAddress, 0, ushort.MaxValue),
                FaderIndices = fixture.Channels.Select(c => statesById.TryGetValue(c.Id, out UInt16 idx) ? idx : ushort.MaxValue)
                                              .Where(idx => idx != ushort.MaxValue)
                                              .ToList(),
            });
        }

        // Fader names by DMX address: the channel's mapping name, else its
        // metadata name, else a generic one.
        var namesByAddress = new Dictionary<Int32, String>();
        // Example: a fixture starting at 10 with a channel at offset 3 names address 13, falling
        // back to "Fader 13" when neither name is set; where fixtures overlap, the later one in
        // store order wins.
        foreach (FixtureRecord fixture in fs.GetAllFixtures())
        {
            foreach (ChannelRecord channel in fixture.Channels)
            {
                Int32 address = fixture.AbsoluteStartAddress + channel.Offset;
                namesByAddress[address] = !String.IsNullOrEmpty(channel.MappingName)
                    ? channel.MappingName
                    : !String.IsNullOrEmpty(channel.Metadata.Name)
                        ? channel.Metadata.Name
                        : $"Fader {address}";
            }
        }

        tier.FaderDefs.Clear();
        if (activeProgram is not null)
        {
            for (Int32 s = 0; s < activeProgram.States.Count; s++)
            {
                FaderState fader = activeProgram.States[s];
                // The VST id sent to the plugin is the effective one after applying the show's
                // live automation layer.
                UInt16 vstId = EffectiveFaderBinding.EffectiveVstId(fader, show.LiveAutomation);
                // Names are looked up by DMX address, else "Fader {slot+1}"; FixtureIndex is
                // always -1 here.
                tier.FaderDefs.Add(new RalbenorDocument.FaderDefInfo
                {
                    Index = (UInt16)s,
                    Name = namesByAddress.TryGetValue(fader.DmxAddress, out String? name) ? name : $"Fader {s + 1}",
                    VstId = vstId,
                    DmxAddress = (UInt16)Math.Clamp(fader.DmxAddress, 0, ushort.MaxValue),
                    FixtureIndex = -1,
                });
            }
        }

        // Indices are clamped into a byte, so -1 becomes 0 and 300 becomes 255.
        doc.Session.ActiveBank = (Byte)Math.Clamp(show.ActiveBankIndex, 0, byte.MaxValue);
        doc.Session.ActiveProgram = (Byte)Math.Clamp(show.ActiveProgramIndex, 0, byte.MaxValue);
    }

    // Sends the stored value of every fader whose value the plugin does not
    // already hold. A fader the DAW automates keeps the DAW's value until its
    // stored value moves. Right after a handshake a value the host still holds
    // for a mapped fader wins over the stored one.
    private async Task EmitChangedFaderValuesAsync(Boolean afterHandshake = false)
    {
        // With no active program nothing is sent and no memory changes.
        ShowState show = _configStore.ActiveSnapshot;
        ProgramState? prog = show.ActiveProgram;
        if (prog is null)
        {
            return;
        }

        var changes = new List<(UInt16, Byte, RalbenorVstIpc.SourceTag)>();
        lock (_sentGate)
        {
            // Clears automation memory for a new program; _automatedIn itself only moves on the
            // host-held path or when a DAW value arrives.
            if (_automatedIn != prog.Id)
            {
                Array.Clear(_automated);
                Array.Clear(_storedKnown);
            }

            // Capped at 16384 because all per-slot arrays have that length.
            for (Int32 i = 0; i < prog.States.Count && i < 16384; i++)
            {
                FaderState fader = prog.States[i];
                // The stored value is clamped and then truncated: 300.0 gives 255, -5 gives 0,
                // 127.9 gives 127.
                Byte stored = (Byte)Math.Clamp(fader.Value, 0d, 255d);
                // The first sighting of a slot is never a move; only a change from a recorded
                // earlier stored value counts.
                Boolean storedMoved = _storedKnown[i] && _storedValues[i] != stored;
                _storedKnown[i] = true;
                _storedValues[i] = stored;

                // After a handshake with VST enabled, a value the host still holds for a mapped
                // fader is recorded as sent and automated, and is sent with the App tag instead of
                // the stored value.
                if (afterHandshake && show.IsVstEnabled)
                {
                    UInt16 vstId = EffectiveFaderBinding.EffectiveVstId(fader, show.LiveAutomation);
                    if (vstId > 0 && HeldValue?.Invoke(vstId) is { } held)
                    {
                        _automated[i] = true;
                        _automatedIn = prog.Id;
                        _sentKnown[i] = true;
                        _sentValues[i] = held;
                        changes.Add(((UInt16)i, held, RalbenorVstIpc.SourceTag.App));
                        continue;
                    }
                }

                // An automated fader keeps the DAW's value only while its stored value is
                // unchanged, VST is enabled and it still has a VST id. Example: stored 100 then
                // 100 keeps the DAW value, while 100 then 120 clears the flag and sends 120.
                if (!_automated[i] || storedMoved || !show.IsVstEnabled
                    || EffectiveFaderBinding.EffectiveVstId(fader, show.LiveAutomation) <= 0)
                {
                    _automated[i] = false;
                    if (!_sentKnown[i] || _sentValues[i] != stored)
                    {
                        _sentKnown[i] = true;
                        _sentValues[i] = stored;
                        changes.Add(((UInt16)i, stored, RalbenorVstIpc.SourceTag.App));
                    }
                }
            }
        }

        if (changes.Count > 0)
        {
            // All changes travel in one tick.
            await _session.SendValueTickAsync(changes, 0ul).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds a fresh array and publishes it with a single Volatile.Write, so readers see the old
    /// set or the new one.
    /// </summary>
    private void RebuildShownInputs()
    {
        ShowState show = _configStore.ActiveSnapshot;
        ProgramState? prog = show.ActiveProgram;
        if (prog is null)
        {
            // An empty set here makes EmitChangedShown send nothing.
            Volatile.Write(ref _shownInputs, new ShownInputs(IsLive: false, Faders: []));
            return;
        }

        // The fader list comes from ActiveSnapshot, live overrides and blocking sources come from
        // Current, and Committed is consulted only in Live mode.
        RalbenorMode mode = _mode.CurrentMode;
        ShowState current = _configStore.Current;
        ShowState committed = _configStore.Committed;
        LiveAutomationLayer layer = show.LiveAutomation;
        Int32 count = Math.Min(prog.States.Count, 16384);
        var faders = new ShownInput[count];

        // DMX address to enriched channel metadata; on overlapping addresses the later fixture
        // wins.
        var metadataByAddress = new Dictionary<Int32, ChannelMetadata>();
        foreach (FixtureRecord fixture in _fixtureStore.GetAllFixtures())
        {
            foreach (ChannelRecord channel in fixture.Channels)
            {
                metadataByAddress[fixture.AbsoluteStartAddress + channel.Offset] = channel.EnrichedMetadata;
            }
        }

        ImmutableListWithValueSemantics<FaderState>? currentStates = current.ActiveProgram?.States;
        ImmutableListWithValueSemantics<FaderState>? committedStates =
            mode == RalbenorMode.Live ? RALBENOR.Selectors.ShowSelectors.GetProgramById(committed, prog.Id)?.States : null;

        Int32 i = 0;
        foreach (FaderState fader in prog.States)
        {
            if (i == count)
            {
                break;
            }

            FaderState? currentFader = FaderIndex.Find(currentStates, fader.Id);
            // DMX addresses are 1-based. With a universe size of 512, address 513 gives index 512,
            // which is universe 1, channel 0; an address of 0 or below gives -1 for both.
            Int32 address = fader.DmxAddress - 1;
            faders[i] = new ShownInput(
                Universe: address >= 0 ? address / AppConstraints.UniverseSize : -1,
                Channel: address >= 0 ? address % AppConstraints.UniverseSize : -1,
                StoredValue: (Byte)Math.Clamp(fader.Value, 0d, 255d),
                IsLocked: fader.IsLocked,
                IsLiveOverride: LiveOverride.IsFaderSwitch(mode, currentFader, FaderIndex.Find(committedStates, fader.Id)),
                HasMidi: EffectiveFaderBinding.EffectiveMidi(fader, layer) is not null,
                HasVst: EffectiveFaderBinding.EffectiveVstId(fader, layer) > 0,
                HasAudio: (EffectiveFaderBinding.EffectiveAudio(fader, layer)?.SoundLevel ?? 0) > 0,
                FaderId: fader.Id,
                OtherMap: currentFader is not null
                    ? SingleAutomationSource.BlockingSource(currentFader, current.LiveAutomation, LiveAutomationKind.Vst)
                    : null,
                Metadata: metadataByAddress.GetValueOrDefault(fader.DmxAddress));
            i++;
        }

        Volatile.Write(ref _shownInputs, new ShownInputs(IsLive: mode == RalbenorMode.Live, Faders: faders));
    }

    /// <summary>
    /// Runs for every completed merge frame, but only once a handshake has marked the plugin
    /// connected.
    /// </summary>
    private void OnFrameCompleted()
    {
        if (Volatile.Read(ref _pluginIsConnected) == 0)
        {
            return;
        }
        EmitChangedShown();
    }

    // Sends what each fader shows (value, look, label and mapping block), only
    // where it differs from what the plugin was last told.
    private void EmitChangedShown()
    {
        // After Dispose nothing more is sent.
        if (_disposed)
        {
            return;
        }

        try
        {
            // One snapshot reference is used for the whole pass, even if a rebuild swaps it
            // meanwhile.
            ShownInputs shown = Volatile.Read(ref _shownInputs);
            if (shown.Faders.Length == 0)
            {
                return;
            }

            // A stopped or faulted merge sends nothing, leaving the plugin's last state.
            if (_merge.State is MergeState.Stopped or MergeState.Faulted)
            {
                return;
            }

            IOutputSnapshot? output = _merge.GetDisplaySnapshot();
            // Frame 0 counts as no output. Faders then show their stored value with no active
            // source, and frame 0 keeps any fader with a pending echo guard waiting.
            if (output.FrameNumber == 0)
            {
                output = null;
            }
            Int32 frame = output is not null ? output.FrameNumber : 0;
            ISourceSnapshot? sources = output is null ? null : _merge.GetSourceSnapshot();

            lock (_shownGate)
            {
                List<(UInt16, Byte, RalbenorVstIpc.FaderLook)>? looks = null;
                List<(UInt16, RalbenorVstIpc.VstMapBlock)>? blocks = null;
                List<(UInt16, String)>? texts = null;

                for (Int32 i = 0; i < shown.Faders.Length; i++)
                {
                    ShownInput input = shown.Faders[i];

                    // Mapping blocks are compared and sent for every fader, even one inside its
                    // echo window.
                    RalbenorVstIpc.VstMapBlock block = ToWire(MapBlock.From(MapBlock.HasLiveChange(_programmer, input.FaderId), input.OtherMap));
                    if (!_blockKnown[i] || _blocks[i] != block)
                    {
                        _blockKnown[i] = true;
                        _blocks[i] = block;
                        (blocks ??= new List<(UInt16, RalbenorVstIpc.VstMapBlock)>()).Add(((UInt16)i, block));
                    }

                    // The fader's value, look and text are held back while its echo window is
                    // open.
                    if (frame >= _echoUntilFrame[i])
                    {
                        // The merged output value is used only when the fader's universe exists in
                        // it; otherwise the stored value is shown.
                        Boolean merged = output is not null && input.Universe >= 0 && input.Universe < output.UniverseCount;
                        Byte value = merged ? output!.GetValue(input.Universe, input.Channel) : input.StoredValue;
                        FaderLook look = FaderLookResolver.Resolve(
                            merged ? sources!.GetActiveSource(input.Universe, input.Channel).Item1 : SourceType.None,
                            input.IsLocked, input.IsLiveOverride, shown.IsLive,
                            input.HasMidi, input.HasVst, input.HasAudio);

                        String? valueName = FaderValueText.NameAt(null, input.Metadata, value);
                        // A value with no name yields empty text. After a clear, the null entry
                        // differs from the empty string, so the empty text is still sent once.
                        String text = valueName is not null ? FaderValueText.ThumbText(valueName) : "";
                        if (_shownTexts[i] != text)
                        {
                            _shownTexts[i] = text;
                            (texts ??= new List<(UInt16, String)>()).Add(((UInt16)i, text));
                        }

                        if (!_shownKnown[i] || _shownValues[i] != value || _shownLooks[i] != look)
                        {
                            _shownKnown[i] = true;
                            _shownValues[i] = value;
                            _shownLooks[i] = look;
                            (looks ??= new List<(UInt16, Byte, RalbenorVstIpc.FaderLook)>()).Add(((UInt16)i, value, (RalbenorVstIpc.FaderLook)look));
                        }
                    }
                }

                // One message carries only what changed. Looks are never null, while blocks and
                // texts may be, and the send is started under the lock and not awaited.
                if (looks is not null || blocks is not null || texts is not null)
                {
                    IReadOnlyList<(UInt16, Byte, RalbenorVstIpc.FaderLook)> sentLooks =
                        looks is null ? Array.Empty<(UInt16, Byte, RalbenorVstIpc.FaderLook)>() : looks;
                    _ = _session.SendFaderLookTickAsync(sentLooks, blocks, texts);
                }
            }
        }
        catch (Exception ex)
        {
            // Logged and not rethrown, since this runs from the merge's frame event.
            Log.Error(ex, "VstConnector: sending what the faders show failed");
        }
    }

    /// <summary>
    /// A live change maps to LiveChange, and another mapping maps to Audio when its kind is audio
    /// and to Midi for any other kind; everything else maps to None.
    /// </summary>
    private static RalbenorVstIpc.VstMapBlock ToWire(MapBlock block) => block.Cause switch
    {
        MapBlockCause.LiveChange => RalbenorVstIpc.VstMapBlock.LiveChange,
        MapBlockCause.OtherMapping => block.OtherKind == LiveAutomationKind.Audio
            ? RalbenorVstIpc.VstMapBlock.Audio
            : RalbenorVstIpc.VstMapBlock.Midi,
        _ => RalbenorVstIpc.VstMapBlock.None,
    };

    public void SendMappingChanges(IEnumerable<(UInt16, UInt16)> updates)
    {
        // One message per pair, each started without waiting for the previous one.
        foreach ((UInt16 fader, UInt16 vstParam) in updates)
        {
            _ = _sync.SendMappingChangedAsync(fader, vstParam, 1u, true, "");
        }
    }

    /// <summary>
    /// Unhooks inputs first, so no new work starts, then cancels and stops the link, and disposes
    /// the subjects and token source last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        _merge.FrameCompleted -= OnFrameCompleted;
        _configSub?.Dispose();
        _selectionSub?.Dispose();
        _modeSub?.Dispose();
        _cts.Cancel();

        // Shutdown is best effort: a link that does not stop in time is left behind.
        try
        {
            // Each wait is capped at two seconds, and any exception, including a faulted server
            // task, is swallowed.
            _transport.StopAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
        try
        {
            _serverTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        _timeUpdated.Dispose();
        _programPicked.Dispose();
        _faderDragged.Dispose();
        _pluginConnected.Dispose();
        _vstMapRequested.Dispose();
        _pluginIntroduced.Dispose();
        _cts.Dispose();
    }
}
