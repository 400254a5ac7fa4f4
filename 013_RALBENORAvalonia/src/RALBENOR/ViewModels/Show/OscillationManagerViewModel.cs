/*
 * Keeps a list of oscillator view models in step with the oscillators the configuration store
 * holds for one program, and turns user actions into show mutations sent to the store instead of
 * editing the list directly. Reconcile reads the program's oscillators with live automation
 * projected over them, drops view models whose ids are gone and creates view models for new ids.
 * It runs on UI frames when the store version has moved, or on each StateChanged event when there
 * is no tick service. Faders given to Load are kept so that view models created later also receive
 * them, and any list or property change sets OscillationChanged.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CommunityToolkit.Diagnostics;
using DynamicData;
using DynamicData.Binding;
using RALBENOR.Avalonia;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Services;
using RALBENOR.Selectors;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace RALBENOR.ViewModels.Show;

public sealed partial class OscillationManagerViewModel : ReactiveObject, IOscillationManagerViewModel
{
    private Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Keyed by OscillatorId, so each oscillator id has at most one view model.
    /// </summary>
    private readonly SourceCache<IOscillatorViewModel, Guid> _source;
    private readonly ReadOnlyObservableCollection<IOscillatorViewModel> _oscillators;
    /// <summary>
    /// Null until Load and again after Unload; Reconcile hands faders to new view models only while
    /// this is set.
    /// </summary>
    private IList<IFaderViewModel> _loadedFaders;
    private CompositeDisposable Disposables { get; }
    private IRalbenorLogger Logger { get; }
    private IRalbenorAvaloniaFabric Fabric { get; }
    private ITimingProvider TimingProvider { get; }

    public ReadOnlyObservableCollection<IOscillatorViewModel> Oscillators => _oscillators;

    [Reactive] private IOscillatorViewModel _selected;
    [Reactive] private bool _oscillationChanged;

    public Guid ProgramId
    {
        get => _programId;
        set
        {
            if (_programId == value)
                return;
            _programId = value;
            // Resetting the seen version makes the next frame's TickReconcile run again for the
            // new program, not just this immediate pass.
            _lastSeenConfigVersion = -1L;
            Reconcile();
        }
    }
    private Guid _programId;
    private long _lastSeenConfigVersion = -1L;

    public OscillationManagerViewModel(
        IRalbenorLogger logger, IRalbenorAvaloniaFabric fabric, ITimingProvider timingProvider)
    {
        Guard.IsNotNull(logger);
        Guard.IsNotNull(fabric);
        Guard.IsNotNull(timingProvider);

        Logger = logger;
        Fabric = fabric;
        TimingProvider = timingProvider;

        Disposables = new CompositeDisposable();

        _source = new SourceCache<IOscillatorViewModel, Guid>(o => o.OscillatorId);
        // DisposeMany disposes each view model when it leaves the cache, and disposes those still
        // present when the subscription ends.
        _source.Connect()
            .Bind(out _oscillators)
            .DisposeMany()
            .Subscribe()
            .AddToCompositeDisposable(Disposables);

        // Compares by reference, so only the selected instance gets IsSelected true, and a null
        // selection clears every flag.
        this.WhenAnyValue(o => o.Selected)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(selected =>
            {
                foreach (var osc in _oscillators)
                    osc.IsSelected = ReferenceEquals(osc, selected);
            })
            .AddToCompositeDisposable(Disposables);

        // Fires on every add or remove in the bound list; nothing in this class sets the flag back
        // to false.
        _oscillators.ToObservableChangeSet()
            .Subscribe(_ => OscillationChanged = true)
            .AddToCompositeDisposable(Disposables);

        // Polling per frame with a version check folds several store changes within one frame into
        // a single Reconcile; with neither service present, nothing reconciles automatically.
        if (Fabric.UiTickService is { } uiTick)
            uiTick.OnFrame(TickReconcile).AddToCompositeDisposable(Disposables);
        else if (Fabric.ConfigurationStore is { } store)
            store.StateChanged.Subscribe(_ => Reconcile()).AddToCompositeDisposable(Disposables);
    }

    /// <summary>
    /// Example: with 7 last seen, a frame reading 7 does nothing, while a frame reading 9 stores 9
    /// and reconciles once.
    /// </summary>
    private void TickReconcile()
    {
        if (Fabric.ConfigurationStore is not { } store) return;
        var v = store.Version;
        if (v == _lastSeenConfigVersion) return;
        _lastSeenConfigVersion = v;
        Reconcile();
    }

    private void ReconcileNow()
    {
        // Recording the version first stops the next frame from reconciling the same version a
        // second time.
        if (Fabric.ConfigurationStore is { } store) _lastSeenConfigVersion = store.Version;
        Reconcile();
    }

    private void Reconcile()
    {
        if (Fabric.ConfigurationStore is not { } store)
            return;

        // With no store or an empty program id the cache is left as it is; a program that cannot
        // be found yields an empty list, which removes every view model.
        if (_programId == Guid.Empty)
            return;

        var program = ShowSelectors.GetProgramById(store.Current, _programId);
        var stateOscillators =
            program?.GroupManager.Oscillators ?? new ImmutableListWithValueSemantics<OscillatorState>();

        var stateOscillatorsWithLive =
            store.Current.LiveAutomation.ProjectOscillators(stateOscillators);

        // Track which VMs were freshly constructed in this pass
        // so LoadFaders only fires on those, not on every cache entry.
        var newlyCreated = new List<IOscillatorViewModel>();
        _source.Edit(updater =>
        {
            // ToDictionary throws if two oscillators share an id.
            var stateById = stateOscillatorsWithLive.ToDictionary(s => s.Id);

            // The ids are copied into a list first so the cache is not changed while its items are
            // being enumerated.
            foreach (var id in updater.Items
                         .Where(vm => !stateById.ContainsKey(vm.OscillatorId))
                         .Select(vm => vm.OscillatorId)
                         .ToList())
            {
                updater.Remove(id);
            }

            foreach (var (id, state) in stateById)
            {
                // Existing view models are left untouched here; only ids without an entry get a
                // new view model.
                if (!updater.Lookup(id).HasValue)
                {
                    var vm = CreateOscillatorViewModel(id);
                    SubscribeToOscillatorSavableProperties(vm);
                    updater.AddOrUpdate(vm);
                    newlyCreated.Add(vm);
                }
            }
        });

        // Faders are handed over after the edit completes, and only to view models made in this
        // pass.
        if (_loadedFaders is not null && newlyCreated.Count > 0)
        {
            foreach (var vm in newlyCreated)
                vm.LoadFaders(_loadedFaders);
        }
    }

    private IOscillatorViewModel CreateOscillatorViewModel(Guid oscillatorId)
        => Fabric.GetOscillatorViewModel(oscillatorId, ProgramId, null, Logger, TimingProvider);

    public void Dispose()
    {
        // Subscriptions go first; ending the DisposeMany subscription disposes the cached view
        // models before the cache itself is disposed.
        Disposables.Dispose();
        _source.Dispose();
    }

    public void Load(IEnumerable<IFaderViewModel> faders)
    {
        Guard.IsNotNull(faders);
        // A list is reused as is, otherwise the sequence is copied once, and the reference is kept
        // for later reconciles.
        var fadersList = faders as IList<IFaderViewModel> ?? faders.ToList();
        _loadedFaders = fadersList;

        // Iterates over a snapshot, so a reconcile changing the collection during LoadFaders does
        // not break the loop.
        foreach (var osc in _oscillators.ToArray())
        {
            osc.LoadFaders(fadersList);
        }
    }

    public void Unload(bool resetValues = true)
    {
        foreach (var osc in _oscillators.ToArray())
        {
            osc.UnloadFaders(resetValues);
        }

        _loadedFaders = null;
    }

    private IDisposable UndoGroup(string description)
        => Fabric.UndoableDispatch?.BeginGroup(description) ?? Disposable.Empty;

    private void SendEdit(string description, params IShowMutation[] members)
    {
        // With no dispatcher the edit is dropped; without undo each mutation is dispatched on its
        // own, otherwise they are bundled under one description.
        if (Fabric.Dispatcher is not { } dispatcher) return;
        if (Fabric.UndoableDispatch is null)
        {
            foreach (var member in members)
                dispatcher.Dispatch(member, null);
            return;
        }
        var bundle =
            new OscillatorEditBundle(
                description,
                members,
                null);
        bundle.SendAsUndoable(Fabric.UndoableDispatch, dispatcher);
    }

    public void RemoveAllOscillation(IEnumerable<IFaderViewModel> faders)
    {
        // Detaches the faders from every oscillator, then asks the store to remove any oscillator
        // left with no faders, all in one undo group.
        var removedIds = faders.Select(f => f.Id).ToHashSet();
        using (UndoGroup("Remove oscillation"))
        {
            foreach (var osc in _oscillators.ToArray())
            {
                osc.RemoveFaders(removedIds);
                if (osc.IsEmpty)
                {
                    SendEdit(
                        "Remove oscillator",
                        new RemoveOscillator(osc.OscillatorId));
                }
            }
        }
    }

    public void Add(IEnumerable<IFaderViewModel> faders, OscillationFunc func, double speed)
    {
        // The whole add (cleanup + create) is one undo unit.
        var group = UndoGroup("Add oscillator");
        RemoveAllOscillation(faders);

        var fadersList = faders as ICollection<IFaderViewModel> ?? faders.ToList();
        // An empty fader set still removes existing oscillation, but creates no new oscillator.
        if (fadersList.Count == 0)
        {
            group.Dispose();
            return;
        }

        var newId = Guid.NewGuid();
        // New oscillators start running with Shape 50, Phase 0, Chase 0 and Amount 128.
        var newState = new OscillatorState
        {
            Id = newId,
            Name = OscillatorName.Compose(null, func, fadersList),
            Func = func,
            Speed = speed,
            Shape = 50,
            Phase = 0,
            Chase = 0,
            Amount = 128,
            IsRunning = true,
            // WithValueSemantics gives the fader id list structural equality.
            FadersIds = fadersList.Select(f => f.Id).ToImmutableList().WithValueSemantics()
        };

        SendEdit("Add oscillator", new AddOscillator(newState));
        group.Dispose();

        // Reconciling right away lets the new view model be found below; if the store has not yet
        // applied the mutation it is missing and the method returns.
        ReconcileNow();

        var vm = _oscillators.FirstOrDefault(o => o.OscillatorId == newId);
        if (vm is null)
            return;

        vm.LoadFaders(fadersList);
        Selected = vm;
    }

    public bool Delete(IOscillatorViewModel osc)
    {
        Guard.IsNotNull(osc);
        // Always returns true; the view model leaves the list only when a later reconcile sees the
        // oscillator gone.
        SendEdit(
            "Remove oscillator",
            new RemoveOscillator(osc.OscillatorId));
        return true;
    }

    public bool DeleteSelected()
    {
        var osc = Selected;
        if (osc is null) return false;
        // Selection is cleared before the delete so it never points to a removed oscillator.
        Selected = null;
        return Delete(osc);
    }

    public void DeleteAll()
    {
        if (Fabric.ConfigurationStore is not { } store)
            return;
        if (_programId == Guid.Empty)
            return;
        var program = ShowSelectors.GetProgramById(store.Current, _programId);
        // A missing program gives an empty id list, and ClearAllOscillators is still sent.
        var ids = program?.GroupManager.Oscillators.Select(o => o.Id) ?? [];
        SendEdit(
            "Remove all oscillators",
            new ClearAllOscillators(new RALBENOR.Data.ImmutableListWithValueSemantics<Guid>(ids)));
    }

    public bool Play(IOscillatorViewModel osc)
    {
        return StartStopOscillator(osc, true);
    }

    public bool PlaySelected()
    {
        return Selected is not null && Play(Selected);
    }

    public bool Stop(IOscillatorViewModel osc)
    {
        return StartStopOscillator(osc, false);
    }

    public bool StopSelected()
    {
        return Selected is not null && Stop(Selected);
    }

    public void RunAll(bool isRunning)
    {
        // All IsRunning changes fall in one undo group.
        using var group = UndoGroup(isRunning ? "Play all oscillators" : "Stop all oscillators");
        foreach (var oscillatorViewModel in _oscillators.ToArray())
        {
            oscillatorViewModel.IsRunning = isRunning;
        }
    }

    private static bool StartStopOscillator(IOscillatorViewModel osc, bool isRunning)
    {
        // Throws on null and otherwise always returns true.
        Guard.IsNotNull(osc);
        osc.IsRunning = isRunning;
        return true;
    }

    private void SubscribeToOscillatorSavableProperties(IOscillatorViewModel oscillatorViewModel)
    {
        // These subscriptions join the manager's Disposables, so they last until the manager is
        // disposed, not until the view model leaves the cache.
        oscillatorViewModel
            .WhenAnyValue(
                vm => vm.Amount,
                vm => vm.Chase,
                vm => vm.Func,
                vm => vm.IsRunning,
                vm => vm.Name,
                vm => vm.Phase,
                vm => vm.Speed)
            .Subscribe(_ => OscillationChanged = true)
            .AddToCompositeDisposable(Disposables);

        oscillatorViewModel.FadersIds.ToObservableChangeSet()
            .Subscribe(_ => OscillationChanged = true)
            .AddToCompositeDisposable(Disposables);
    }

    public OscillationManagerState CreateMemento()
    {
        // Returns the program's GroupManager state straight from the store, or an empty state when
        // there is no store or no such program.
        if (Fabric.ConfigurationStore is not { } store)
            return new OscillationManagerState();
        var program = ShowSelectors.GetProgramById(store.Current, ProgramId);
        return program?.GroupManager ?? new OscillationManagerState();
    }
}

/// <summary>
/// Composes an oscillator's name from an optional base name, its function
/// and the DMX addresses and mapping names of its faders.
/// </summary>
public static class OscillatorName
{
    /// <summary>
    /// Reduces each fader to its DMX address and mapping name before passing it to
    /// OscillatorNaming.Compose.
    /// </summary>
    public static string Compose(string baseName, OscillationFunc func, IEnumerable<IFaderViewModel> faders)
        => OscillatorNaming.Compose(
            baseName,
            func,
            faders.Select(f => (f.DmxAddress, f.MappingName)));
}
