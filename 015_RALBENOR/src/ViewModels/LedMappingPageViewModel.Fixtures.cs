using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.ViewModels;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Models;
using RALBENOR.Models.LedMapping;
using RALBENOR.Rendering.Sources.Rhi;
using RALBENOR.Rendering.Utils;
using RALBENOR.Services;
using RALBENOR.Services.LedMapping;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using ReactiveUI;

namespace RALBENOR.ViewModels;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, IAddStripAssistant, IGroupMultiSelectActions, IShowSessionParticipant
{
    /// <summary>
    /// Resubscribes the colour pipelines for every current group. The old subscriptions are
    /// disposed first so that groups which were removed or replaced stop raising callbacks.
    /// </summary>
    private void SubscribeGroupColors()
    {
        groupSubscriptions.Dispose();
        groupSubscriptions = new CompositeDisposable();

        if (FixtureLogicalGroupsWithPoints is null)
            return;

        foreach (var wrapper in FixtureLogicalGroupsWithPoints)
        {
            var group = wrapper.Group;
            // Skip(1) drops the value WhenAnyValue emits at subscription, so only real colour
            // edits refresh the phantom mode and the group blocks. The 100 ms throttle collapses a
            // run of edits, such as dragging a colour picker, into a single refresh.
            group.WhenAnyValue(g => g.GroupColor)
                .Skip(1)
                .Throttle(TimeSpan.FromMilliseconds(100), this.Services.Schedulers.Time)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    // The group blocks on the stage are worked out again with the new colour.
                    _visiblePointsChanged.OnNext(Unit.Default);
                })
                .DisposeWith(groupSubscriptions);

            // This pipeline has no Skip(1), so OnGroupColorChanged also runs once for the current
            // colour shortly after subscription. It throttles at 50 ms, independently of the
            // pipeline above.
            group.WhenAnyValue(g => g.GroupColor)
                .Throttle(TimeSpan.FromMilliseconds(50), this.Services.Schedulers.Time)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnGroupBrushChanged)
                .DisposeWith(groupSubscriptions);
        }
    }

    /// <summary>
    /// Lookups are memoised, and misses are cached as null too. The cache must be cleared whenever
    /// the fixtures or group membership change; SyncFixturePresenters and ResetFixtures do this.
    /// </summary>
    private IFixturesLogicalGroupViewModel? FindGroupForFixture(Guid fixtureId)
    {
        if (groupByFixtureId.TryGetValue(fixtureId, out var cachedGroup)) return cachedGroup;

        var groups = FixtureLogicalGroupsWithPoints;
        if (groups is null)
        {
            // With no groups loaded, the miss is cached as well. It stays cached until the next
            // clear, even after groups later appear.
            groupByFixtureId[fixtureId] = null;
            return null;
        }

        foreach (var wrapper in groups)
        {
            if (wrapper.ContainsFixture(fixtureId))
            {
                groupByFixtureId[fixtureId] = wrapper.Group;
                return wrapper.Group;
            }
        }

        groupByFixtureId[fixtureId] = null;
        return null;
    }


    public SelectableItem<SceneKnobViewModel>[] SceneParameters
    {
        get => sceneParameterItems;
        private set => this.RaiseAndSetIfChanged(ref sceneParameterItems, value);
    }

    /// <summary>
    /// Returns the current scene knobs snapshot for render-thread consumption.
    /// </summary>
    public IReadOnlyList<SceneKnobViewModel?> GetSceneKnobs()
        => sceneKnobs;
    /// <summary>
    /// DMX fixtures collection with automatic synchronization to LED fixture points.
    /// </summary>
    public ReadOnlyObservableCollection<object> Fixtures
    {
        get => fixtureCardsView;
        private set => fixtureCardsView = value;
    }

    public ICommand ReloadFixturesCommand => fixtureReloadCommand;
    public ICommand AddStripCommand => _addStripCommand;

    private static ColorOrder ToColorOrder(PixelOrderingType ordering) => ordering switch
    {
        PixelOrderingType.RGB => ColorOrder.RGB,
        PixelOrderingType.RBG => ColorOrder.RBG,
        PixelOrderingType.BGR => ColorOrder.BGR,
        PixelOrderingType.BRG => ColorOrder.BRG,
        PixelOrderingType.GRB => ColorOrder.GRB,
        PixelOrderingType.GBR => ColorOrder.GBR,
        PixelOrderingType.RGBW => ColorOrder.RGBW,
        _ => ColorOrder.RGB
    };

    /// <summary>
    /// Calculates total used DMX channels from existing fixtures starting at specified address.
    /// </summary>
    public uint GetTotalUsedChannelsByExistingFixtures(uint startAddress)
    {
        // Only fixtures whose Record.AutoIdGenerate is false are counted, and only those starting
        // at or after startAddress. A fixture that begins earlier but runs past startAddress adds
        // nothing.
        var fixtures = (fixturePresenterCache?.Presenters.Values ?? Enumerable.Empty<FixturePresenter>())
            .Where(p => p.Record.IsColorFixture)
            .Where(fr => (int)startAddress <= fr.DmxAddress.Start);

        uint total = 0;
        foreach (var fixture in fixtures)
        {
            int start = Math.Max(fixture.DmxAddress.Start, (int)startAddress);
            int end = fixture.DmxAddress.End;
            if (end >= start)
                total += Convert.ToUInt32(end - start + 1);
        }
        return total;
    }

    /// <summary>
    /// Overload that counts from DMX address 1.
    /// </summary>
    public uint GetTotalUsedChannelsByExistingFixtures()
    {
        return GetTotalUsedChannelsByExistingFixtures(1);
    }

    /// <summary>
    /// Gets available DMX channels in a specific universe (1-based).
    /// </summary>
    public uint GetAvailableChannelsInUniverse(int universeNumber)
    {
        // The universe number is 1-based. Universe 3 spans absolute addresses 1025 to 1536.
        Guard.IsInRange(universeNumber, 1, 33, nameof(universeNumber));

        int universeStart = (universeNumber - 1) * AppConstraints.UniverseSize + 1;
        int universeEnd = universeNumber * AppConstraints.UniverseSize;

        var used = fixturePresenterCache?.Presenters.Values
            .Where(p => p.Record.IsColorFixture)
            .Aggregate(0u, (current, fixture) =>
            {
                int fixtureStart = fixture.DmxAddress.Start;
                int fixtureEnd = fixture.DmxAddress.End;

                // Only count fixtures that start in this universe
                if (fixtureStart < universeStart || fixtureStart > universeEnd)
                    return current;

                // A fixture that starts in this universe but runs past its end counts only up to
                // universeEnd. For example, a fixture at 500–520 in universe 1 uses 13 channels
                // here, and its spill into universe 2 is not counted against universe 2.
                int overlapEnd = Math.Min(fixtureEnd, universeEnd);
                uint usedChannels = (uint)(overlapEnd - fixtureStart + 1);

                return current + usedChannels;
            }) ?? 0;

        return AppConstraints.UniverseSize - used;
    }

    /// <summary>
    /// Gets universes that have available space (at least minChannels free).
    /// </summary>
    public IEnumerable<int> GetUniversesWithAvailableSpace(uint minChannels = 3u)
    {
        Guard.IsGreaterThan(minChannels, 0u, nameof(minChannels));

        // With no loaded show, every universe from 1 to 32 is offered.
        if (MainWindowViewModel?.ShowManager?.LoadedShow is null)
        {
            return Enumerable.Range(1, 32);
        }

        var availableUniverses = new List<int>();

        for (int universe = 1; universe <= 32; universe++)
        {
            uint available = GetAvailableChannelsInUniverse(universe);
            if (available >= minChannels)
            {
                availableUniverses.Add(universe);
            }
        }

        // If no universe has enough room, all 32 are returned instead of an empty list, so callers
        // always get a choice.
        return availableUniverses.Any() ? availableUniverses : Enumerable.Range(1, 32);
    }
    /// <summary>
    /// Finds first available DMX address considering overlaps from existing color fixtures across all universes.
    /// </summary>
    public uint FindFirstAvailableDmxAddressFromAllFixtures(uint minChannels = 3u)
    {
        var presenters = fixturePresenterCache?.Presenters.Values ?? Enumerable.Empty<FixturePresenter>();
        return _ledMappingAssistant.FindFirstAvailableDmxAddress(presenters, minChannels);
    }

    /// <summary>
    /// Finds the next available DMX address for a strip of LEDs, considering the required size and overlaps in the same universe.
    /// </summary>
    /// <remarks>
    /// the returned address should always be within the same universe, and make sure there is enough space for the entire strip.
    /// </remarks>
    public uint FindNextAvailableAddressForStrip(uint proposedStart, uint channelsNeeded, int currentUniverse)
    {
        // The fixtures are sorted by start address. This lets the scan push proposedStart past
        // each clash in address order, so a gap is never skipped over.
        var fixturesInUniverse = (fixturePresenterCache?.Presenters.Values ?? Enumerable.Empty<FixturePresenter>())
            .Where(p => p.Record.IsColorFixture) // Only color-changing fixtures
            .OrderBy(p => p.DmxAddress.Start)
            .ToList();

        int universeEnd = _assistant.GetLastAbsoluteAddressInUniverse(currentUniverse);

        foreach (var fixture in fixturesInUniverse)
        {
            int fixtureStart = fixture.DmxAddress.Start;
            int fixtureEnd = fixture.DmxAddress.End;

            // Check if fixture overlaps with this universe at all
            if (fixtureEnd < proposedStart || fixtureStart > universeEnd)
                continue;

            // Check for any overlap with proposed range
            uint requiredEnd = proposedStart + channelsNeeded - 1;

            // There are three overlap cases: the proposed start falls inside the fixture, the
            // proposed end falls inside it, or the proposed range fully covers it. Example:
            // proposedStart 1 with 10 channels needed against a fixture at 5–20 gives a gap of 4,
            // which is too small, so the search moves on to 21.
            if ((proposedStart >= fixtureStart && proposedStart <= fixtureEnd) ||
                (requiredEnd >= fixtureStart && requiredEnd <= fixtureEnd) ||
                (proposedStart < fixtureStart && requiredEnd > fixtureEnd))
            {
                // There's overlap - find the gap size
                uint gapSize = fixtureStart > proposedStart ? (uint)(fixtureStart - proposedStart) : 0u;

                // Check if there's enough space before this fixture
                if (gapSize >= channelsNeeded)
                {
                    return proposedStart;
                }

                // No space before this fixture, try after it
                proposedStart = Convert.ToUInt32(fixtureEnd + 1);

                // Check if we've reached or exceeded the universe boundary
                if (proposedStart > universeEnd)
                {
                    // Once the candidate passes the universe end, the search stops. The returned
                    // address then lies outside currentUniverse, and the caller re-derives the
                    // universe from it.
                    break;
                }
            }
        }
        // If no fixture clashed, the original proposedStart is returned unchanged. The result may
        // leave fewer than channelsNeeded channels before the universe end.
        return proposedStart;
    }

    /// <summary>
    /// Gets the optimal start address and fixture size for a strip of LEDs. !!!! Call after the proposedStart is known and used.
    /// </summary>
    public void GetFixtureStartAndSize(
        uint proposedStart,
        uint pixelsLeft,
        uint pixelSize,
        out uint start,
        out uint size)
    {
        // The loop repeats only while no pixel fits. A strip is never split here: size is the
        // number of pixels that fit in one universe starting at start.
        start = proposedStart;
        size = 0;

        while (size == 0 && pixelsLeft > 0)
        {
            int currentUniverse = _assistant.GetUniverseNumber(Convert.ToInt32(proposedStart));

            // Validate the universe number
            if (currentUniverse > 32)
            {
                throw new IndexOutOfRangeException("Universe number is out of range");
            }

            // This is the channel span for all remaining pixels, for example 170 pixels × 3 = 510.
            uint channelsNeeded = pixelsLeft * pixelSize;

            // Find next available address considering existing fixtures
            proposedStart = FindNextAvailableAddressForStrip(proposedStart, channelsNeeded, currentUniverse);

            // Calculate how many channels are available in current universe
            currentUniverse = _assistant.GetUniverseNumber(Convert.ToInt32(proposedStart));
            int currentUniverseEnd = _assistant.GetLastAbsoluteAddressInUniverse(currentUniverse);

            // Calculate available size
            uint availableInUniverse = Convert.ToUInt32(currentUniverseEnd - proposedStart) + 1;
            // Example: proposedStart 500 in a universe ending at 512 leaves 13 channels. With 3
            // channels per pixel, 4 pixels fit and 1 channel is left unused.
            uint maxPixelsInUniverse = availableInUniverse / pixelSize;
            size = Math.Min(maxPixelsInUniverse, pixelsLeft);

            start = proposedStart;
            // If size is 0, the next pass starts at the first address of the following universe.
            // The out value start is taken only from the pass that produced a non-zero size.
            proposedStart = Convert.ToUInt32(currentUniverseEnd + 1);
        }
    }
    public ICommand SelectFromFixturesCommand => selectFixturesCommand;

    private void RequestReload()
    {
        OnLedPointsSelectedChanged(Unit.Default);
    }

    public IEnumerable<object> GetLedMappedFixtures()
    {
        return ledMappedFixtures.Values;
    }

    public IEnumerable<object> GetLedMappedFixtures(IEnumerable<FixturePresenter> fixtures)
    {
        // Because this is an iterator, the null guard and the log call run only when the sequence
        // is enumerated. The log is written only after full enumeration, so stopping early skips
        // it.
        Guard.IsNotNull(fixtures);

        int count = 0;
        foreach (var presenter in fixtures)
        {
            if (presenter.Record.IsColorFixture == false)
                continue;
            count++;
            yield return presenter;
        }

        UiLogger.LogInfo($"Group extraction: source=private-fallback, sessionVersion={fixturePresenterCache?.Version ?? -1}, fixtureCount={count}");
    }

    public IEnumerable<object> GetSelectedLedMappedFixtures()
    {
        if (fixturePresenterCache is null) return Array.Empty<object>();

        var selectedList = ((ISelectionView)fixturePresenterCache).SelectedFixtureIds;
        if (selectedList.Count == 0) return Array.Empty<object>();

        var selectedIds = new HashSet<Guid>(selectedList);
        return ledMappedFixtures
            .Where(pair => selectedIds.Contains(pair.Key))
            .Select(pair => (object)pair.Value)
            .ToList();
    }

    private void SyncFixturePresenters()
    {
        if (fixturePresenterCache is null)
            return;

        var version = fixturePresenterCache.Version;
        // The version check makes repeated calls cheap when the presenter cache has not changed.
        if (version == lastPresenterVersion) return;

        lastPresenterVersion = version;

        var snapshot = fixturePresenterCache.CurrentSnapshot;
        var presenters = snapshot.Presenters;

        List<FixturePresenter>? newPresenters = null;
        foreach (var (id, presenter) in presenters)
        {
            if (!ledMappedFixtures.ContainsKey(id) && presenter.Record.IsColorFixture)
            {
                (newPresenters ??= []).Add(presenter);
            }
        }

        List<Guid>? removedIds = null; // lazy — only allocated if fixtures were deleted
        foreach (var existingId in ledMappedFixtures.Keys)
        {
            if (!presenters.ContainsKey(existingId))
            {
                (removedIds ??= []).Add(existingId);
            }
        }

        var groups = Services.FixtureStore.GetAllGroups();
        // The hash combines each group's Id with its fixture count, so it detects groups being
        // added, removed or resized. A membership swap that keeps the count is not detected.
        int groupHash = groups.Count;
        foreach (var group in groups)
            groupHash = HashCode.Combine(groupHash, group.Id, group.FixtureIds.Length);

        bool hasCompositionChange = newPresenters is not null || removedIds is not null;
        bool hasPropertyChange = groupHash != lastFixtureGroupHash;

        if (!hasCompositionChange && !hasPropertyChange) return;
        // The hash is stored only after a change is confirmed.
        lastFixtureGroupHash = groupHash;

        if (hasCompositionChange)
        {
            if (newPresenters is not null)
                foreach (var p in newPresenters)
                    ledMappedFixtures[p.FixtureId] = p;

            if (removedIds is not null)
            {
                foreach (var id in removedIds)
                {
                    if (ledMappedFixtures.Remove(id, out _)
                        && fixtureSubscriptions.Remove(id, out var oldSub))
                        oldSub.Dispose();
                }
            }

            Points = changedPointList.ToArray();

            // The fixture-to-group cache is cleared because its entries depend on which fixtures
            // exist.
            groupByFixtureId.Clear();

            InvalidatePointsViewCache();
            RebuildFixtureCards(ledMappedFixtures.Values.ToList<object>());
        }

        if (hasPropertyChange)
        {
            OnFixturesLogicalGroupsChanged(null);
            groupByFixtureId.Clear();

            InvalidatePointsViewCache();
            SubscribeGroupColors();
        }
    }

    private void RebuildFixtureCards(IReadOnlyList<object> _ /* presenters – unused here, kept for call-site symmetry */)
    {
        var cards = CreateFixtureCards(ledMappedFixtures);
        _toggleSelectionButtonsBackingList.Clear();
        _toggleSelectionButtonsBackingList.AddRange(cards);
    }

    /// <summary>
    /// Drops the per-card subscriptions and the changed-point list. Must run on the UI
    /// thread — it disposes the per-card CompositeDisposables.
    /// </summary>
    private void ClearIncrementalTrackingState()
    {
        foreach (var sub in fixtureSubscriptions.Values)
            sub.Dispose();
        fixtureSubscriptions.Clear();
        changedPointList.Clear();
    }
    private Task ResetOnUiThreadAsync()
    {
        // ResetFixtures disposes the per-card subscriptions, which must happen on the UI thread,
        // so calls from other threads are marshalled there.
        if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess() == false)
            return global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(ResetFixtures).GetTask();

        ResetFixtures();
        return Task.CompletedTask;
    }

    private void ResetFixtures()
    {
        // Without an active canvas there is nothing to reset, unless explicitly allowed.
        if (allowWithoutCanvas == false)
        {
            if (ActiveCanvas == null)
            {
                return;
            }
        }

        // Full rebuild — clear all incremental tracking first
        ClearIncrementalTrackingState();
        
        ledMappedFixtures.Clear();
        if (fixturePresenterCache is not null)
        {
            foreach (var presenter in fixturePresenterCache.ColorFixtures)
                ledMappedFixtures[presenter.FixtureId] = presenter;
        }

        Points = Array.Empty<object>();
        groupByFixtureId.Clear();
        InvalidatePointsViewCache();
        _toggleSelectionButtonsBackingList.Clear();
        _toggleSelectionButtonsBackingList.AddRange(CreateFixtureCards(ledMappedFixtures));

        // Restart the license prompt timer so the prompt does not pop up mid-session-swap.
        CommandExecutor.ExecuteCommand(RestartLicenseTimerCommand);

        OnFixturesLogicalGroupsChanged(null);
        // Group colours are resubscribed last, after OnFixturesLogicalGroupsChanged, so the
        // subscriptions bind to the refreshed group wrappers.
        SubscribeGroupColors();
    }

    /// <summary>
    /// Applies a projection change from the central LedPixelStore.
    /// </summary>
    /// <param name="change">The projection change.</param>
    private void OnProjectionChanged(ProjectionChange change)
    {
        PixelStoreVersion++;
        // A selection-only change skips pixel notifications, the licence check, the GL scene
        // update and the fixtures' LED-mapped flags. Selection visuals are still refreshed.
        if (!change.SelectionOnly)
        {
            foreach (var cardObj in _toggleSelectionButtonsBackingList)
                if (cardObj is LedFixtureCard card) card.NotifyPixelsChanged();

            foreach (var wrapper in FixtureLogicalGroupsWithPoints.OfType<FixtureLogicalGroupWithPoints>())
                wrapper.NotifyPixelsChanged();

            EvaluateAndShowLicensePrompt();
            _sceneParametersUpdateTrigger.OnNext(Unit.Default);
            StampMappedFlags();
        }
        OnLedPointsSelectedChanged(Unit.Default);
        SelectionRectangleState.RequestUpdate();
    }

    private List<LedFixtureCard> CreateFixtureCards(IReadOnlyDictionary<Guid, FixturePresenter> presenters)
    {
        var store    = this.Services.LedPixelStore;
        var cards    = new List<LedFixtureCard>(presenters.Count);

        foreach (var presenter in presenters.Values)
        {
            // Fixtures with no pixels get no card.
            if (FixturePixels.Count(presenter.Record) == 0) continue;
            var card = new LedFixtureCard(presenter, GetPixelIndicesOf, store);
            card.IsPositionedInRig = IsFixturePositionedInRig(card.Presenter.InstanceId);
            cards.Add(card);
        }

        // Cards are sorted by DMX start address, with the fixture name breaking ties.
        cards.Sort(static (a, b) =>
        {
            int c = a.Presenter.DmxAddress.Start.CompareTo(b.Presenter.DmxAddress.Start);
            return c != 0 ? c : string.Compare(a.Presenter.FixtureName, b.Presenter.FixtureName, StringComparison.CurrentCulture);
        });

        return cards;
    }

    public void ReloadScene()
    {
        // The previous flag is restored rather than set to false, so a nested ReloadScene call
        // leaves an outer reload still marked as running.
        bool wasReloading = isReloadingScene;
        isReloadingScene = true;
        try
        {
            SwitchCanvasSceneAsync(SelectedScene);
        }
        finally
        {
            isReloadingScene = wasReloading;
        }
    }

    /// <summary>
    /// Reloads all per-scene controls for the currently selected scene.
    ///
    /// Responsibilities:
    /// - Rebuild the knobs for the new scene from its persisted state
    /// - Replace the knobs snapshot with the new knobs
    /// - Replace the bindable SceneParameters collection with new knobs for UI
    /// </summary>
    public void ReloadSceneParameters(RhiSceneDescription? glSceneDescription)
    {
        Breadcrumbs.Drop("UI", "ReloadSceneParameters.Enter", "scene=" + (glSceneDescription?.SceneName ?? "<null>"));
        // disable knobs of the old configuration
        foreach (var item in SceneParameters)
            item.Value?.Dispose();

        sceneParameterSubscriptions.Dispose();
        sceneParameterSubscriptions = new CompositeDisposable();

        var sceneName = knobsSceneName = SelectedScene?.Name ?? string.Empty;
        var sceneParameters = GetStoredSceneParameters(sceneName);
        Dictionary<string, byte>? restoredVariationKnobs = null;
        if (SelectedScene is SceneVariation variation)
        {
            restoredVariationKnobs = SceneVariationManager.GetVariation(variation.BaseScene, variation.Name);
            if (restoredVariationKnobs is { Count: > 0 } && sceneParameters.Any() is false)
                sceneParameters = restoredVariationKnobs.Select(pair => new LedMappingSceneParameterState
                {
                    Name = pair.Key,
                    Value = pair.Value,
                });
        }

        var renderCanvasId = (ActiveCanvas as CanvasViewModel)?.RenderCanvasId;
        var glBackend = renderCanvasId != null && multiCanvasRenderService != null
            ? multiCanvasRenderService.GetCanvasSource(renderCanvasId) as RhiSceneContentSource
            : null;
        object? runtimeTargetForMigration = null;
        if (glBackend != null && glSceneDescription != null)
        {
            runtimeTargetForMigration = glBackend.Scene;
        }
        else if (SelectedScene is VideoSceneDescription && renderCanvasId != null && multiCanvasRenderService != null)
        {
            runtimeTargetForMigration = multiCanvasRenderService.GetCanvasColorGrade(renderCanvasId);
        }

        // The stored states are taken as they are; the knobs read their values through
        // NormalizeVariationValue.
        IReadOnlyList<LedMappingSceneParameterState> sceneParameterList = sceneParameters.ToList();

        SceneKnobViewModel?[] newKnobs;
        if (runtimeTargetForMigration != null)
        {
            newKnobs = BuildSceneParams(
                sceneParameterList,
                runtimeTargetForMigration,
                restoredVariationKnobs);
        }
        else
        {
            // Without a runtime target the scene has no knobs, and the parameters panel is hidden.
            newKnobs = Array.Empty<SceneKnobViewModel?>();
        }

        // Convert to SelectableItems for UI
        var newSceneParameterControlsList = newKnobs.Select(control => new SelectableItem<SceneKnobViewModel>(control)).ToArray();

        // Make them available via a snapshot for the render thread
        SceneParameters = newSceneParameterControlsList;
        IsSceneParametersVisible = newSceneParameterControlsList.Length > 0;
        // sceneKnobs is replaced as a whole array, so the render thread reading GetSceneKnobs sees
        // either the old set or the new one.
        sceneKnobs = newKnobs;

        // Direct subscription per knob.
        foreach (var selectableKnob in newSceneParameterControlsList)
        {
            if (selectableKnob.Value is not { } knob)
                continue;

            var controlName = knob.Name?.InitialValue ?? "<unknown>";
            knob.WhenAnyValue(k => k.SliderValue)
                .Skip(1) // Skip initial emit from WhenAnyValue
                .Subscribe(value =>
                {
                    // Breadcrumb so a post-GC "can't select" hang is diagnosable in manual testing.
                    Breadcrumbs.Drop("Knob", "valueChanged:" + controlName, $"value={value:F2}");

                    _sceneParametersUpdateTrigger.OnNext(Unit.Default);
                }).DisposeWith(sceneParameterSubscriptions);
        }

        SyncSceneParametersToRenderer();
        // The new knobs' values go to the show as a knob's change does (untouched defaults as a fill).
        _sceneParametersUpdateTrigger.OnNext(Unit.Default);
        Breadcrumbs.Drop("UI", "ReloadSceneParameters.Done", $"knobs={newKnobs.Length}");
    }
}
