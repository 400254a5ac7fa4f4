using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Audio;
using RALBENOR.Avalonia;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Avalonia.Utils.Threading;
using RALBENOR.Avalonia.ViewModels.Show;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.Interfaces;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Merge;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Show;

public sealed partial class BankViewModel : ReactiveObject, INamed, IBankViewModel, IMemento<BankState>, IDisposable
{
    public delegate void EnterPressed();

    private readonly ILedMappingAssistant _ledMappingAssistant;

    /// <summary>The standardised pause applied around a program switch's
    /// merge transition (`docs/audits/atomic-state-changes.md` §5.1). One
    /// shared constant so the async-swap lifecycle (<see
    /// cref="MergeService.EndTransitionAsync"/>,
    /// <see cref="MergeService.ForceEndTransition"/>) and the synchronous
    /// state-mutation escape hatch
    /// (<see cref="ShowTransitionGate.TryPauseForTransitionForCurrentShow"/>)
    /// share one value. 1s is long enough for a typical case while any fade
    /// is consuming, and short — so a program slot that never resolves doesn't
    /// freeze the show indefinitely. Hard max ever tolerated is 1000ms.</summary>
    private static readonly TimeSpan TransitionTimeout = TimeSpan.FromMilliseconds(1000);

    private readonly IUiThreadScheduler _uiThreadScheduler;

    private readonly CompositeDisposable _disposables = new CompositeDisposable();
    private readonly Subject<(IProgramViewModel? Program, long SwitchId)> _selectedProgramChangedSubject = new();

    /// <summary>
    /// Monotonically increasing id assigned to the most recent program switch.
    /// <see cref="Interlocked"/>-backed so the setter and the load
    /// body see consistent values across threads.
    /// </summary>
    private long _programSwitchCounter;

    /// <summary>
    /// Switch-id of the load currently executing (0 = idle).
    /// </summary>
    private long _currentlyProcessingSwitchId;

    /// <summary>
    /// Completed when no program switch's <em>dispatches</em> are still
    /// in flight — the bank's one honest answer to "is it safe to
    /// dispatch show state now?" Armed synchronously at each program
    /// switch's source (the <see cref="SelectedProgram"/> setter) and
    /// settled only once the switch's deferred commit has finished.
    /// Fulfilled only by the switch that carries the latest counter
    /// value; superseded switches leave settling to the newest one.
    /// Lock-protected so the setter and the commit continuation can
    /// interleave safely.
    /// </summary>
    private TaskCompletionSource? _settled;
    private readonly object _settleGate = new();

    /// <summary>
    /// The deferred transition commit of the switch being processed
    /// (null when there is none).
    /// </summary>
    private Task? _pendingCommit;

    /// <summary>
    /// The previously-loaded program. Held on the bank because the bank
    /// orchestrates the transition.
    /// </summary>
    private volatile IProgramViewModel? _lastLoadedProgram;

    private Guid _bankId = Guid.Empty;

    /// <summary>
    /// Registered by <see cref="IBanksProgramsViewModel"/> when this
    /// bank is added. Checked on rename.
    /// </summary>
    [Reactive] private Func<string, bool>? _validationFunc;

    /// <summary>
    /// Per-bank writer surface. The centralised-config-store
    /// migration wired this from the orchestrating VM constructor;
    /// it was then tightened to <see cref="IConfigurationStore"/>
    /// directly so this VM no longer holds the lifetime-scoped writer
    /// services.
    /// </summary>
    public IConfigurationStore? ConfigStore { get; set; }

    /// <summary>The mutation bus carried into each child
    /// <see cref="ProgramViewModel"/> so its typed-setter sync-back reaches
    /// the config store + bus rather than the now-removed property-mirror
    /// arbiter.</summary>
    public IMutationDispatcher? Dispatcher { get; set; }

    private void SyncToConfigStore(IShowMutation mutation)
    {
        // With no dispatcher, setters change only the local value and nothing reaches the store.
        if (this.Dispatcher == null)
            return;

        this.Dispatcher.Dispatch(mutation);
    }

    /// <summary>"Is the target program name taken?" forwarded to each
    /// program VM's rename check. Stays a closure — it reads the Banks
    /// list, which the orchestrating show VM owns rather than the
    /// store.</summary>
    public Func<IProgramViewModel, string, bool>? ProgramValidationFunc { get; set; }

    private string _name = string.Empty;

    public string Name
    {
        get => this._name;
        set
        {
            if (this._name != value)
            {
                this.RaiseAndSetIfChanged(ref this._name, value);
                this.SyncToConfigStore(new SetBankName(this._bankId, value));
            }
        }
    }

    private void Rename(string newName)
    {
        // Renaming to the same name, or to a name the registered validation rejects, does nothing.
        // With no validation registered, every name is accepted.
        if (this._name == newName || this.ValidationFunc?.Invoke(newName) == false)
            return;

        this.RaiseAndSetIfChanged(ref this._name, newName, nameof(this.Name));
        var renameBundle = new RenameBankBundle(this._bankId, newName);
        // When the fabric offers undoable dispatch, the rename goes through it. Otherwise it goes
        // to the plain dispatcher, and if that is null too, only the local name changes.
        if (this.AvaloniaFabric.UndoableDispatch is { } undoableDispatch)
        {
            Utils.Utils.FireAndForget(undoableDispatch
                .DispatchAsync(renameBundle));
        }
        else
        {
            this.Dispatcher?.Dispatch(renameBundle);
        }
    }

    private bool _looped = false;

    public bool Looped
    {
        get => this._looped;
        set
        {
            if (this._looped != value)
            {
                this.RaiseAndSetIfChanged(ref this._looped, value);
                this.SyncToConfigStore(new SetBankLooped(this._bankId, value));
            }
        }
    }

    private int _autorun = 0;

    public int Autorun
    {
        get => this._autorun;
        set
        {
            if (this._autorun != value)
            {
                this.RaiseAndSetIfChanged(ref this._autorun, value);
                this.SyncToConfigStore(new SetBankAutorun(this._bankId, value));
            }
        }
    }

    private string _patching = string.Empty;

    public string Patching
    {
        get => this._patching;
        set
        {
            if (this._patching != value)
            {
                this.RaiseAndSetIfChanged(ref this._patching, value);
                this.SyncToConfigStore(new SetBankPatching(this._bankId, value));
            }
        }
    }

    private int _order = 0;

    public int Order
    {
        get => this._order;
        set => this.RaiseAndSetIfChanged(ref this._order, value);
    }

    [Reactive] private List<string> _linkedValues = [];

    [Reactive] private bool _selected;

    [Reactive] private bool _isRenaming;

    [Reactive] private ObservableCollection<IProgramViewModel> _programs;

    private bool _isDisposed;

    private long _lastSeenVersion = -1;

    /// <summary>The bank's one logger — this VM is the sole consumer.</summary>
    private IRalbenorLogger Logger { get; }

    public IShowViewModel ParentShow { get; }

    private IRalbenorAvaloniaFabric AvaloniaFabric { get; }

    private ITimingProvider TimingProvider { get; }

    public IBanksProgramsViewModel Parent { get; }

    public BankViewModel(
            IRalbenorLogger logger,
            IShowViewModel parentShow,
            IRalbenorAvaloniaFabric avaloniaFabric,
            ITimingProvider timingProvider,
            IBanksProgramsViewModel parent,
            ILedMappingAssistant ledMappingAssistant,
            IUiThreadScheduler uiThreadScheduler
    )
    {
        Guard.IsNotNull(logger);
        Guard.IsNotNull(parentShow);
        Guard.IsNotNull(avaloniaFabric);
        Guard.IsNotNull(timingProvider);
        Guard.IsNotNull(parent);
        Guard.IsNotNull(ledMappingAssistant);
        Guard.IsNotNull(uiThreadScheduler);

        this.Logger = logger;
        this.ParentShow = parentShow;
        this.AvaloniaFabric = avaloniaFabric;
        this.TimingProvider = timingProvider;
        this.Parent = parent;
        this._ledMappingAssistant = ledMappingAssistant;
        this._uiThreadScheduler = uiThreadScheduler;

        // The dispatcher is still null at this point, so these assignments set up local state
        // without dispatching anything.
        this.Name = string.Empty;
        this.Patching = string.Empty;
        this.Programs = new ObservableCollection<IProgramViewModel>();
        this.EnterPressedCommand = ReactiveCommand.Create(() => OnEnterPressed?.Invoke());
        this.RenameCommand = ReactiveCommand.Create<string>(Rename);

        this.SubscribeOnProperties();
        // Program-switch loads apply write-batches; running them
        // concurrently raced, so `ExhaustMapLatest` serialises them
        // without blocking the setter.
        this._disposables.Add(
            this._selectedProgramChangedSubject
                .ExhaustMapLatest(v => this.SelectedProgramChangedAsync(v))
                .Subscribe());

        // Per-frame observation of the show state with
        // value-equality short-circuit so sibling dispatches with
        // structurally-equal slices no-op. Replaces the per-mutation push-
        // style observer fan-out. The tick is optional: a host without one
        // (a unit-test harness) observes no frames.
        if (this.AvaloniaFabric.UiTickService is { } uiTickService)
        {
            this._disposables.Add(uiTickService.OnFrame(this.OnUiFrame));
        }
    }

    public BankViewModel(
            string name,
            IRalbenorLogger logger,
            IShowViewModel parentShow,
            IRalbenorAvaloniaFabric avaloniaFabric,
            ITimingProvider timingProvider,
            IBanksProgramsViewModel parent,
            ILedMappingAssistant ledMappingAssistant,
            IUiThreadScheduler uiThreadScheduler
    ) :
        this(logger, parentShow, avaloniaFabric, timingProvider, parent, ledMappingAssistant, uiThreadScheduler)
    {
        this.Name = name;
        this.Autorun = 0;
    }

    public BankViewModel(
            BankState state,
            IRalbenorLogger logger,
            IShowViewModel parentShow,
            IRalbenorAvaloniaFabric avaloniaFabric,
            ITimingProvider timingProvider,
            IBanksProgramsViewModel parent,
            ILedMappingAssistant ledMappingAssistant,
            IUiThreadScheduler uiThreadScheduler
    ) :
        this(logger, parentShow, avaloniaFabric, timingProvider, parent, ledMappingAssistant, uiThreadScheduler)
    {
        this.SetMemento(state);
    }

    private void SubscribeOnProperties()
    {
        this._disposables.Add(
            this.WhenAnyValue(o => o.Selected, o => o.Autorun, o => o.SelectedProgram)
                .Subscribe(this.UpdateAutorun));
    }

    private CancellationTokenSource _autorunCancellation = new();

    private async void UpdateAutorun((bool selected, int autorun, IProgramViewModel? selectedProgram) value)
    {
        try
        {
            // Any earlier autorun loop is cancelled before a new token is made. Each change of
            // selection, autorun or program therefore restarts the wait from zero.
            this._autorunCancellation.Cancel();
            this._autorunCancellation = new CancellationTokenSource();
            // Autorun runs only while this bank is selected, autorun is not zero and a program is
            // selected.
            if (value.selected && value.autorun != 0 && value.selectedProgram != null)
                await this.AutorunAsync(this._autorunCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Nothing
        }
        catch (Exception ex)
        {
            this.Logger.LogException(ex);
        }
    }

    private ProgramViewModel CreateProgramViewModel(ProgramState state)
    {
        var vm = new ProgramViewModel(state, this.Logger, this.ParentShow, this.AvaloniaFabric, this.TimingProvider,
            this, this._ledMappingAssistant);

        vm.ConfigStore = this.AvaloniaFabric.ConfigurationStore;
        // A null bank-level validation accepts any program name.
        vm.ValidationFunc = name => this.ProgramValidationFunc?.Invoke(vm, name) ?? true;
        return vm;
    }

    public Guid Id => this._bankId;

    public void SetMemento(BankState state)
    {
        Guard.IsNotNull(state);

        this.Logger.LogInfo($"Bank restoring state. Parent show: {this.ParentShow.Name}");

        this._bankId = state.Id;

        this.Autorun = state.Autorun;
        this.Looped = state.Looped;
        this.Name = state.Name;
        this.Order = state.Order;
        this.Patching = state.Patching;
        this.RebuildProgramsFromState(state.Programs);

        // Sync the observation watermark to the current Version so a
        // fresh bank doesn't double-apply the construction-time state
        // through the per-frame observer (which would otherwise fire on
        // the first tick after this VM gets wired up).
        this._lastSeenVersion = this.AvaloniaFabric.ConfigurationStore?.Version ?? -1;
    }

    /// <summary>
    /// Per-frame observation of the show state. Compares the store's Version
    /// against the cached watermark; when they differ, reads the slices
    /// this VM cares about and re-applies them.
    /// Replaces the per-mutation push-style observer fan-out:
    /// rather than walking the observer list on every settle, one Version
    /// read per VM per frame, with this body firing only on real change.
    /// </summary>
    private void OnUiFrame()
    {
        // A bank that has not yet been given an id from a saved state ignores frames.
        if (this._bankId == Guid.Empty) return;

        var store = this.AvaloniaFabric.ConfigurationStore;
        if (store == null) return;

        var storeVersion = store.Version;
        // The version watermark means the reconciliation runs at most once for each store change,
        // not once per frame.
        if (storeVersion == this._lastSeenVersion) return;
        this._lastSeenVersion = storeVersion;

        var show = store.Current;
        var bank = show.Banks.FirstOrDefault(b => b.Id == this._bankId);
        if (bank == null) return;

        // Per-bank re-apply.
        this.RebuildProgramsFromState(bank.Programs);

        // Active-program sync. The dispatch sets `Show.ActiveProgramId`;
        // we mirror it to the bank VM's SelectedProgram pointer.
        if (show.ActiveBankIndex >= 0 && show.ActiveBankIndex < show.Banks.Count &&
            show.Banks[show.ActiveBankIndex].Id == this._bankId)
        {
            var activeVm = this.Programs.OfType<ProgramViewModel>()
                .FirstOrDefault(vm => vm.Id == show.ActiveProgramId);

            // The setter is used only when the instance actually differs, so echoing the store's
            // active program back does not start another switch.
            if (activeVm is not null && !ReferenceEquals(this.SelectedProgram, activeVm))
            {
                this.SelectedProgram = activeVm;
            }
        }
    }

    /// <summary>
    /// Reconciles the in-memory program view-models with the new state's
    /// program list. Matches by <see cref="ProgramState.Id"/>: existing VMs
    /// keep their identity (so bindings hold); new ids spawn new VMs;
    /// vanished ids dispose their VMs. Insertion order tracks the state order.
    /// </summary>
    private void RebuildProgramsFromState(IReadOnlyList<ProgramState> newPrograms)
    {
        // Only ProgramViewModel entries are matched by id. Any other IProgramViewModel in the list
        // is neither disposed nor reordered here. Duplicate ids in the current list make
        // ToDictionary throw.
        var existingById = this.Programs.OfType<ProgramViewModel>().ToDictionary(vm => vm.Id);
        var newIds = newPrograms.Select(p => p.Id).ToHashSet();

        // Dispose VMs whose ids vanished.
        for (int i = this.Programs.Count - 1; i >= 0; i--)
        {
            if (this.Programs[i] is not ProgramViewModel vm) continue;
            if (newIds.Contains(vm.Id)) continue;
            vm.Dispose();
            this.Programs.RemoveAt(i);
        }

        // Walk the state list; reconcile position and creation.
        for (int i = 0; i < newPrograms.Count; i++)
        {
            var programState = newPrograms[i];
            if (existingById.TryGetValue(programState.Id, out var existing))
            {
                // An existing view model is moved, not recreated, so its identity and bindings
                // survive a reorder.
                if (this.Programs.IndexOf(existing) != i)
                {
                    this.Programs.Remove(existing);
                    this.Programs.Insert(i, existing);
                }
                continue;
            }

            // New id — spawn a VM and insert at the matching index.
            this.Programs.Insert(i, this.CreateProgramViewModel(programState));
        }

        // Order alignment only.
        for (int i = 0; i < newPrograms.Count; i++)
        {
            var entry = this.Programs[i];
            if (entry is null) continue;
            if (entry.Order != newPrograms[i].Order) entry.Order = newPrograms[i].Order;
        }
    }

    /// <summary>
    /// Capture the current bank VM + its program VMs as the saved
    /// <see cref="BankState"/>. Per-record sub-mementos are produced by
    /// each <c>ProgramViewModel.CreateMemento</c>.
    /// </summary>
    public BankState CreateMemento()
    {
        var programs = this.Programs
            .Select(CloneProgram)
            .ToImmutableList()
            .WithValueSemantics();

        return new BankState
        {
            Id = this._bankId,
            Autorun = this.Autorun,
            Looped = this.Looped,
            Name = this.Name,
            Order = this.Order,
            Patching = this.Patching,
            Programs = programs,
        };
    }

    private ProgramState CloneProgram(IProgramViewModel program)
    {
        // Every program in the list must also implement IMemento<ProgramState>. Otherwise this
        // cast throws.
        return program.CreateMemento();
    }

    # region IBankViewModel

    public bool SelectedProgramIsChanging { get; set; }

    private IProgramViewModel? _selectedProgram;

    public IProgramViewModel? SelectedProgram
    {
        get => this._selectedProgram;
        set
        {
            var v = value;

            if (!ReferenceEquals(v, this._selectedProgram))
            {
                // The waiter is armed before the counter is bumped and the switch is queued. That
                // way a caller who checks WhenProgramSwitchSettled right after setting the
                // property already sees a pending task.
                lock (this._settleGate)
                    this._settled ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                // Every real change gets a new, larger id, and SettleIfLatest compares against it.
                // Setting the same instance again creates no id and no load.
                var switchId = Interlocked.Increment(ref this._programSwitchCounter);

                this.RaiseAndSetIfChanged(ref this._selectedProgram, v);
                this._selectedProgramChangedSubject.OnNext((v, switchId));
            }
        }
    }

    private async Task<Unit> SelectedProgramChangedAsync((IProgramViewModel? Program, long SwitchId) value)
    {
        var switchId = value.SwitchId;

        Interlocked.Exchange(ref this._currentlyProcessingSwitchId, switchId);
        try
        {
            // Capture the outgoing program before `_lastLoadedProgram` is
            // reassigned below; the transition needs the old -> new pair.
            var previousProgram = this._lastLoadedProgram;
            await this.SelectedProgramChangedAsync(previousProgram, value.Program, switchId);

            this._lastLoadedProgram = value.Program;
        }
        finally
        {
            // The slot is cleared only if it still holds this switch's id, so a newer switch that
            // has already claimed it is left alone.
            Interlocked.CompareExchange(ref this._currentlyProcessingSwitchId, 0, switchId);

            // The switch's transition work (tracker feed, fade snapshot)
            // may still be dispatching after its load returns —
            // `_pendingCommit` is that work's task (null when there is
            // none). Settle only once that dispatch — the switch's LAST —
            // has been applied, so `WhenProgramSwitchSettled` waiters never
            // observe a settled bank with one of this switch's commits
            // still in flight.
            var commit = this._pendingCommit ?? Task.CompletedTask;
            this._pendingCommit = null;
            // The continuation runs even if the commit failed or was cancelled, because
            // ContinueWith with no OnlyOn flag fires on every outcome. Without that, a waiter
            // could be left hanging.
            _ = commit.ContinueWith(
                _ => this.SettleIfLatest(switchId),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        return Unit.Default;
    }

    /// <summary>
    /// Completes (immediately, when nothing is in flight) once no program
    /// switch is still loading and its deferred commit has settled.
    /// </summary>
    public Task WhenProgramSwitchSettled()
    {
        lock (this._settleGate)
            return this._settled?.Task ?? Task.CompletedTask;
    }

    private void SettleIfLatest(long switchId)
    {
        TaskCompletionSource? toSettle;
        lock (this._settleGate)
        {
            // Only the switch holding the newest counter value may complete the waiter. An older
            // switch finishing late returns here, so a waiter never sees the bank settled while a
            // newer switch is still loading.
            if (switchId != Interlocked.Read(ref this._programSwitchCounter))
                return; // A newer switch owns settling.
            toSettle = this._settled;
            this._settled = null;
        }

        // The completion runs outside the lock. The source was created with
        // RunContinuationsAsynchronously, so waiters do not run inline on this thread either way.
        toSettle?.TrySetResult();
    }

    public async Task SelectedProgramChangedAsync(IProgramViewModel? previousProgram, IProgramViewModel? newProgram, long switchId = 0)
    {
        var mergeService = this.AvaloniaFabric.MergeService;
        var configStore = this.AvaloniaFabric.ConfigurationStore;

        try
        {
            IOutputSnapshot? capturedOutputSnapshot = null;
            if (mergeService != null)
            {
                // The snapshot is cloned, so later merge passes cannot change the captured
                // starting values of the fade.
                capturedOutputSnapshot = mergeService.GetSnapshot().Clone();
            }

            // Display-level FROM baseline for the cross-fade —
            // `PlayedVirtualDimmerValues` resolves what the outgoing state
            // actually drove for fixtures whose dimmer was never written, so
            // the delta fade covers them too.
            var fromVirtualDimmers = configStore?.Current.PlayedVirtualDimmerValues(this.FixturesById());

            // Capture toProgramState early for p16 fade policies
            var toProgramState = ((IMemento<ProgramState>?)newProgram)?.CreateMemento();

            // Both atomic-state-changes.md §5.1 owners open together: the
            // config-store transition gate (defers every state mutation for
            // the whole program switch, §5.2) and the merge transition
            // (the render-side freeze window). Both owners' ends land
            // in `_pendingCommit`.
            configStore?.BeginTransition();
            mergeService?.BeginTransition($"Program change: {previousProgram?.Name} → {newProgram?.Name}");

            // This is a direct call that skips the setter, so it must not create a new switch id
            // or queue a second load. It only updates the field and raises change notification.
            if (!ReferenceEquals(this._selectedProgram, newProgram))
            {
                this.RaiseAndSetIfChanged(ref this._selectedProgram, newProgram, nameof(this.SelectedProgram));
            }

            this.SelectedProgramIsChanging = true;
            this.ProgramWillBeChanged();

            // A program not found in the list gives an index of -1, which skips the dispatch
            // below. A null program uses 0, but the null check below rules that case out.
            var newProgramIndex = newProgram != null ? this.Programs.IndexOf(newProgram) : 0;

            if (configStore != null && this.Selected && newProgram != null && newProgramIndex >= 0)
            {
                var bank = configStore.Current.Banks.FirstOrDefault(b => b.Id == this._bankId);

                var newProgramId = Guid.Empty;
                // The program id comes from the stored bank at the same index as the view model,
                // which assumes the two lists are in the same order. If the index is past the
                // stored list, the id stays Guid.Empty.
                if (bank != null && newProgramIndex < bank.Programs.Count)
                {
                    newProgramId = bank.Programs[newProgramIndex].Id;
                }

                // Dispatch only when the switch is actually needed —
                // the target differs, or the show is not yet
                // transitioning — not unconditionally on every load.
                var showState = configStore.Current;
                if (showState.ActiveProgramId != newProgramId || !showState.IsProgramTransitioning)
                {
                    this.Dispatcher?.Dispatch(new BeginProgramSwitch(newProgramId, this._bankId));
                }
            }

            // All programs are deselected first, so at most the new program ends up selected, and
            // only while this bank is selected.
            foreach (var program in this.Programs)
                program.Selected = false;

            previousProgram?.GroupManager.Unload(false);

            if (this.Selected && newProgram != null)
            {
                newProgram.Selected = true;

                var faders = newProgram.ParentShow.Faders ?? [];

                // When the store is null or holds no canvases, an empty list is passed to the
                // restore call.
                var savedCanvases = configStore?.Current.ActiveCanvases ?? new ImmutableListWithValueSemantics<CanvasState>();

                await this._ledMappingAssistant.RestoreLedMappingStateAsync(savedCanvases);

                // Reconcile the per-show fader VMs from the current show
                // state before the groups load reads them.
                FaderRefresh.FromShowState(faders, configStore?.Current, this.FixturesById());
                newProgram.GroupManager.Load(faders);

                // The linked values are every other program name, compared by name rather than
                // instance. Any program that shares the new program's name is left out too.
                newProgram.LinkedValues = Programs.Where(p => p.Name != newProgram.Name).Select(p => p.Name).ToArray();
            }

            if (mergeService != null)
            {
                var capturedConfigStore = configStore;
                var capturedDispatcher = this.Dispatcher;
                // With no fade time the transition ends without a fade and
                // the stored program fade is cleared instead.
                var fadeTimeSeconds = newProgram?.FadeIn ?? 0d;
                var fadeTime = TimeSpan.FromSeconds(fadeTimeSeconds);
                var capturedSnapshot = capturedOutputSnapshot;
                var capturedFaders = newProgram?.ParentShow.Faders;
                var capturedFromVirtualDimmers = fromVirtualDimmers;
                var capturedToProgram = toProgramState;
                this._pendingCommit = this.AvaloniaFabric.BackgroundWork.Run(async () =>
                {
                    try
                    {
                        // The merge transition is given at most TransitionTimeout to end, which is
                        // 1000 ms. After that, the fade is stored and the deferred mutations are
                        // committed.
                        await mergeService.EndTransitionAsync(TransitionTimeout).ConfigureAwait(false);

                        // A fade is built only when there is a positive FadeIn, a captured
                        // snapshot and a store. In every other case the stored fade is cleared, so
                        // a stale fade never runs on into the next program.
                        if (fadeTime > TimeSpan.Zero && capturedSnapshot is not null && capturedConfigStore is not null)
                        {
                            var fadeState = BuildProgramFadeState(
                                RalbenorClock.NowMs(this.AvaloniaFabric.Clock),
                                capturedSnapshot,
                                fadeTimeSeconds * 1_000.0,
                                capturedFaders,
                                capturedFromVirtualDimmers,
                                capturedToProgram);
                            capturedDispatcher?.Dispatch(
                                new SetProgramFade(fadeState),
                                intent: IntentSource.Engine);
                        }
                        else
                        {
                            capturedDispatcher?.Dispatch(new ClearProgramFade(), intent: IntentSource.Engine);
                        }

                        // Commit the deferred mutations AFTER the transition ends and
                        // the program fade (if any) is stored.
                        capturedConfigStore?.CommitTransition();

                        capturedDispatcher?.Dispatch(new SetIsProgramTransitioning(false));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation follows the same teardown as a failure, but it is not
                        // logged.
                        capturedConfigStore?.AbortTransition();
                        mergeService.ForceEndTransition();
                        capturedDispatcher?.Dispatch(new SetIsProgramTransitioning(false));
                    }
                    catch (Exception ex)
                    {
                        capturedConfigStore?.AbortTransition();
                        // An exception inside the continuation must still tear
                        // down the transition state, otherwise the output stays
                        // frozen until the next program switch.
                        mergeService.ForceEndTransition();
                        capturedDispatcher?.Dispatch(new SetIsProgramTransitioning(false));
                        this.Logger.LogException(ex);
                    }
                });
            }
            else
            {
                // No merge pass: commit the deferred mutations and clear the
                // gate now (there is no transition continuation to do it).
                configStore?.CommitTransition();
                this.Dispatcher?.Dispatch(new SetIsProgramTransitioning(false));
            }

            // Listeners get null first, from ProgramWillBeChanged, and then the new program once
            // the load has gone through.
            this.ProgramChanged?.Invoke(newProgram);
        }
        catch (Exception ex)
        {
            this.Logger.LogException(ex);
            // The synchronous abort path also rebalances both transition
            // gates, so a failed switch doesn't leave them held.
            configStore?.AbortTransition();
            mergeService?.ForceEndTransition();
            this.Dispatcher?.Dispatch(new SetIsProgramTransitioning(false));
        }
        finally
        {
            // The flag is cleared when this method returns, which can be before the background
            // commit has finished. Use WhenProgramSwitchSettled to know the switch is fully
            // complete.
            this.SelectedProgramIsChanging = false;
        }
    }

    private void ProgramWillBeChanged()
    {
        this.ProgramChanged?.Invoke(null);
    }

    public void StopSelectedProgram()
    {
        this.ProgramWillBeChanged();

        this._selectedProgram?.GroupManager.Unload(true);

        this._lastLoadedProgram = null;
    }

    private async Task AutorunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && this.Autorun != 0 && this.Selected)
        {
            var milliseconds =
                TempoConverter.BarsToMilliseconds(
                    this.AvaloniaFabric.ConfigurationStore?.Current.MasterSpeed ?? 120d,
                    AppConstraints.OscillationSpeedCalculated[MidiUtils.ConvertHumanReadableIndexToOffset(this.Autorun)]);

            await this.TimingProvider
                .DelayAsync(TimeSpan.FromMilliseconds((int)milliseconds), cancellationToken)
                .ConfigureAwait(false);
            var selectedProgram = this.SelectedProgram;
            if (selectedProgram is null)
            {
                continue;
            }

            int nextIndex;
            var idx = this.Programs.IndexOf(selectedProgram);
            {
                var i = idx + 1;
                // At the end of the list a looped bank wraps to the first program. An unlooped
                // bank stays on the last one, and setting it again is a no-op in the setter.
                if (i >= this.Programs.Count)
                    i = this.Looped ? 0 : this.Programs.Count - 1;
                nextIndex = i;
            }
            await this.TimingProvider.ExecuteInUIThreadAsync(
                () => this.SelectedProgram = this.Programs[nextIndex],
                cancellationToken).ConfigureAwait(false);
        }
    }

    # endregion IBankViewModel

    # region ICommands

    public ReactiveCommand<Unit, Unit> EnterPressedCommand { get; }
    public ICommand RenameCommand { get; }

    public event EnterPressed? OnEnterPressed;
    public event IBankViewModel.ProgramChangedHandler? ProgramChanged;

    # endregion ICommands

    public void AddProgram(ProgramState state)
    {
        Guard.IsNotNull(state);
        this.Dispatcher?.Dispatch(new AddProgram(state));
    }

    public void RecalculateOrderOfPrograms()
    {
        // The order is renumbered from zero by list position on the view models only. This does
        // not dispatch to the store.
        for (int i = 0; i < this.Programs.Count; i++)
            this.Programs[i].Order = i;
    }

    private IReadOnlyDictionary<Guid, FixtureRecord> FixturesById()
    {
        var map = this.AvaloniaFabric.FixtureStore?.Current?.Fixtures;
        // A missing fixture store, or a store with no current state, gives an empty map rather
        // than null.
        return map ?? ImmutableDictionary<Guid, FixtureRecord>.Empty;
    }

    /// <summary>
    /// Builds the immutable program fade state from the upcoming-state snapshot and
    /// metadata. The byte-domain delta set lets the transform fade function
    /// run as <c>out[i] = mid[i] + (to[i] - mid[i]) * progress</c>
    /// without re-deriving (fixture × attribute) membership.
    /// </summary>
    private static ProgramFadeState BuildProgramFadeState(
        long startTimestamp,
        IOutputSnapshot fromSnapshot,
        double durationMs,
        IEnumerable<IFaderViewModel>? faders,
        ImmutableDictionary<Guid, byte>? fromVirtualDimmers = null,
        ProgramState? toProgram = null)
    {
        // Capture at least 8 universes so that later universes written
        // mid-fade get a stable captured baseline (zero).
        var universeCount = Math.Max(fromSnapshot.UniverseCount, 8);
        var capturedFromSnapshot = new ImmutableArray<byte>[universeCount];
        var deltaKeys = ImmutableHashSet.CreateBuilder<int>();
        // Every channel of each captured universe joins the delta set, so a universe with no
        // source data still fades from zero. Example: 8 universes give 8 × 512 = 4096 delta keys.
        for (int u = 0; u < universeCount; u++)
        {
            // Each universe is padded to exactly 512 channels. Missing source channels stay zero,
            // and anything past 512 is cut off.
            var bytes = new byte[AppConstraints.UniverseSize];
            if (u < fromSnapshot.UniverseCount)
            {
                var src = fromSnapshot.GetUniverse(u);
                var copyCount = Math.Min(AppConstraints.UniverseSize, src.Length);
                for (int ch = 0; ch < copyCount; ch++)
                    bytes[ch] = src[ch];
            }
            // Every channel of every captured universe is in the delta set,
            // unconditionally.
            for (int ch = 0; ch < AppConstraints.UniverseSize; ch++)
                deltaKeys.Add(ProgramFadeState.EncodeDeltaKey(u, ch));
            // The bytes are copied again before being wrapped without a copy, so no later write to
            // the scratch buffer can reach the immutable snapshot.
            capturedFromSnapshot[u] = ImmutableCollectionsMarshal.AsImmutableArray(bytes.ToArray());
        }

        // 16-bit pair metadata (p16 channel-resolution workstream):
        // discover the in-scope pairs from the destination program's
        // fader set + the captured `from` snapshot. The transform fade
        // function consults this to lerp pair values in the 16-bit
        // domain. Built once at fade start; immutable thereafter.
        var sixteenBitPairs = ImmutableArray<SixteenBitPair>.Empty;
        var sixteenBitPairsByCoarse = ImmutableDictionary<int, SixteenBitPair>.Empty;
        var sixteenBitFineChannels = ImmutableHashSet<int>.Empty;
        if (faders is not null)
        {
            var faderInfos = faders
                .Where(f => f.Settings?.Metadata is not null)
                .Select(f =>
                {
                    var m = f.Settings.Metadata;
                    // DMX addresses are 1-based and each universe holds 512 channels. Example:
                    // address 1 maps to universe 0, 512 to universe 0, and 513 to universe 1.
                    var universeId = (f.DmxAddress - 1) / AppConstraints.UniverseSize;
                    return new FaderInfo(
                        f.DmxAddress,
                        universeId,
                        Is16BitCoarse: m.Is16BitCoarse,
                        Is16BitFine: m.Is16BitFine,
                        AttribId: m.AttribId ?? default,
                        PairedChannelId: m.PairedChannelId);
                })
                .ToImmutableArray();
            var result = SixteenBitPairDiscovery.DiscoverPairs(faderInfos, fromSnapshot);
            sixteenBitPairs = result.Pairs;
            sixteenBitPairsByCoarse = result.PairsByCoarse;
            sixteenBitFineChannels = result.FineChannels;
        }

        return new ProgramFadeState
        {
            IsActive = true,
            StartTimestamp = startTimestamp,
            DurationMs = durationMs,
            CapturedFromSnapshot = ImmutableCollectionsMarshal.AsImmutableArray(capturedFromSnapshot),
            DeltaChannels = deltaKeys.ToImmutable(),
            SixteenBitPairs = sixteenBitPairs,
            SixteenBitPairsByCoarse = sixteenBitPairsByCoarse,
            SixteenBitFineChannels = sixteenBitFineChannels,
            // The display-level FROM baseline for the cross-fade; null
            // simply contributes no delta where to-values are missing.
            CapturedFromVirtualDimmerValues = fromVirtualDimmers ?? ImmutableDictionary<Guid, byte>.Empty,
        };
    }

    public void Dispose()
    {
        // Dispose is idempotent. A second call returns before disposing the cancellation source
        // again.
        if (this._isDisposed) return;
        this._isDisposed = true;
        this._disposables.Dispose();
        this._autorunCancellation.Cancel();
        this._autorunCancellation.Dispose();

        // Settle any waiter still parked on a program-switch load.
        TaskCompletionSource? toSettle;
        lock (this._settleGate)
        {
            toSettle = this._settled;
            this._settled = null;
        }
        toSettle?.TrySetResult();

        // The list is copied first, so disposing a program cannot change the collection while it
        // is being enumerated.
        foreach (var progVm in this.Programs.OfType<IDisposable>().ToList())
            progVm.Dispose();
    }
}
