using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using RALBENOR.Avalonia.Views;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Commands.Core;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Models.LedMapping;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Mutations.Show;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Services;
using RALBENOR.Selectors;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using RALBENOR.Views;
using RalvoVo.Contracts.Analytics;
using Avalonia.Controls;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;
using ReactiveUI;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace RALBENOR.ViewModels;

/// <summary>
/// Represents a unified LED mapping page for working with multiple logical groups on a specific canvas.
/// </summary>
public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel,
    ILedMappingPageViewModel,
    RALBENOR.Utils.LedMapping.IAddStripAssistant,
    IGroupMultiSelectActions,
    IShowSessionParticipant
{
    #region Arrangement

    public IPointArrangerControlViewModel? ArrangerViewModel
    {
        get => _arrangerViewModel;
        set
        {
            // The old arranger must be unhooked before the field is replaced, or it keeps raising
            // PixelsRearranged into this page after being swapped out.
            if (_arrangerViewModel != null)
                _arrangerViewModel.PixelsRearranged -= OnLedPositionsChangedByDrag;

            this.RaiseAndSetIfChanged(ref _arrangerViewModel, value);

            if (value != null)
                value.PixelsRearranged += OnLedPositionsChangedByDrag;

            // Only a PathArrangementViewModel has a path to follow; any other arranger clears
            // CurrentArrangementPath so a stale path is not left drawn.
            _arrangerPathSubscription?.Dispose();
            if (value is PathArrangementViewModel pathVm)
                _arrangerPathSubscription = pathVm.WhenAnyValue(x => x.Path).Subscribe(UpdateArrangementPath);
            else
                CurrentArrangementPath = null;

            // PathDragHandler is derived from ArrangerViewModel, so it has to be re-announced
            // whenever the arranger changes.
            this.RaisePropertyChanged(nameof(PathDragHandler));
        }
    }

    public IPathDragHandler? PathDragHandler => ArrangerViewModel as IPathDragHandler;

    /// <summary>
    /// Positions changed when pointers are moved around by user dragging them (or by an
    /// arranger's nudge, flip or shape change, which edit the pixel store in place): the moved
    /// pixels go into the show as one undoable move on the active canvas, as an arrangement does,
    /// and the visible points are worked out again, as after any other move of pixels.
    /// </summary>
    public void OnLedPositionsChangedByDrag()
    {
        var moved = GetChangedPixelPositions();
        if (moved.Count > 0)
            RALBENOR.Utils.Utils.FireAndForget(ExecuteActiveCanvasBundleAsync(canvasId => LedMappingEditBundle.Move(canvasId, moved)));
        _visiblePointsChanged.OnNext(Unit.Default);
    }

    public ArrangementPath? CurrentArrangementPath
    {
        get => _currentArrangementPath;
        set => this.RaiseAndSetIfChanged(ref _currentArrangementPath, value);
    }

    #endregion

    public global::Avalonia.Rect CanvasBounds
    {
        get => _canvasBounds;
        set => _canvasBounds = value;
    }

    #region Scene Collections

    public ReadOnlyObservableCollection<ISceneDescription> Scenes => _loadedScenesReadOnly;
    public ReadOnlyObservableCollection<ISceneTileViewModel> DefaultScenes => _defaultScenes;
    public ReadOnlyObservableCollection<ISceneTileViewModel> CustomScenes => _customScenes;
    public ReadOnlyObservableCollection<ISceneTileViewModel> VideoScenes => _videoScenes;

    public bool IsSceneParametersVisible
    {
        get => _isSceneParametersVisible;
        private set => this.RaiseAndSetIfChanged(ref _isSceneParametersVisible, value);
    }

    #endregion

    public ISceneTileViewModel? EditingTile
    {
        get => _editingTile;
        set => this.RaiseAndSetIfChanged(ref _editingTile, value);
    }

    public string? EditingName
    {
        get => _editingName;
        set => this.RaiseAndSetIfChanged(ref _editingName, value);
    }

    public ICommand SelectSceneCommand => _selectSceneCommand;
    public ICommand CaptureThumbnailCommand => _captureThumbnailCommand;
    public ICommand ToggleSceneViewModeCommand => _toggleSceneViewModeCommand;
    public ReactiveCommand<Unit, Unit> CommitRenameCommand => _commitRenameCommand;
    public ReactiveCommand<Unit, Unit> CancelRenameCommand => _cancelRenameCommand;

    public IMainWindowViewModel MainWindowViewModel => _mainWindowViewModel;

    // Shared pixel store from the services.
    public LedPixelStore LedPixelStore
    {
        get => Services.LedPixelStore;
    }

    /// <summary>
    /// Counter that increments whenever pixels change.
    /// </summary>
    public long PixelStoreVersion
    {
        get => _pixelStoreVersion;
        private set => this.RaiseAndSetIfChanged(ref _pixelStoreVersion, value);
    }

    /// <summary>
    /// Forwards to the fade-in of the selected program.
    /// </summary>
    public double SelectedProgramFadeIn
    {
        get => MainWindowViewModel.ProgramViewModel?.SelectedBank?.SelectedProgram?.FadeIn ?? 0d;
        set
        {
            var program = MainWindowViewModel.ProgramViewModel?.SelectedBank?.SelectedProgram;
            if (program is null) return;
            program.FadeIn = value;
            this.RaisePropertyChanged(nameof(SelectedProgramFadeIn));
        }
    }

    /// <summary>
    /// Minimum number of rows/columns allowed when creating a new custom canvas.
    /// </summary>
    public uint GridMin => _gridMin;

    /// <summary>
    /// Maximum number of rows/columns allowed when creating a new custom canvas.
    /// </summary>
    public uint GridMax => _gridMax;

    #region Pixel Visual Settings

    /// <summary>
    /// Color mode for pixel rendering: Global (single color) or PerFixture (same as 3D view).
    /// </summary>
    public PixelColorMode ColorMode
    {
        get => _pixelColorMode;
        set
        {
            // The change is captured before assignment because RaiseAndSetIfChanged overwrites the
            // field, and analytics should only fire on a real change.
            var changed = _pixelColorMode != value;
            this.RaiseAndSetIfChanged(ref _pixelColorMode, value);
            this.RaisePropertyChanged(nameof(IsGlobalColorMode));
            RefreshPerPixelColors();

            if (changed)
            {
                ReportLedMappingEvent(AnalyticsEvents.PixelColorModeChanged, "pixel_settings", new Dictionary<string, object>
                {
                    ["mode"] = value.ToString().ToLowerInvariant()
                });
            }
        }
    }

    /// <summary>
    /// Whether the UI should show the global color picker (Global mode only).
    /// </summary>
    public bool IsGlobalColorMode => ColorMode == PixelColorMode.Global;

    /// <summary>
    /// Pixel border color as ARGB uint.
    /// In Global mode: user-selected color. In PerFixture mode: updated dynamically with fixture colors.
    /// </summary>
    public uint PixelBorderColor
    {
        get => _pixelBorderColor;
        set
        {
            this.RaiseAndSetIfChanged(ref _pixelBorderColor, value);
            this.RaisePropertyChanged(nameof(PixelBorderBrush));
            // In PerFixture mode this colour is only the fallback, and the per-pixel refresh is
            // left to mode and group colour changes.
            if (ColorMode == PixelColorMode.Global)
                RefreshPerPixelColors();
        }
    }

    /// <summary>
    /// Computed pixel border brush from the uint color. Cached until color changes.
    /// 0 (no color) = white fallback. Non-zero = actual color.
    /// </summary>
    public IBrush PixelBorderBrush
    {
        get
        {
            // The brush is rebuilt only when the colour value differs from the one it was built
            // from, so repeated binding reads reuse one instance.
            if (_cachedBorderBrush == null || _cachedBrushColorValue != _pixelBorderColor)
            {
                // A stored colour of 0 means no colour has been chosen and shows as white, not as
                // fully transparent black.
                _cachedBorderBrush = _pixelBorderColor == 0
                    ? new ImmutableSolidColorBrush(global::Avalonia.Media.Colors.White)
                    : new ImmutableSolidColorBrush(global::Avalonia.Media.Color.FromUInt32(_pixelBorderColor));
                _cachedBrushColorValue = _pixelBorderColor;
            }
            return _cachedBorderBrush;
        }
    }


    /// <summary>
    /// LED pixel display size, clamped to 5–50.
    /// </summary>
    public double LedSquareSize
    {
        get => _squareSize;
        set
        {
            // Out-of-range sizes are clamped rather than rejected; for example 80 is stored as 50
            // and 2 as 5.
            var clamped = Math.Clamp(value, 5.0, 50.0);
            this.RaiseAndSetIfChanged(ref _squareSize, clamped);
        }
    }

    /// <summary>
    /// Per-pixel border colors indexed by pixel index. Updated in PerFixture mode whenever
    /// fixture colors change. Null in Global mode (checker uses single PixelBorderColor).
    /// </summary>
    public uint[]? PerPixelBorderColors
    {
        get => _perPixelBorderColors;
        private set => this.SetAndRaise(ref _perPixelBorderColors, value);
    }

    /// <summary>
    /// Updates PerPixelBorderColors based on current ColorMode and fixture group colors.
    /// Called when mode or colors change.
    /// </summary>
    private void RefreshPerPixelColors()
    {
        // Colours may change off the UI thread; the work is re-posted so PerPixelBorderColors is
        // only ever set on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshPerPixelColors);
            return;
        }

        // Global mode drops the per-pixel array so the single PixelBorderBrush is used again.
        if (ColorMode == PixelColorMode.Global)
        {
            // Global mode: no per-pixel override needed — PixelBorderBrush handles it
            // Clear any leftover per-pixel colors from the previous mode
            PerPixelBorderColors = null;
            this.RaisePropertyChanged(nameof(PixelBorderBrush));
            return;
        }

        // PerFixture mode: resolve each pixel's fixture color
        var store = LedPixelStore;
        var count = store.Count;
        // An empty store yields null rather than a zero-length array.
        if (count == 0)
        {
            PerPixelBorderColors = null;
            return;
        }

        var pixels = store.Pixels;
        var colors = new uint[count];
        // Pixels with no group, or whose group colour is fully transparent, get this brush colour.
        // The brush is always solid, so this is never uint.MaxValue.
        var fallback = GetBrushUint(PixelBorderBrush);

        for (var i = 0; i < count; i++)
        {
            // The colours array is indexed the same way as store.Pixels, one entry per pixel.
            var group = FindGroupForFixture(pixels[i].FixtureId);
            colors[i] = GetGroupBorderUint(group, fallback);
        }

        PerPixelBorderColors = colors;
        return;

        uint GetGroupBorderUint(IFixturesLogicalGroupViewModel? group, uint fb)
        {
            if (group == null) return fb;
            // Fixture is in a group — transparent group color falls back, else header color
            if (group.GroupColor is ISolidColorBrush gc && gc.Color.A == 0)
                return fb;
            return GetBrushUint(group.HeaderBackground);
        }
    }

    /// <summary>
    /// Extracts ARGB uint from an IBrush. Returns uint.MaxValue for non-solid brushes.
    /// </summary>
    private static uint GetBrushUint(IBrush? brush)
    {
        if (brush is ISolidColorBrush scb)
        {
            var c = scb.Color;
            // Packs as 0xAARRGGBB; for example opaque red (A=255, R=255, G=0, B=0) gives
            // 0xFFFF0000.
            return ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
        }
        return uint.MaxValue;
    }

    /// <summary>
    /// Applies a formatting color to every logical group in
    /// <see cref="FixtureLogicalGroupsWithPoints"/> — i.e. everything that made it onto the
    /// LED Map.
    /// <para/>
    /// <paramref name="originatingGroup"/> triggered this call and already carries <paramref name="color"/>,
    /// so it is skipped.
    /// </summary>
    public void ApplyColorToSelectedGroups(IBrush color, IFixturesLogicalGroupViewModel originatingGroup)
    {
        if (FixtureLogicalGroupsWithPoints == null)
        {
            return;
        }

        // The originating group is excluded because it already holds the colour; null groups are
        // dropped too.
        var targets = FixtureLogicalGroupsWithPoints
            .Select(static wp => wp.Group)
            .Where(g => g != null && !ReferenceEquals(g, originatingGroup))
            .ToArray();

        if (targets.Length == 0)
        {
            return;
        }

        var colorRgb = ExtractFormattingColorRgb(color);

        foreach (var group in targets)
        {
            // The group is assigned only when it holds a different brush instance, to avoid
            // redundant change notifications.
            if (!ReferenceEquals(group.GroupColor, color))
            {
                group.GroupColor = color;
            }

            // A metadata mutation is dispatched for every target, even one whose brush was
            // unchanged, so the stored colour string follows the brush. A null name leaves the
            // name as it is.
            Services.Dispatcher.Dispatch(new UpdateGroupMetadataMutation(group!.Id, null, colorRgb));
        }
    }

    /// <summary>
    /// Color string of a solid, non-transparent brush; empty otherwise.
    /// </summary>
    private static string ExtractFormattingColorRgb(IBrush? brush)
    {
        // Transparent or non-solid brushes become an empty string, meaning no formatting colour.
        if (brush is not ISolidColorBrush solid || solid.Color.A == 0)
            return "";
        return solid.Color.ToString();
    }
    #endregion

    #region Interface Implementation

    /// <summary>
    /// Whether the pixel-mapping tip should be hidden on LED Mapping entry.
    /// Backed by the app settings — all programs share this setting.
    /// </summary>
    private void SetCloseLedMappingTip(bool value)
    {
        // Settings are saved only on a real change, to avoid needless writes.
        if (MainWindowViewModel.AppSettings.CloseLedMappingTip != value)
        {
            MainWindowViewModel.AppSettings.CloseLedMappingTip = value;
            MainWindowViewModel.AppSettings.Save();
        }
    }

    /// <summary>
    /// Stops any active rendering.
    /// Called when navigating away from LED Mapping page.
    /// </summary>
    public void StopRendering()
    {
        _multiCanvasRenderService?.Stop();
    }

    /// <summary>
    /// Disposes the multi-canvas render service's cached render contexts.
    /// </summary>
    private void FlushRenderContexts()
    {
        try
        {
            (_multiCanvasRenderService as IDisposable)?.Dispose();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[LedMappingPage] Failed to dispose cached render contexts: {ex.Message}");
        }
    }

    /// <summary>
    /// VM cleanup.
    /// </summary>
    public override void Dispose()
    {
        // Store-restore and scene-library handlers are detached first so no undo, redo or library
        // event can reach the page while it tears down.
        _commandManager.UndoCompleted -= OnCommandHistoryChanged;
        _sceneVariationLibrary.Added -= AddSceneVariationsFromStore;
        _commandManager.RedoCompleted -= OnCommandHistoryChanged;

        // Render contexts are released before the Rx subscriptions so no subscription callback can
        // render into a disposed context.
        FlushRenderContexts();

        // Disconnect Rx subscriptions
        Disposables.Dispose();
        _pixelStoreDisposables.Dispose();
        _backgroundOperation?.Dispose();

        if (_presenterCache != null)
        {
            _presenterCache.SelectionChanged -= OnFixtureSelectionChanged;
        }

        // Clear out subjects/observables
        _pixelsUnmappedSubject.Dispose();
        _pixelsMappedReplaySubject.Dispose();
        _pixelsUnmappedReplaySubject.Dispose();
        _pixelsMappedSubject.Dispose();

        base.Dispose();
    }

    /// <summary>
    /// Pushes current scene parameter values into the cached scene renderer.
    /// </summary>
    private void SyncSceneParametersToRenderer()
    {
        var canvasId = (ActiveCanvas as CanvasViewModel)?.RenderCanvasId;
        if (canvasId is null || _multiCanvasRenderService is null)
            return;

        // A morph in flight owns this scene's parameters; skip while it runs.
        if (_multiCanvasRenderService.IsTransitionInFlight(canvasId))
        {
            RALBENOR.Utils.Analytics.Breadcrumbs.Drop("UI", "SyncParamsToRenderer.SkippedForMorph",
                canvasId.Length >= 8 ? canvasId[..8] : canvasId);
            return;
        }

        // Knobs without a name are skipped. When names repeat, the later knob's value wins.
        var dict = new Dictionary<string, byte>(StringComparer.Ordinal);
        foreach (var knob in sceneKnobs)
        {
            var name = knob.Name?.InitialValue;
            if (string.IsNullOrEmpty(name)) continue;
            dict[name] = NormalizeVariationValue(knob.Value);
        }

        // Nothing is sent when no knob has a name.
        if (dict.Count == 0) return;

        _multiCanvasRenderService.ApplySceneParameters(canvasId, dict);
    }

    /// <summary>
    /// Stamps <see cref="FixtureRecord.IsLedMapped"/>: <c>true</c> for fixtures mapped on any
    /// active canvas, <c>false</c> for tracked fixtures that are no longer mapped.
    /// </summary>
    private void StampMappedFlags()
    {
        var fixtureStore = Services.FixtureStore;
        if (fixtureStore is null) return;
        if (_store is null) return;

        // The mapped set is rebuilt from every active canvas, so a fixture mapped on any canvas
        // counts as mapped.
        var nowMapped = new HashSet<Guid>();
        foreach (var canvasState in _store.Current.ActiveCanvases)
            foreach (var mapping in canvasState.FixtureMappings.Where(m => m.LedPoints.Any(point => point.IsMapped)))
                nowMapped.Add(mapping.FixtureInstanceId);

        var writes = new List<FixtureRecord>();

        // Only fixtures whose flag actually flips are written, so an unchanged mapping dispatches
        // nothing.
        foreach (var fixtureId in nowMapped)
        {
            var fixture = fixtureStore.GetFixture(fixtureId);
            if (fixture != null && !fixture.IsLedMapped)
            {
                writes.Add(fixture with { IsLedMapped = true });
            }
        }

        // Unmapping is only checked for the LED-mapped fixtures the page tracks; untracked fixtures
        // keep whatever flag they had.
        foreach (var fixtureId in ledMappedFixtures.Keys)
        {
            if (nowMapped.Contains(fixtureId)) continue;
            var fixture = fixtureStore.GetFixture(fixtureId);
            if (fixture != null && fixture.IsLedMapped)
            {
                writes.Add(fixture with { IsLedMapped = false });
            }
        }

        if (writes.Count > 0)
            Services.Dispatcher.Dispatch(new UpdateFixturesBatchMutation(writes), Mutations.IntentSource.System);
    }

    public bool IsFixturePositionedInRig(Guid fixtureId)
    {
        var showState = _store?.Current;
        // Rig positioning only counts when the show uses the shared rig layout.
        return showState?.UseSharedRigLayout is true &&
               showState.RigLayout.FixtureMappings.Any(m => m.FixtureInstanceId == fixtureId);
    }

    private HashSet<Guid> GetFixturesPositionedOnRig(HashSet<Guid> fixtures)
    {
        var result = new HashSet<Guid>();

        var showState = _store?.Current;
        if (showState?.UseSharedRigLayout != true)
            return result;

        foreach (var mapping in showState.RigLayout.FixtureMappings)
            if (fixtures.Contains(mapping.FixtureInstanceId) &&
                mapping.LedPoints.Any(point => point.IsMapped))
                result.Add(mapping.FixtureInstanceId);

        return result;
    }

    #endregion

    /// <summary>
    /// Signals to any subscribers that pixels were mapped.
    /// </summary>
    private void OnPixelsMapped()
    {
        // Notifications are suppressed during a canvas load so the bulk rebuild does not look like
        // user mapping.
        if (_isLoadingCanvases) return;
        _pixelsMappedSubject.OnNext(Unit.Default);
    }

    /// <summary>
    /// Loads all canvases from ShowState.
    /// </summary>
    private void ResyncCanvasesFromStore()
    {
        // A resync that arrives during a load is remembered and not started, so two loads never
        // run at once.
        if (_isLoadingCanvases)
        {
            _pendingCanvasesReload = true;
            return;
        }

        var canvasStates = _store.Current.ActiveProgram?.CanvasStates;
        if (canvasStates is null) return;

        Breadcrumbs.Drop("UI", "LoadCanvases.ResyncFromStore");
        RALBENOR.Utils.Utils.FireAndForget(LoadCanvasesFromStateAsync(canvasStates));
    }

    /// <summary>
    /// Whether two canvas state lists match, treating entries that only fill in the default
    /// scene's defaults as equal.
    /// </summary>
    private bool AreCanvasStatesEquivalent(
        ImmutableListWithValueSemantics<CanvasState>? left,
        ImmutableListWithValueSemantics<CanvasState>? right)
    {
        // Two nulls are equal; null against a list is not.
        if (left is null || right is null)
            return left is null && right is null;

        if (left.Count != right.Count)
            return false;

        // Entries that only fill in the first scene's defaults count as equal in either direction,
        // so a freshly defaulted canvas does not register as a change; appended content is such a
        // fill only while the page's knobs are untouched, as for the page's writes.
        var defaultSceneName = Scenes.FirstOrDefault()?.Name;
        var knobsUntouched = sceneKnobs.All(static knob => knob.IsAtDefaultValue && !knob.HasAutomation);
        for (var i = 0; i < left.Count; i++)
        {
            if (!Equals(left[i], right[i])
                && !(knobsUntouched && left[i].OnlyFillsDefaultsOf(right[i], defaultSceneName))
                && !(knobsUntouched && right[i].OnlyFillsDefaultsOf(left[i], defaultSceneName)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Persists the active canvas's scene content states to ShowState.
    /// </summary>
    private void PropagateSelectedCanvasToStore()
    {
        // Writes are skipped during loads or while store watching is suppressed, so state being
        // read in is not echoed back as an edit.
        if (_isLoadingCanvases || _suppressWatchStore || _store is null)
            return;

        if (ActiveCanvas is not { } activeCanvas)
            return;
        var activeCanvasId = activeCanvas.Id;

        // The knobs are kept under the scene they belong to: a throttled write that comes while a
        // newly picked scene's knobs are still being built does not give them to that scene.
        var sceneName = knobsSceneName;
        var parameters = BuildSceneParameters();

        // A canvas missing from the store is treated as having no content states.
        var currentCanvas = ShowSelectors.GetCanvasById(_store.Current, activeCanvasId);
        var currentContentStates = currentCanvas?.ContentStates
                                   ?? new ImmutableListWithValueSemantics<CanvasContentState>();
        var updatedContentStates = AlignContentStatesToScenes(currentContentStates, sceneName, parameters);

        // A write that only fills in the default scene's defaults (its knobs untouched) is
        // dispatched as inactive-slider intent, as PropagateCanvasToStore does.
        var onlyFillsDefaults = currentCanvas is not null
            && sceneKnobs.All(static knob => knob.IsAtDefaultValue && !knob.HasAutomation)
            && (currentCanvas with { ContentStates = updatedContentStates })
                .OnlyFillsDefaultsOf(currentCanvas, Scenes.FirstOrDefault()?.Name);
        Services.Dispatcher.Dispatch(new SetCanvasContentStates(activeCanvasId, updatedContentStates),
            onlyFillsDefaults ? IntentSource.InactiveSlider : default(IntentSource?));
        SyncSceneParametersToRenderer();
        OnPixelsMapped();
    }

    /// <summary>
    /// Pushes the active canvas's scene, parameters and display settings into ShowState in one dispatch.
    /// Without knobs the scene's stored content is left as it is (a picked scene's knobs are built later).
    /// </summary>
    private void PropagateCanvasToStore(bool withKnobs = true)
    {
        if (_isLoadingCanvases || _suppressWatchStore || _store is null)
            return;

        if (ActiveCanvas is not { } activeCanvas)
            return;
        var activeCanvasId = activeCanvas.Id;

        var sceneName = SelectedScene?.Name;
        var parameters = withKnobs ? BuildSceneParameters() : new();

        var currentCanvas = ShowSelectors.GetCanvasById(_store.Current, activeCanvasId);
        if (currentCanvas is null)
            return;

        // PixelColorMode is sent as int (not the enum type) to keep RALBENOR.Data free of
        // RALBENOR.ViewModels.Controls.LedMapping; UpdateCanvasFromUi casts it on apply.
        var currentContentStates = currentCanvas.ContentStates
                                   ?? new ImmutableListWithValueSemantics<CanvasContentState>(Array.Empty<CanvasContentState>());
        var updatedContentStates = AlignContentStatesToScenes(currentContentStates, sceneName, parameters);
        var mutation = new UpdateCanvasFromUi(activeCanvasId, sceneName ?? string.Empty, updatedContentStates,
                                                       LedSquareSize,
                                                       GridColumns, GridRows,
                                                       PreviewOpacity, (int)ColorMode, PixelBorderColor);

        // A commit that only fills in the default scene's defaults is dispatched as inactive-slider intent.
        var updatedCanvas = ShowSelectors.GetCanvasById(mutation.Apply(_store.Current), activeCanvasId);
        var onlyFillsDefaults = updatedCanvas is not null
            && updatedCanvas.OnlyFillsDefaultsOf(currentCanvas, Scenes.FirstOrDefault()?.Name);
        Services.Dispatcher.Dispatch(mutation,
            onlyFillsDefaults ? IntentSource.InactiveSlider : default(IntentSource?));
        SyncSceneParametersToRenderer();
        OnPixelsMapped();
    }

    /// <summary>
    /// Writes the page's canvases into the current program.
    /// </summary>
    private void SaveCanvasesToCurrentProgram()
    {
        var program = MainWindowViewModel.GetCurrentProgram();
        if (program is not null)
        {
            var canvasStates = SaveCanvasesToState();
            program.UpdateCanvasStates(canvasStates);
        }
    }

    /// <summary>
    /// Current scene knob values as parameter states.
    /// </summary>
    private ImmutableListWithValueSemantics<LedMappingSceneParameterState> BuildSceneParameters()
    {
        return RALBENOR.Utils.Utils.WithValueSemantics(
            sceneKnobs.Select(static knob => knob.ToParameterState()).ToImmutableList());
    }

    /// <summary>
    /// Stored parameters of the named scene on the active canvas; empty if none.
    /// </summary>
    private IEnumerable<LedMappingSceneParameterState> GetStoredSceneParameters(string? sceneName)
    {
        if (_store is null || string.IsNullOrEmpty(sceneName))
            return Array.Empty<LedMappingSceneParameterState>();

        if (ActiveCanvas is not { } activeCanvas)
            return Array.Empty<LedMappingSceneParameterState>();

        var canvas = ShowSelectors.GetCanvasById(_store.Current, activeCanvas.Id);
        if (canvas is null)
            return Array.Empty<LedMappingSceneParameterState>();

        // Only the first content state with a matching name is used.
        var contentState = canvas.ContentStates.FirstOrDefault(c => c.Name == sceneName);
        if (contentState is null)
            return Array.Empty<LedMappingSceneParameterState>();

        return contentState.Parameters;
    }

    /// <summary>
    /// The stored state of the active canvas, or null.
    /// </summary>
    private CanvasState? GetActiveCanvasState()
    {
        if (_store is null)
            return null;

        if (ActiveCanvas is not { } activeCanvas)
            return null;

        return ShowSelectors.GetCanvasById(_store.Current, activeCanvas.Id);
    }

    /// <summary>
    /// Replaces (or appends) the content state of the given scene with the given parameters.
    /// Returns the input unchanged when there is no scene or no parameters.
    /// </summary>
    private static ImmutableListWithValueSemantics<CanvasContentState> AlignContentStatesToScenes(
        ImmutableListWithValueSemantics<CanvasContentState> contentStates,
        string? sceneName,
        ImmutableListWithValueSemantics<LedMappingSceneParameterState> parameters)
    {
        // With no scene or no knob values the list is returned as is, so empty parameters never
        // overwrite stored ones.
        if (string.IsNullOrEmpty(sceneName) || parameters.Count == 0)
            return contentStates;

        var index = -1;
        for (var i = 0; i < contentStates.Count; i++)
        {
            if (contentStates[i].Name == sceneName)
            {
                index = i;
                break;
            }
        }

        var contentState = new CanvasContentState { Name = sceneName, Parameters = parameters };
        // An existing entry for the scene is replaced in place, keeping its position; a new scene
        // is appended at the end.
        if (index >= 0)
            return RALBENOR.Utils.Utils.WithValueSemantics(contentStates.SetItem(index, contentState));

        return RALBENOR.Utils.Utils.WithValueSemantics(contentStates.Add(contentState));
    }
}
