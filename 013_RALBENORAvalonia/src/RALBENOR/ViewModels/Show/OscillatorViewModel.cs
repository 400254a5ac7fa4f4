using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Extensions;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Selectors;
using RALBENOR.Utils;
using ReactiveUI;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// Screen model for one oscillator. The store is the source of truth: every getter re-resolves the
/// oscillator from the current show state, and every setter dispatches a SetOscillatorState instead
/// of holding a local copy.
/// </summary>
public sealed class OscillatorViewModel : ReactiveObject, IOscillatorViewModel
{
    private readonly IConfigurationStore _configStore;
    private readonly IMutationDispatcher _dispatcher;
    private readonly IUndoableDispatch? _undoable;

    private readonly Guid _oscillatorId;
    private readonly Guid _programId;

    private readonly Dictionary<Guid, IFaderViewModel> _fadersDict;
    public Guid OscillatorId => _oscillatorId;
    private ITimingProvider TimingProvider { get; }
    private IRalbenorLogger Logger { get; }
    private bool _isSelected;

    private readonly CompositeDisposable _subscriptions = [];

    public OscillatorViewModel(
        IConfigurationStore configStore,
        IMutationDispatcher dispatcher,
        Guid oscillatorId,
        Guid programId,
        IEnumerable<IFaderViewModel> faders,
        IRalbenorLogger logger,
        ITimingProvider timingProvider,
        IUndoableDispatch? undoable = null)
    {
        // An empty id could never resolve in the store, so every getter would silently return its
        // default.
        if (oscillatorId == Guid.Empty)
        {
            throw new ArgumentException(
                "OscillatorViewModel requires a non-empty id; the manager must dispatch " +
                "AddOscillator before constructing the VM.",
                nameof(oscillatorId));
        }

        _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _undoable = undoable;
        _oscillatorId = oscillatorId;
        _programId = programId;
        TimingProvider = timingProvider;
        Logger = logger;

        // A null faders argument yields empty collections. ToDictionary throws if two faders share
        // an id.
        Guid[]? fadersIds = faders?.Select(x => x.Id).ToArray() ?? [];
        FadersIds = new ObservableCollection<Guid>(fadersIds);

        _fadersDict = faders?.ToDictionary(f => f.Id) ?? [];

        SetupSubscriptions();
    }

    private void SetupSubscriptions()
    {
        // DistinctUntilChanged compares the resolved OscillatorState, so unrelated store changes
        // that leave this oscillator equal cause no refresh. The 16 ms throttle collapses bursts
        // of changes into roughly one refresh per 60 Hz frame.
        _configStore.StateChanged
            .Select(s => ResolveOscillator(s, _programId, _oscillatorId))
            .DistinctUntilChanged()
            .Throttle(TimeSpan.FromMilliseconds(16))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(oscillator =>
            {
                // A null result means the oscillator was cleared or removed. The getters then
                // return their defaults and no refresh is raised.
                if (oscillator is not null)
                {
                    RefreshAllProperties();
                }
            })
            .DisposeWith(_subscriptions);

        this.WhenAnyValue(o => o.IsSelected)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(selected =>
            {
                // Iterates a snapshot, so FadersIds can be changed by other code while the
                // highlight loop is running.
                foreach (var id in FadersIds.ToArray())
                {
                    if (_fadersDict.TryGetValue(id, out var fader))
                    {
                        fader.IsHighlighted = selected;
                    }
                }
            })
            .DisposeWith(_subscriptions);

        this.WhenAnyValue(o => o.IsRunning)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>
            {
            })
            .DisposeWith(_subscriptions);
    }

    private void RefreshAllProperties()
    {
        this.RaisePropertyChanged(nameof(Speed));
        this.RaisePropertyChanged(nameof(Phase));
        this.RaisePropertyChanged(nameof(Shape));
        this.RaisePropertyChanged(nameof(Chase));
        this.RaisePropertyChanged(nameof(Amount));
        this.RaisePropertyChanged(nameof(Func));
        this.RaisePropertyChanged(nameof(IsRunning));
        this.RaisePropertyChanged(nameof(Name));
    }

    private OscillatorState? GetCurrentOscillator() => ResolveOscillator(_configStore.Current, _programId, _oscillatorId);

    /// <summary>
    /// Resolves the current shape of oscillator <paramref name="oscillatorId"/> within
    /// <paramref name="programId"/>, preferring the live automation layer over the
    /// program's authored oscillators. Returns null when the oscillator is cleared in the
    /// live layer or does not exist in the program either.
    /// </summary>
    private static OscillatorState? ResolveOscillator(ShowState state, Guid programId, Guid oscillatorId)
    {
        // The live automation layer wins over the authored program. A cleared live entry hides the
        // oscillator even when the program still defines it.
        foreach (var entry in state.LiveAutomation.Oscillators)
        {
            if (entry.OscId == oscillatorId)
            {
                return entry.IsCleared ? null : entry.State;
            }
        }

        var program = ShowSelectors.GetProgramById(state, programId);
        return program?.GroupManager.Oscillators.FirstOrDefault(o => o.Id == oscillatorId);
    }

    /// <summary>
    /// Dispatches a configuration mutation to update the oscillator stored within the configuration store.
    /// </summary>
    /// <param name="updater">
    /// A function that takes the current <see cref="OscillatorState"/> and returns an updated version with changes applied.
    /// </param>
    /// <param name="intent">
    /// The intent source driving this change, or null when none applies. Pass <see cref="IntentSource.Engine"/>
    /// for changes to derived state such as the oscillator's composed name.
    /// </param>
    /// <param name="property">
    /// The edited property's name (e.g. "BaseName", "Speed"), or null where no per-gesture bucket key
    /// applies. Combined with the stable oscillator id to form the edit-gesture bucket key.
    /// </param>
    /// <remarks>
    /// When an <see cref="IUndoableDispatch"/> is wired and no intent is given, the change is sent through
    /// the undo apparatus inside a bundle keyed by this property's edit gesture. The mutation dispatched is
    /// the same <see cref="SetOscillatorState"/> the direct path dispatches.
    /// </remarks>
    private void UpdateOscillatorInConfigStore(
        Func<OscillatorState, OscillatorState> updater,
        IntentSource? intent = null,
        string? property = null)
    {
        var current = GetCurrentOscillator();
        // If the oscillator no longer resolves, nothing is dispatched. The calling setter still
        // raises its change notification, and the getter then returns its default.
        if (current is null)
        {
            return;
        }

        // The mutation both branches dispatch — one definition keeps the authoritative store identical
        // whether or not the undo apparatus is in the path.
        var updated = updater(current);
        var dispatch = new SetOscillatorState(_oscillatorId, updated);

        // An explicit intent, including Derived, always skips the undo apparatus. Programmatic
        // changes such as name recomposition therefore never land on the undo stack.
        if (_undoable == null || intent.HasValue)
        {
            _dispatcher.Dispatch(dispatch, intent);
            return;
        }

        // Each property's gesture is independent; the oscillator id is the stable term.
        var gesture = new OscillatorEditBundle(
            $"Oscillator {property ?? "settings"}",
            [dispatch],
            property is { } p ? EditGestureKey.For(_undoable, _oscillatorId, p) : null);
        gesture.SendAsUndoable(_undoable, _dispatcher);
    }

    public double Speed
    {
        get => GetCurrentOscillator()?.Speed ?? 1.0;
        set
        {
            // Changes smaller than 0.0001 are ignored, so slider jitter does not dispatch
            // mutations. PropertyChanged is raised right away, because the store-driven refresh is
            // throttled and would lag.
            if (Math.Abs(Speed - value) < 0.0001) return;
            UpdateOscillatorInConfigStore(o => o with { Speed = value }, property: nameof(Speed));
            this.RaisePropertyChanged(nameof(Speed));
        }
    }

    public double Phase
    {
        get => GetCurrentOscillator()?.Phase ?? 0.0;
        set
        {
            if (Math.Abs(Phase - value) < 0.0001) return;
            UpdateOscillatorInConfigStore(o => o with { Phase = value }, property: nameof(Phase));
            this.RaisePropertyChanged(nameof(Phase));
        }
    }

    public double Shape
    {
        get => GetCurrentOscillator()?.Shape ?? 50;
        set
        {
            if (Math.Abs(Shape - value) < 0.0001) return;
            UpdateOscillatorInConfigStore(o => o with { Shape = value }, property: nameof(Shape));
            this.RaisePropertyChanged(nameof(Shape));
        }
    }

    public double Chase
    {
        get => GetCurrentOscillator()?.Chase ?? 0.0;
        set
        {
            if (Math.Abs(Chase - value) < 0.0001) return;
            UpdateOscillatorInConfigStore(o => o with { Chase = value }, property: nameof(Chase));
            this.RaisePropertyChanged(nameof(Chase));
        }
    }

    public double Amount
    {
        // A missing oscillator reads as 128. Stored values are clamped to 1..128, so a stored 0
        // reads as 1 and 200 reads as 128. The setter's no-op check compares against this clamped
        // value.
        get => Math.Clamp(GetCurrentOscillator()?.Amount ?? 128, 1, 128);
        set
        {
            if (Math.Abs(Amount - value) < 0.0001) return;
            UpdateOscillatorInConfigStore(o => o with { Amount = value }, property: nameof(Amount));
            this.RaisePropertyChanged(nameof(Amount));
        }
    }

    public OscillationFunc Func
    {
        get => GetCurrentOscillator()?.Func ?? OscillationFunc.Sine;
        set
        {
            if (Func == value) return;
            // The name depends on the waveform, so it is composed with the new value and sent in
            // the same mutation. Reading Func after dispatch could still return the old store
            // value.
            var name = OscillatorName.Compose(BaseName, value, _fadersDict.Values);
            UpdateOscillatorInConfigStore(o => o with { Func = value, Name = name }, property: nameof(Func));
            this.RaisePropertyChanged(nameof(Func));
            this.RaisePropertyChanged(nameof(Name));
        }
    }

    public bool IsRunning
    {
        // Resolved through ResolveOscillator so the live value wins over the authored one.
        // `false` when the oscillator no longer exists.
        get => GetCurrentOscillator()?.IsRunning ?? false;
        set
        {
            if (IsRunning == value) return;
            UpdateOscillatorInConfigStore(o => o with { IsRunning = value }, property: nameof(IsRunning));
            this.RaisePropertyChanged(nameof(IsRunning));
        }
    }

    public string? Name
    {
        get => GetCurrentOscillator()?.Name ?? string.Empty;
        set => SetName(value);
    }

    private void SetName(string? value, IntentSource? intent = null)
    {
        if (Name == value) return;
        // No property key is passed, so undoable name edits are not grouped into a per-property
        // gesture.
        UpdateOscillatorInConfigStore(o => o with { Name = value }, intent);
        this.RaisePropertyChanged(nameof(Name));
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public bool IsEmpty => _fadersDict.Count == 0;

    public ObservableCollection<Guid> FadersIds { get; private set; }

    /// <summary>
    /// Does not recompose the name. RemoveFaders calls UpdateName once after the whole batch
    /// instead.
    /// </summary>
    public void RemoveFader(IFaderViewModel fader)
    {
        Guard.IsNotNull(fader);

        var id = fader.Id;
        var faderRemoved = _fadersDict.Remove(id, out var fadeToRemove);
        if (faderRemoved)
        {
            FadersIds.Remove(id);
            SyncFaderIdsToConfigStore();
        }
    }

    public void RemoveFaders(IEnumerable<IFaderViewModel> faders)
    {
        Guard.IsNotNull(faders);

        foreach (var fader in faders)
        {
            RemoveFader(fader);
        }

        UpdateName();
    }

    public void AddFader(IFaderViewModel fader)
    {
        Guard.IsNotNull(fader);

        if (!_fadersDict.ContainsKey(fader.Id))
        {
            var id = fader.Id;
            var faderAdded = _fadersDict.TryAdd(id, fader);

            if (faderAdded)
            {
                // FadersIds is rebuilt in DMX-address order, so the stored list and the highlight
                // order follow the address order rather than the insertion order.
                var sorted = GetFaders();
                FadersIds.Clear();
                foreach (var f in sorted)
                {
                    FadersIds.Add(f.Id);
                }
                SyncFaderIdsToConfigStore();

                UpdateName();
            }
        }
    }

    public IEnumerable<IFaderViewModel> GetFaders() =>
        _fadersDict.Values
            .OrderBy(x => x.DmxAddress)
            .ToArray();

    public void AddFaders(IEnumerable<IFaderViewModel> faders)
    {
        Guard.IsNotNull(faders);

        foreach (var fader in faders)
        {
            AddFader(fader);
        }
    }

    public void LoadFaders(IEnumerable<IFaderViewModel>? faders)
    {
        // The dictionary is always emptied, even when faders is null. FadersIds is then left as it
        // was.
        _fadersDict.Clear();

        if (faders == null)
            return;

        IFaderViewModel? fader = null;

        var invalidFaderIds = new List<Guid>();
        var persistedFaderIds = GetCurrentOscillator()?.FadersIds;
        var hasPersistedFaders = persistedFaderIds is { Count: > 0 };

        // Prefer the FadersIds from the store; keep the in-memory list only when
        // the store carries none.
        if (hasPersistedFaders)
        {
            FadersIds.Clear();
            foreach (var id in persistedFaderIds!)
            {
                FadersIds.Add(id);
            }
        }

        foreach (var id in FadersIds)
        {
            fader = faders.FirstOrDefault(f => f.Id == id);
            if (fader is null)
            {
                invalidFaderIds.Add(id);
            }
            else
            {
                _fadersDict[id] = fader;
            }
        }

        var skipUpdateName = false;
        // Unknown ids are pruned only when the list came from memory and at least one id resolved.
        // Example: ids [A, B] with only A supplied drops B and syncs [A] as Derived.
        if (!hasPersistedFaders && invalidFaderIds.Count > 0 && _fadersDict.Count > 0)
        {
            // Only drop unknown ids when the store did not carry its own FadersIds.
            foreach (var invalidFaderId in invalidFaderIds)
            {
                var logMessage = Logger.ConvertFadersToMessage(faders);

                Logger.LogInfo($"Oscillator ID: {_oscillatorId}. Removing fader {invalidFaderId}. Faders: {logMessage}", true);
                FadersIds.Remove(invalidFaderId);
            }

            SyncFaderIdsToConfigStore(IntentSource.Engine);
        }
        else if (invalidFaderIds.Count > 0)
        {
            // When ids stay unresolved, the name is not recomposed, so it is not rebuilt from a
            // partial fader set.
            skipUpdateName = true;
        }

        if (!skipUpdateName)
            // Programmatic rebuild: dispatch the name as a `Derived` intent.
            TimingProvider.ExecuteInUIThreadAsync(UpdateNameDerived, CancellationToken.None);
    }

    public void UnloadFaders(bool resetValues = true)
    {
        foreach (var faderId in FadersIds)
        {
            _fadersDict.TryGetValue(faderId, out _);
        }

        _fadersDict.Clear();
    }

    /// <summary>
    /// Removes the given fader ids from this oscillator's FadersIds list and dispatches
    /// an authoritative SetOscillatorState. No-op for ids that aren't already in the list,
    /// which keeps rapid successive unassigns (two faders clicked in the same frame)
    /// order-independent.
    /// </summary>
    public void RemoveFaders(IEnumerable<Guid> fadersIds)
    {
        var ids = fadersIds.ToHashSet();
        // Returns early when none of the ids are stored, so repeated or overlapping unassigns
        // dispatch nothing.
        if (GetCurrentOscillator() is not { } current
            || !current.FadersIds.Any(ids.Contains))
        {
            return;
        }

        // Pop the faders the unassignment removed (kept-in-sync below too — the store
        // dispatch derives from the same updated list, so the two cannot drift).
        foreach (var id in ids)
        {
            _fadersDict.Remove(id);
            FadersIds.Remove(id);
        }

        // The filter is applied to the stored list, not to the in-memory list, so ids the store
        // has but memory lacks are removed too.
        UpdateOscillatorInConfigStore(o => o with { FadersIds = o.FadersIds.Where(id => !ids.Contains(id)).ToImmutableList().WithValueSemantics() });
        UpdateName();
    }

    /// <summary>
    /// Pushes the in-memory <see cref="FadersIds"/> collection into the
    /// configuration store's <see cref="OscillatorState.FadersIds"/>. No-ops when
    /// the store carries no oscillator with the tracked id.
    /// </summary>
    private void SyncFaderIdsToConfigStore(IntentSource? intent = null)
    {
        UpdateOscillatorInConfigStore(o => o with { FadersIds = FadersIds.ToImmutableList().WithValueSemantics() }, intent);
    }

    public void UpdateName()
    {
        SetName(GetUpdatedName());
    }

    /// <summary>
    /// Name propagation triggered by a programmatic rebuild (e.g. during <c>LoadFaders</c>).
    /// The name reflects what the oscillator is currently targeting rather than an explicit
    /// user action, so it is dispatched as a <see cref="IntentSource.Engine"/> intent.
    /// </summary>
    private void UpdateNameDerived()
    {
        SetName(GetUpdatedName(), IntentSource.Engine);
    }

    private string GetUpdatedName() =>
        OscillatorName.Compose(BaseName, Func, _fadersDict.Values);

    public void Dispose()
    {
        // Subscriptions are disposed first, so the store change caused by stopping the oscillator
        // does not schedule a refresh on this disposed model.
        _subscriptions.Dispose();

        // This goes through the normal setter and dispatch. With undo wired, it is sent as an
        // undoable IsRunning gesture.
        IsRunning = false;

        UnloadFaders();
    }

    public string BaseName
    {
        get => GetCurrentOscillator()?.BaseName ?? string.Empty;
        set
        {
            if (BaseName == value) return;
            // Compose uses o.Func from the state being updated, so the name matches the waveform
            // stored alongside it.
            UpdateOscillatorInConfigStore(
                o => o with { BaseName = value, Name = OscillatorName.Compose(value, o.Func, _fadersDict.Values) },
                property: nameof(BaseName));
            this.RaisePropertyChanged(nameof(BaseName));
            this.RaisePropertyChanged(nameof(Name));
        }
    }
}
