/*
 * A view model for one program in a show's bank: it mirrors a single ProgramState node of the
 * configuration store, found by its id, and turns user edits into store mutations. Assigning
 * ConfigStore subscribes to store changes, narrows them to this program's node and pushes them
 * into the backing fields through RefreshFromState, whose flag stops the setters from dispatching
 * again. Name edits use the undoable dispatcher when one exists; fade-in edits use the plain
 * dispatcher. Until SetMemento assigns an id, edits dispatch nothing. MIDI learn registers the
 * program as a target and re-reads its mapping when a capture is reported.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.ViewModels;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Selectors;
using RALBENOR.Utils;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Serilog;

namespace RALBENOR.ViewModels.Show;

public sealed partial class ProgramViewModel : ReactiveObject, IProgramViewModel
{
    private readonly ILedMappingAssistant _ledMappingAssistant;
    /// <summary>
    /// Makes Dispose idempotent.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Backing field for ConfigStore; assigning through the property also replaces the store
    /// subscription.
    /// </summary>
    private IConfigurationStore? _configStore;

    // Reentrance guard: when RefreshFromState pushes an external state into the VM,
    // the setters it calls must not bounce a dispatch back into the store.
    private bool _isSyncingFromConfigStore;

    /// <summary>
    /// Shared constructor that the other two chain to: it wires the command and the MIDI-learn
    /// subscriptions before any name or state is applied.
    /// </summary>
    public ProgramViewModel(IRalbenorLogger logger, IShowViewModel parentShow, IRalbenorAvaloniaFabric avaloniaFabric, ITimingProvider timingProvider, IBankViewModel parentBank, ILedMappingAssistant ledMappingAssistant)
    {
        Guard.IsNotNull(logger);
        Guard.IsNotNull(avaloniaFabric);
        Guard.IsNotNull(timingProvider);
        Guard.IsNotNull(parentBank);
        Guard.IsNotNull(ledMappingAssistant);

        Logger = logger;
        ParentShow = parentShow;
        AvaloniaFabric = avaloniaFabric;
        TimingProvider = timingProvider;
        ParentBank = parentBank;
        _ledMappingAssistant = ledMappingAssistant;

        // Owned by this view model and disposed in Dispose.
        GroupManager = new OscillationManagerViewModel(Logger, avaloniaFabric, timingProvider);

        States = Enumerable.Empty<FaderState>();
        LinkedValues = [];

        // A name the bank's validation refuses (it tells why) leaves the name as it is, as a bank's rename does.
        RenameCommand = ReactiveCommand.Create<string>(newName => { if (ValidationFunc?.Invoke(newName) != false) Name = newName; });

        // Only a switch to true starts a learn session; clearing the flag does not cancel one
        // here.
        _disposables.Add(this.WhenAnyValue(x => x.IsMidiLearnTarget).Subscribe(isTarget =>
        {
            if (isTarget)
            {
                RegisterAsMidiLearnTarget();
            }
        }));

        if (avaloniaFabric.MidiLearnService is { } midiLearnService)
        {
            // The handler is not filtered by target, so every subscribed program re-reads its own
            // mapping and clears its learn flag on any capture; the field comparisons make the
            // re-read a no-op for unchanged programs.
            _disposables.Add(midiLearnService.MidiMappingCaptured.Subscribe(_ =>
            {
                // The learn host already wrote the captured MIDI mapping to the store
                // by mutation; re-project and wind down the local learn-mode flag.
                RefreshMidiFromConfigStore();
                IsMidiLearnTarget = false;
            }));
        }
    }

    public ProgramViewModel(string name, IRalbenorLogger logger, IShowViewModel parentShow, IRalbenorAvaloniaFabric avaloniaFabric, ITimingProvider timingProvider, IBankViewModel parentBank, ILedMappingAssistant ledMappingAssistant)
        : this(logger, parentShow, avaloniaFabric, timingProvider, parentBank, ledMappingAssistant)
    {
        // The id is still Guid.Empty here, so the Name setter dispatches no rename.
        Name = name;
    }

    public ProgramViewModel(ProgramState state, IRalbenorLogger logger, IShowViewModel parentShow, IRalbenorAvaloniaFabric avaloniaFabric, ITimingProvider timingProvider, IBankViewModel parentBank, ILedMappingAssistant ledMappingAssistant)
        : this(logger, parentShow, avaloniaFabric, timingProvider, parentBank, ledMappingAssistant)
    {
        // Loads id and fields from the given state without dispatching anything back to the store.
        SetMemento(state);
    }

    public ICommand RenameCommand { get; }

    // This ViewModel projects a single ProgramState node out of the store, identified by _programId,
    // and follows external store changes to it.
    public IConfigurationStore? ConfigStore
    {
        get => _configStore;
        set
        {
            _configStore = value;
            // SerialDisposable disposes the previous store subscription when replaced, and null
            // just stops following. The selector reads _programId on each emission, so a later
            // SetMemento retargets it. Only changes to the five keyed fields get through, so
            // order, fader, canvas or dimmer changes in the store never reach RefreshFromState.
            // WhereNotNull skips states in which the program is missing, and ObserveOn raises the
            // notifications on the UI thread.
            _storeFollow.Disposable = value is null
                ? null
                : value.StateChanged
                    .Select(state => ShowSelectors.GetProgramById(state, _programId))
                    .WhereNotNull()
                    .DistinctUntilChanged(p => (p.FadeIn, p.Name, p.MidiEventType, p.MidiEventChannel, p.MidiEventId))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(RefreshFromState);
        }
    }

    private void DispatchProgramMetadataMutation(IShowMutation mutation)
    {
        // Checked here as well because FadeIn is not the only possible caller.
        if (_isSyncingFromConfigStore)
        {
            return;
        }

        // With no dispatcher the mutation is dropped.
        AvaloniaFabric.Dispatcher?.Dispatch(mutation);
    }

    private void RegisterAsMidiLearnTarget()
    {
        if (AvaloniaFabric.MidiLearnService is not { } midiLearnService)
        {
            Logger.LogInfo("MidiLearnService not available - cannot register program for MIDI learn");
            return;
        }

        // The id is derived from the current program and bank names, so a rename yields a
        // different learn target id.
        var target = new LearnTarget(
            Id: ProgramTriggerMapping.IdFor(Name, ParentBank?.Name),
            Name: Name,
            Path: $"Banks/{ParentBank?.Name ?? "Unknown"}/Programs",
            Scope: AutomationScope.Bank,
            Kind: AutomatableKind.Program);

        // Starts learning for this single target.
        midiLearnService.BeginLearn([target]);
    }

    /// <summary>
    /// Pushes an external ProgramState (from an undo/redo dispatch) into this VM.
    /// Setters re-dispatch, so the reentrance guard keeps undo from double-mutating the store.
    /// </summary>
    private void RefreshFromState(ProgramState programState)
    {
        // Set before any field is touched and cleared in finally, so a throwing property-changed
        // handler cannot leave dispatch disabled.
        _isSyncingFromConfigStore = true;
        try
        {
            // Same tolerance as the FadeIn setter: 1.00005 against 1.0 differs by 0.00005, which
            // is not greater than 0.0001, so the field stays and no event fires.
            if (Math.Abs(_fadeIn - programState.FadeIn) > 0.0001)
            {
                _fadeIn = programState.FadeIn;
                this.RaisePropertyChanged(nameof(FadeIn));
            }

            if (_name != programState.Name)
            {
                _name = programState.Name;
                this.RaisePropertyChanged(nameof(Name));
            }

            // Midi is computed from three fields, so it gets one notification after all three are
            // copied; a change of channel and id together raises one event, not two.
            var midiChanged = false;
            if (_midiEventType != programState.MidiEventType)
            {
                _midiEventType = programState.MidiEventType;
                midiChanged = true;
            }

            if (_midiEventChannel != programState.MidiEventChannel)
            {
                _midiEventChannel = programState.MidiEventChannel;
                midiChanged = true;
            }

            if (_midiEventId != programState.MidiEventId)
            {
                _midiEventId = programState.MidiEventId;
                midiChanged = true;
            }

            if (midiChanged)
            {
                this.RaisePropertyChanged(nameof(Midi));
            }
        }
        finally
        {
            _isSyncingFromConfigStore = false;
        }
    }

    /// <summary>
    /// Looks up the current MIDI mapping for this program from the ConfigStore
    /// and refreshes the VM's MIDI properties to reflect what's actually persisted.
    /// </summary>
    private void RefreshMidiFromConfigStore()
    {
        // Without a store the current MIDI fields are kept.
        if (ConfigStore is null)
        {
            return;
        }

        // Matches by _programId across the whole state, the same lookup the store follower uses,
        // so the bank and name of the program do not affect which node is read.
        var programState = ShowSelectors.GetProgramById(ConfigStore.Current, _programId);
        // A program absent from the state leaves the mapping as it is.
        if (programState is null)
        {
            return;
        }

        // Writes the fields directly and raises only Midi, which has no setter, so this path needs
        // no reentrance flag.
        var midiChanged = false;
        if (_midiEventType != programState.MidiEventType)
        {
            _midiEventType = programState.MidiEventType;
            midiChanged = true;
        }

        if (_midiEventChannel != programState.MidiEventChannel)
        {
            _midiEventChannel = programState.MidiEventChannel;
            midiChanged = true;
        }

        if (_midiEventId != programState.MidiEventId)
        {
            _midiEventId = programState.MidiEventId;
            midiChanged = true;
        }

        if (midiChanged)
        {
            this.RaisePropertyChanged(nameof(Midi));
        }
    }
    public string Name
    {
        get => _name;
        set
        {
            if (_name != value)
            {
                // Dispatch below only happens when the value actually changed.
                this.RaiseAndSetIfChanged(ref _name, value);
                // Skipped while syncing from the store and before an id exists, so loading or undo
                // never issues a rename.
                if (!_isSyncingFromConfigStore && _programId != Guid.Empty)
                {
                    IMutationBundle mutation = new RenameProgramBundle(_programId, value);
                    if (AvaloniaFabric.UndoableDispatch is { } undoable)
                    {
                        // The setter returns without waiting for the undoable dispatch to
                        // complete.
                        Utils.Utils.FireAndForget(undoable.DispatchAsync(mutation));
                    }
                    else
                    {
                        AvaloniaFabric.Dispatcher?.Dispatch(mutation);
                    }
                }
            }
        }
    }

    private RALBENOR.Data.Logger.IRalbenorLogger Logger { get; }
    public IShowViewModel ParentShow { get; }
    private IRalbenorAvaloniaFabric AvaloniaFabric { get; }
    private ITimingProvider TimingProvider { get; }
    public IBankViewModel ParentBank { get; }
    /// <summary>
    /// Holds the constructor's subscriptions; _storeFollow holds only the current store
    /// subscription.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();
    private readonly SerialDisposable _storeFollow = new();


    private string _name = string.Empty;
    /// <summary>
    /// Canvas states and virtual dimmer values are snapshots kept for CreateMemento; the store
    /// follower does not refresh them.
    /// </summary>
    private ImmutableListWithValueSemantics<CanvasState> _loadedCanvasStates = new();
    private ImmutableDictionary<Guid, byte> _loadedVirtualDimmerValues = ImmutableDictionary<Guid, byte>.Empty;

    public double FadeIn
    {
        get => _fadeIn;
        set
        {
            // Changes of 0.0001 or less are ignored, so rounding noise neither notifies nor
            // dispatches.
            if (Math.Abs(_fadeIn - value) > 0.0001)
            {
                this.RaiseAndSetIfChanged(ref _fadeIn, value);
                if (!_isSyncingFromConfigStore && _programId != Guid.Empty)
                {
                    // Fade-in changes go through the plain dispatcher, not the undoable one used
                    // for renames.
                    DispatchProgramMetadataMutation(new SetProgramFadeIn(_programId, value));
                }
            }
        }
    }

    /// <summary>
    /// Recomputed from the three MIDI fields on each read.
    /// </summary>
    public MidiDisplayInfo Midi => MidiDisplayInfo.FromMapping(_midiEventType, _midiEventChannel, _midiEventId);

    public IOscillationManagerViewModel GroupManager { get; }

    /// <summary>
    /// Replaced only by SetMemento, as an immutable copy.
    /// </summary>
    public IEnumerable<FaderState> States { get; private set; }

    public IEnumerable<CanvasState> CanvasStates => _loadedCanvasStates;

    [Reactive]
    private string[] _linkedValues;

    /// <summary>
    /// Until assigned, RenameCommand accepts any name, because the null-conditional call yields
    /// null, which is not false.
    /// </summary>
    [Reactive]
    private Func<string, bool> _validationFunc;

    [Reactive]
    private int _order;

    [Reactive]
    private bool _selected;

    [Reactive]
    private bool _isRenaming;

    [Reactive]
    private bool _isMidiLearnTarget;

    private double _fadeIn;
    private MidiEventType _midiEventType;
    private byte _midiEventChannel;
    private byte _midiEventId;
    /// <summary>
    /// Guid.Empty until SetMemento; both metadata setters dispatch nothing while it is empty.
    /// </summary>
    private Guid _programId;

    public Guid Id => _programId;

    /// <summary>
    /// The id is set first so the view model and group manager point at the new node;
    /// RefreshFromState then fills name, fade-in and MIDI under its flag, so loading dispatches
    /// nothing.
    /// </summary>
    public void SetMemento(ProgramState state)
    {
        Guard.IsNotNull(state);
        _programId = state.Id;
        RefreshFromState(state);
        GroupManager.ProgramId = state.Id;
        Order = state.Order;
        States = state.States.ToImmutableArray();
        _loadedCanvasStates = state.CanvasStates;
        _loadedVirtualDimmerValues = state.VirtualDimmerValues;
    }

    public void UpdateCanvasStates(IEnumerable<CanvasState> canvasStates)
    {
        // ToImmutableList copies the sequence, so later changes by the caller don't alter the
        // stored snapshot.
        _loadedCanvasStates = canvasStates.ToImmutableList().WithValueSemantics();
    }

    public void UpdateVirtualDimmerValues(ImmutableDictionary<Guid, byte> values)
    {
        _loadedVirtualDimmerValues = values;
    }

    /// <summary>
    /// Built from the view model's own fields, not read from the store, so unsynced local values go
    /// into the memento.
    /// </summary>
    public ProgramState CreateMemento()
    {
        var locks = GroupManager?.CreateMemento() ?? new OscillationManagerState();

        return new ProgramState
        {
            Id = _programId,
            FadeIn = FadeIn,
            Name = Name,
            GroupManager = locks,
            Order = Order,
            States = States.ToImmutableList().WithValueSemantics(),
            CanvasStates = _loadedCanvasStates,
            MidiEventType = _midiEventType,
            MidiEventChannel = _midiEventChannel,
            MidiEventId = _midiEventId,
            VirtualDimmerValues = _loadedVirtualDimmerValues
        };
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _disposables.Dispose();
        _storeFollow.Dispose();
        // Stops store following and the MIDI subscriptions before disposing the group manager.
        GroupManager.Dispose();
    }
}
