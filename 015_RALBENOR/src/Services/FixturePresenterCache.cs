using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Avalonia.Threading;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Reactive.Disposables;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Rx;
using RALBENOR.Data.Services;
using RALBENOR.Utils;
using ReactiveUI;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using RALBENOR.Utils.Analytics;

namespace RALBENOR.Services;

/// <summary>
/// Workspace-scoped cache of fixture presenters.
/// Builds presenters from store records once.
/// Diffs the store state on updates. Only the changed fixtures are updated.
/// </summary>
/// <remarks>
/// To avoid creating a new presenter for every fixture every time the store changes (ex. DMX is set).
/// (expensive. the store emits a diff telling us which fixtures actually changed).
/// </remarks>
public sealed class FixturePresenterCache : IFixturePresenterCache, IShowSessionParticipant, ISelectionView, IFaderSelection, IDisposable
{
    
    // The store being cached.
    private readonly IFixtureStore store;
    private readonly IConfigurationStore configStore;
    private readonly IMutationDispatcher? dispatcher;
    private readonly IProgrammerState programmerState;
    private readonly IChannelKindResolver? channelKindResolver;
    private readonly IModeService? modeService;
    private readonly IUndoableDispatch? undoable;
    private readonly Dictionary<Guid, FixturePresenter> presentersByFixtureId = [];
    private readonly IRalbenorDataConverter converter;
    private readonly ILocalizationViewModel? localization;
    private readonly SelectionViewModel selectionState = new();
    private long version;
    private bool isFirstSessionAttached = false;
    private readonly IDisposable storeSubscription;

    /// <summary>Increases with each index rebuild. Views compare against their own field to detect changes.</summary>
    public long Version => Volatile.Read(ref version);

    private readonly IRalbenorLogger? logger;
    private int offThreadStateDiffWarnings;

    // Channel (fader) id → owning fixture id, rebuilt with the indexes.
    private Dictionary<Guid, Guid> channelIdToFixtureId = [];
    // Fixture id → ids of the groups that contain it, rebuilt alongside the channel map.
    private Dictionary<Guid, List<Guid>> groupIdsByFixtureId = [];

    public FixturePresenterCache(
        IFixtureStore store,
        IConfigurationStore configStore,
        IProgrammerState programmerState,
        IRalbenorDataConverter converter,
        ILocalizationViewModel? localization = null,
        IMutationDispatcher? dispatcher = null,
        IChannelKindResolver? resolver = null,
        IModeService? modeService = null,
        IRalbenorLogger? logger = null,
        IUndoableDispatch? undoable = null)
    {
        this.store = store;
        this.undoable = undoable;
        this.logger = logger;
        this.configStore = configStore;
        this.dispatcher = dispatcher;
        this.programmerState = programmerState;
        channelKindResolver = resolver;
        this.modeService = modeService;
        this.converter = converter;
        this.localization = localization;

        // The diff handler mutates the presenter dictionary and selection, so diffs are moved onto
        // the main-thread scheduler. The subscription is made before the initial build, so the
        // presenters the constructor builds and those a first diff adds land in the same
        // dictionary.
        storeSubscription = store.StateChanged
            .WithDiff()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnStoreDiff);

        BuildInitialPresenters();
    }

    public IReadOnlyDictionary<Guid, FixturePresenter> Presenters => presentersByFixtureId;

    public IReadOnlyList<IFaderViewModel> AllFaders { get; private set; } = [];

    public int Count => presentersByFixtureId.Count;

    /// <summary>Immutable snapshot of the cache, published on every index rebuild.</summary>
    public FixturePresenterSnapshot CurrentSnapshot { get; private set; } = FixturePresenterSnapshot.Empty;

    // The color-mixing presenters, refreshed on every index rebuild.
    public IReadOnlyList<FixturePresenter> ColorFixtures { get; private set; } = [];

    // The presenters that own a LED mapping, refreshed on every index rebuild.
    public IReadOnlyList<FixturePresenter> LedMappedFixtures { get; private set; } = [];

    public IReadOnlyList<Guid> SelectedFixtureIds => selectionState.SelectedFixtureIds;

    /// <summary>Ordered VMs of selected fixtures. Recomputes the fixture list on each access.</summary>
    public IReadOnlyList<FixturePresenter> SelectedFixtures => [.. selectionState.SelectedFixtureIds
        .Select(GetPresenter)
        .OfType<FixturePresenter>()];

    public IReadOnlySet<Guid> SelectedFaderIds => selectionState.SelectedFaderIds;

    /// <summary>Returns true if the given fader is selected.</summary>
    public bool IsFaderSelected(Guid faderId) => selectionState.SelectedFaderIds.Contains(faderId);

    /// <summary>The selected pixels of a fixture. See SelectionViewModel.</summary>
    public IReadOnlySet<ushort>? SelectedPixelSubset(Guid fixtureId) => selectionState.GetPixelSubset(fixtureId);

    public void SelectPixels(IReadOnlyList<PixelRef> pixels, PixelSelectMode mode)
    {
        // Drop pixels whose fixture is no longer in the cache.
        var valid = pixels.Where(p => presentersByFixtureId.ContainsKey(p.FixtureId)).ToList();

        ApplyChange(selectionState.SelectPixels(valid, mode));
    }

    private object? boxSelectContext;

    /// <summary>See SelectionViewModel.BoxSelect. The context is owned here, not by the input layer.</summary>
    public void BoxSelectPixels(IReadOnlyList<PixelRef> pixelsInReadingOrder, bool start)
    {
        // A new context is started on an explicit start, or when no box selection has been begun
        // yet.
        if (start || boxSelectContext == null)
            boxSelectContext = selectionState.BeginBoxSelect();

        // Pixels of fixtures with no presenter are dropped, the same way SelectPixels drops them.
        var valid = pixelsInReadingOrder.Where(p => presentersByFixtureId.ContainsKey(p.FixtureId)).ToList();
        ApplyChange(selectionState.BoxSelect(boxSelectContext, valid));
    }

    public event Action<FixtureSelectionChangedEventArgs>? SelectionChanged;

    /// <summary>Fired after any cache mutation that changes what consumers read (presenters, faders, order).</summary>
    public event Action? Changed;

    /// <summary>Single fixture -> new selection. <paramref name="additive"/> for ctrl/shift-click accumulation.</summary>
    public void Select(IReadOnlyList<Guid> fixtureIds, bool additive = false)
    {
        // Ids with no presenter are dropped, and the caller's order is kept. A replace with only
        // unknown ids therefore clears the selection.
        var valid = fixtureIds
            .Where(presentersByFixtureId.ContainsKey)
            .ToList();
        var change = additive
            ? selectionState.Add(valid)
            : selectionState.ReplaceWith(valid);

        ApplyChange(change);
    }

    /// <summary>Toggle a single fixture in the selection.</summary>
    public void ToggleSelect(Guid fixtureId)
    {
        // Unknown fixtures are ignored, so no change event is raised for them.
        if (!presentersByFixtureId.ContainsKey(fixtureId)) return;
        var change = selectionState.Toggle(fixtureId);
        ApplyChange(change);
    }

    /// <summary>
    /// Adds, removes or replaces at fader level. Faders the cache can't map to a fixture are skipped.
    /// </summary>
    public void SelectFaders(IReadOnlyList<Guid> faderIds, bool additive)
    {
        var pairs = ResolveFaders(faderIds);
        ApplyChange(selectionState.SelectFaders(pairs, additive));
    }

    /// <summary>Toggle a single fader.</summary>
    public void ToggleFader(Guid faderId)
    {
        // A fader with no channel mapping is ignored.
        if (!channelIdToFixtureId.TryGetValue(faderId, out var fixtureId)) return;
        ApplyChange(selectionState.ToggleFader(faderId, fixtureId));
    }

    /// <summary>Removes faders from selection. Faders not in selection are ignored.</summary>
    public void DeselectFaders(IReadOnlyList<Guid> faderIds)
    {
        // Unlike selecting, deselecting does not check the channel mapping, so ids of faders that
        // are no longer mapped can still be removed.
        ApplyChange(selectionState.DeselectFaders(faderIds.ToHashSet()));
    }

    /// <summary>Adds all fixtures in the given group to the selection.</summary>
    public void SelectGroup(Guid groupId)
    {
        var group = store.GetGroup(groupId);
        if (group == null) return;
        ApplyChange(selectionState.Add(ResolveGroup(group)));
    }

    /// <summary>Removes all fixtures in the given group from the selection.</summary>
    public void DeselectGroup(Guid groupId)
    {
        var group = store.GetGroup(groupId);
        if (group == null) return;
        ApplyChange(selectionState.Remove(ResolveGroup(group)));
    }

    /// <summary>Replaces the current selection with all fixtures in the given group.</summary>
    public void SelectOnlyGroup(Guid groupId)
    {
        var group = store.GetGroup(groupId);
        if (group == null) return;
        ApplyChange(selectionState.ReplaceWith(ResolveGroup(group)));
    }

    public void ClearSelection() => ApplyChange(selectionState.Clear());
    
    /// <summary>Returns true if every fixture in the given group is currently selected.</summary>
    public bool IsGroupFullySelected(Guid groupId)
    {
        var group = store.GetGroup(groupId);
        // An empty group returns false here rather than the true that All would give over no
        // items.
        if (group is null || group.FixtureIds.Length == 0) return false;
        return group.FixtureIds.All(selectionState.IsSelected);
    }

    /// <summary>Resolves a group's fixture ids to the ones that actually have presenters, preserving order.</summary>
    private List<Guid> ResolveGroup(FixtureGroupRecord group) =>
        [.. group.FixtureIds.Where(presentersByFixtureId.ContainsKey)];

    /// <summary>Resolves fader ids to (fader, fixture) pairs, skipping unmapped faders.</summary>
    private List<(Guid FaderId, Guid FixtureId)> ResolveFaders(IReadOnlyList<Guid> faderIds) =>
        [.. faderIds.Where(channelIdToFixtureId.ContainsKey)
            .Select(id => (FaderId: id, FixtureId: channelIdToFixtureId[id]))];

    /// <summary>Applies a selection change to the visuals and signals downstream consumers only if anything actually changed.</summary>
    private void ApplyChange(ShowSelectionChange change)
    {
        ApplySelectionVisuals(change);
        RaiseSelectionChanged(change);
    }

    /// <summary>
    /// Push selection flags onto the visual layer for fixtures and faders. Updates existing flags
    /// in place.
    /// </summary>
    private void ApplySelectionVisuals(ShowSelectionChange change)
    {
        foreach (var fixtureId in change.FixturesSelected)
        {
            if (presentersByFixtureId.TryGetValue(fixtureId, out var presenter))
                ((ISelectionDisplay)presenter).ShowSelected(true);
        }

        foreach (var fixtureId in change.FixturesDeselected)
        {
            if (presentersByFixtureId.TryGetValue(fixtureId, out var presenter))
                ((ISelectionDisplay)presenter).ShowSelected(false);
        }

        // Only touch faders that are both mapped and materialized on the presenter.
        foreach (var faderId in change.FadersSelected)
            if (GetFader(faderId) is ISelectionDisplay display) display.ShowSelected(true);

        foreach (var faderId in change.FadersDeselected)
            if (GetFader(faderId) is ISelectionDisplay display) display.ShowSelected(false);
    }

    /// <summary>Looks up a materialized fader by its Id, or null if not materialized.</summary>
    private IFaderViewModel? GetFader(Guid faderId)
    {
        if (!channelIdToFixtureId.TryGetValue(faderId, out var fixtureId)
            || !presentersByFixtureId.TryGetValue(fixtureId, out var presenter)
            || !presenter.AreFadersMaterialized)
            return null;

        // Linear scan over the presenter's faders. Returns null when the id is mapped but not
        // among them.
        return presenter.Faders.FirstOrDefault(f => f.Id == faderId);
    }

    /// <summary>
    /// Stamps <see cref="IFaderViewModel.IsSelected"/> on every fader from the current selection. Run after a rebuild, which remakes the faders.
    /// </summary>
    private void SyncFaderSelectionFlags()
    {
        var selected = selectionState.SelectedFaderIds;

        foreach (var fader in AllFaders)
        {
            // Only faders whose flag disagrees with the selection are touched.
            // ShowSelected(!IsSelected) is then the same as ShowSelected(selected.Contains(Id)).
            if (fader.IsSelected == selected.Contains(fader.Id)) continue;

            if (fader is ISelectionDisplay display)
                display.ShowSelected(!fader.IsSelected);
        }
    }

    /// <summary>
    /// Notifies selection consumers of the added and removed ones, if the selection changed.
    /// </summary>
    private void RaiseSelectionChanged(ShowSelectionChange change)
    {
        if (!change.SelectionChanged) return;

        // SelectedFixtures are expanded to the ids of the groups that contain them, using the
        // group index from the last index rebuild.
        SelectionChanged?.Invoke(new FixtureSelectionChangedEventArgs(change.FixturesSelected, change.FixturesDeselected, ExpandGroups(change.SelectedFixtures))
        {
            FadersSelected = change.FadersSelected,
            FadersDeselected = change.FadersDeselected,
            OrderChanged = change.OrderChanged
        });
    }

    /// <summary>Captures the current selection for carry-over into a new show session.</summary>
    public ShowSelection CaptureSelection() =>
        new(selectionState.SelectedFixtureIds.ToList(), selectionState.SelectedFaderIds.ToHashSet());

    // ---- Show-session participant ----
    //
    // UI session state. When a session's lifetime ends, the next attach rebuilds the presenters
    // from the store and carries the old selection over for the new session.
    public ShowSessionPhase Phase => ShowSessionPhase.Presenters;

    public void Attach(ShowSession session, CompositeDisposable sessionLifetime)
    {
        // Forced switch between two existing sessions - not the initial attach,
        // where the subscription's replay already produced the set.
        if (isFirstSessionAttached)
            Rebuild(store.GetAllFixtures());

        // Disposable.Create runs its action when sessionLifetime is disposed, so the flag turns
        // true when this session's lifetime ends. The next Attach or the next store diff then
        // rebuilds the whole set instead of applying a diff.
        sessionLifetime.Add(System.Reactive.Disposables.Disposable.Create(OnShowSessionStarted));

        // Carry the prior session's selection over.
        if (session.CarriedSelection is { IsEmpty: false } carried)
            ApplyCarriedSelection(carried);
    }

    private void OnShowSessionStarted() => isFirstSessionAttached = true;

    private void ApplyCarriedSelection(ShowSelection carried)
    {
        // GetFader returns null for presenters whose faders are not materialized, so carried fader
        // flags would not show on them. Materializing here first makes the fader selection
        // visible.
        if (carried.FaderIds.Count > 0)
            // The cache only exposes selected faders for materialized presenters, so make that explicit.
            MaterializePresenters();
        
        // Fixtures first, then the faders are added on top.
        Select([.. carried.FixtureIds], additive: false);
        // Additive, so the fixture selection just made is kept and the faders are layered on it.
        // Carried fader ids with no channel mapping are dropped by ResolveFaders.
        SelectFaders([.. carried.FaderIds], additive: true);

        Breadcrumbs.Drop("UI", "PresenterCache.CarriedSelection",
            $"fixtures={selectionState.SelectedFixtureIds.Count}/{carried.FixtureIds.Count} faders={carried.FaderIds.Count}");
    }

    public void Dispose()
    {
        // Unsubscribes first, so no late diff can repopulate the dictionaries after they are
        // cleared.
        storeSubscription.Dispose();
        presentersByFixtureId.Clear();
        // The change this returns is dropped, so no visuals are updated and no event is raised on
        // dispose.
        selectionState.Clear();
        AllFaders = [];
        ColorFixtures = [];
        LedMappedFixtures = [];
    }

    /// <summary>
    /// Build presenters for every record in the store. Cache creation.
    /// Builds presenters only for fixtures in the store.
    /// </summary>
    /// <remarks>
    /// Runs in the constructor.
    /// </remarks>
    private void BuildInitialPresenters()
    {
        // Build presenters
        foreach (var fixture in store.GetAllFixtures())
        {
            presentersByFixtureId[fixture.Id] = BuildPresenter(fixture);
        }

        // An empty store leaves the indexes and the snapshot at their empty defaults, and Version
        // stays 0.
        if (presentersByFixtureId.Count > 0)
            MaterializePresenters();
    }

    /// <summary>
    /// Logs a store diff that arrived off the UI thread, on the first occurrence and every hundredth after that.
    /// </summary>
    private void LogOffThreadStateDiff(FixtureStoreDiff diff)
    {
        var occurrence = Interlocked.Increment(ref offThreadStateDiffWarnings);
        // Logs on occurrences 1, 100, 200 and so on. The counter is interlocked because this path
        // is only reached off the UI thread.
        if (occurrence != 1 && occurrence % 100 != 0) return;

        logger?.LogDiagnostic("ui-thread", "Fixture presenters built off the UI thread — the main page will not redraw for this change",
            new Dictionary<string, object>
            {
                ["added"] = diff.AddedFixtures.Count,
                ["removed"] = diff.RemovedFixtures.Count,
                ["updated"] = diff.UpdatedFixtures.Count,
                ["threadId"] = Thread.CurrentThread.ManagedThreadId,
                ["occurrence"] = occurrence
            },
            ["presenter-cache-off-ui-thread"]);
    }

    /// <summary>
    /// Translates store diff into, cheap, incremental updates to the cached presenters.
    /// </summary>
    /// <remarks>
    /// After a session switch the whole set is rebuilt instead.
    ///
    /// Builds presenters for new fixtures, drops removed fixtures, updates any changed ones in place, then rebuilds the indexes.
    /// Removed fixtures are also dropped from the selection.
    /// </remarks>
    private void OnStoreDiff(FixtureStoreDiff diff)
    {
        var diagnosticOnUiThread = Dispatcher.UIThread.CheckAccess();
        Breadcrumbs.Drop("UI", "PresenterCache.OnStoreDiff",
            $"added={diff.AddedFixtures.Count} removed={diff.RemovedFixtures.Count} updated={diff.UpdatedFixtures.Count} uiThread={diagnosticOnUiThread} thr={Environment.CurrentManagedThreadId}");

        if (!diagnosticOnUiThread) LogOffThreadStateDiff(diff);

        // Set once the previous session's lifetime has been disposed. Rebuild resets it, so only
        // the first diff after a session ends is handled wholesale.
        if (isFirstSessionAttached)
        {
            // The session was switched: rebuild the whole set.
            Rebuild(diff.Current.Fixtures.Values);
            return;
        }

        // Apply the diff onto existing presenters. No rebuild.
        bool anyAdded = false;
        foreach (var record in diff.AddedFixtures)
        {
            presentersByFixtureId[record.Id] = BuildPresenter(record);
            anyAdded = true;
        }

        var removedIds = diff.RemovedFixtures.Select(f => f.Id).ToList();
        foreach (var id in removedIds)
            presentersByFixtureId.Remove(id);

        // Runs after the presenters are removed, so ApplySelectionVisuals finds no presenter for
        // these ids and sets no flags. The SelectionChanged event still reports them as
        // deselected.
        if (removedIds.Count > 0)
            ApplyChange(selectionState.Remove(removedIds));

        foreach (var record in diff.UpdatedFixtures)
        {
            // An update for an id with no presenter is treated as an add and builds one. It does
            // not set anyAdded, so no materialization is triggered for it.
            if (presentersByFixtureId.TryGetValue(record.Id, out var presenter))
                presenter.UpdateFromRecord(record);
            else
                presentersByFixtureId[record.Id] = BuildPresenter(record);
        }

        // New presenters start unmaterialized. They get faders only when the store already holds
        // fader states. Otherwise only the indexes are rebuilt, and the new presenters' faders
        // stay out of AllFaders.
        if (anyAdded)
        {
            // Only materialize presenters if the store has fader values.
            var fadersInStore = GetStoreFaderStates();
            if (fadersInStore != null && fadersInStore.Count > 0)
                MaterializePresenters();
            else
                RebuildIndexes();
        }
        else
        {
            // Rebuild indexes here
            // but do not materialize.
            RebuildIndexes();
        }
    }

    /// <summary>Replaces the loaded fixture set wholesale on any session switch.</summary>
    private void Rebuild(IEnumerable<FixtureRecord> records)
    {
        // Reset first, so a diff that arrives during or after this rebuild is applied
        // incrementally rather than triggering another full rebuild.
        isFirstSessionAttached = false;

        // Deselect before clearing the map, so views still resolving presenters get a chance to show them deselected.
        var change = selectionState.Clear();
        ApplySelectionVisuals(change);
        var deselected = change.FixturesDeselected;
        // After this clear, ApplySelectionVisuals can no longer find the old presenters. That is
        // why the visuals were pushed above, before the clear.
        presentersByFixtureId.Clear();

        foreach (var fixture in records)
            presentersByFixtureId[fixture.Id] = BuildPresenter(fixture);

        Breadcrumbs.Drop("UI", "PresenterCache.NewSessionSet",
            $"presenters={presentersByFixtureId.Count} deselected={deselected.Count}");

        // Fires only if the cleared selection was non-empty.
        RaiseSelectionChanged(change);

        if (presentersByFixtureId.Count > 0)
        {
            var stateFaders = GetStoreFaderStates();
            if (stateFaders != null && stateFaders.Count > 0)
                MaterializePresenters();
            else
                RebuildIndexes();
        }
        else
        {
            RebuildIndexes();
        }
    }

    /// <summary>
    /// Every presenter shares the same store, services and undo dispatcher as this cache.
    /// </summary>
    private FixturePresenter BuildPresenter(FixtureRecord record) => new(record, converter, configStore, programmerState, localization, dispatcher, channelKindResolver, modeService)
    {
        FixtureStore = store,
        UndoableDispatch = undoable
    };

    /// <summary>
    /// Forces every unmaterialized presenter to instantiate its faders now, then rebuilds the indexes.
    /// </summary>
    /// <remarks>
    /// Faders are built from the store's fader states, matched by DMX address. Fader states the
    /// presenters had to create are dispatched to the store.
    /// </remarks>
    public void MaterializePresenters()
    {
        // When every presenter is already materialized this returns early without rebuilding the
        // indexes. Callers that changed the presenter set must then rebuild the indexes
        // themselves.
        var unmaterialized = presentersByFixtureId.Values.Where(p => !p.AreFadersMaterialized).ToList();
        if (unmaterialized.Count == 0) return;

        // Store fader states keyed by DMX address; the first state per address wins, with its index as priority.
        Dictionary<int, (FaderState Fader, int Priority)>? byDmx = null;
        var faderStates = GetStoreFaderStates();
        if (faderStates != null)
        {
            byDmx = new Dictionary<int, (FaderState, int)>(faderStates.Count);
            for (int i = 0; i < faderStates.Count; i++)
            {
                var f = faderStates[i];
                // TryAdd keeps the first state per address. For example, states at index 0 and
                // index 3 that both use address 1 leave (state 0, priority 0) in the map.
                byDmx.TryAdd(f.DmxAddress, (f, i));
            }
        }

        // Fader states the presenters had to create.
        List<FaderState>? newFaders = null;
        foreach (var presenter in unmaterialized)
            presenter.MaterializeFaders(byDmx, newFaders ??= []);

        // With no dispatcher, created states are not sent to the store.
        if (newFaders is { Count: > 0 })
            dispatcher?.Dispatch(new EnsureFaderStates(newFaders));

        RebuildIndexes();
    }

    /// <summary>
    /// The loaded project's fader states. <c>null</c> when the workspace is not wired up.
    /// Used during materialization.
    /// </summary>
    private IReadOnlyList<FaderState>? GetStoreFaderStates()
        => configStore?.Current?.ActiveFaders;

    private void RebuildIndexes()
    {
        // Rebuild maps and indexes
        channelIdToFixtureId = presentersByFixtureId.Values
            .SelectMany(p => p.Record.Channels.Select(channel => (ChannelId: channel.Id, FixtureId: p.FixtureId)))
            .GroupBy(entry => entry.ChannelId)
            .ToDictionary(g => g.Key, g => g.First().FixtureId);

        groupIdsByFixtureId = store.GetAllGroups()
            .SelectMany(group => group.FixtureIds.Distinct().Select(fixtureId => (FixtureId: fixtureId, GroupId: group.Id)))
            .GroupBy(entry => entry.FixtureId)
            .ToDictionary(g => g.Key, g => g.Select(entry => entry.GroupId).ToList());

        AllFaders = [.. presentersByFixtureId.Values
            .Where(p => p.AreFadersMaterialized)
            .OrderBy(p => p.DmxAddress?.Start ?? int.MaxValue)
            .SelectMany(p => p.DisplayFaders)];
        // Must run after AllFaders is reassigned, since the rebuilt faders do not carry the
        // selection flags themselves.
        SyncFaderSelectionFlags();

        ColorFixtures = presentersByFixtureId.Values.Where(p => p.Record.IsColorFixture).ToList();
        LedMappedFixtures = presentersByFixtureId.Values.Where(p => p.IsLedMapped).ToList();

        // Publish an immutable snapshot, then the new version.
        var nextVersion = version + 1;
        CurrentSnapshot = new FixturePresenterSnapshot(
            nextVersion,
            presentersByFixtureId.ToFrozenDictionary(),
            LedMappedFixtures.Select(p => p.FixtureId).ToFrozenSet(),
            AllFaders.ToImmutableArray());
        Volatile.Write(ref version, nextVersion);
        // Raised last, once presenters, faders, lists and snapshot are all consistent.
        Changed?.Invoke();
    }

    private IReadOnlyList<Guid> ExpandGroups(IReadOnlyList<Guid> targets)
    {
        // The result holds distinct group ids in set order, not in the order of the targets.
        if (targets.Count == 0) return [];

        var expanded = new HashSet<Guid>();
        foreach (var target in targets)
        {
            if (groupIdsByFixtureId.TryGetValue(target, out var groupIds))
            {
                expanded.UnionWith(groupIds);
            }
        }
        return [.. expanded];
    }

    private FixturePresenter? GetPresenter(Guid id) => presentersByFixtureId.TryGetValue(id, out var presenter) ? presenter : null;
}
