using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Models.LedMapping;
using RALBENOR.Mutations.Show;
using RALBENOR.ViewModels.Controls.LedMapping;
using ReactiveUI;

namespace RALBENOR.ViewModels;

/// <summary>
/// Handlers the constructor wires to commands and streams that no other piece holds under any
/// name. Each works over the state and services the other pieces already keep.
/// </summary>
public sealed partial class LedMappingPageViewModel
{
    private const int ZoomStepPercent = 10;
    private const int MinZoomPercent = 10;
    private const int MaxZoomPercent = 800;

    /// <summary>
    /// Zoom of the stage in percent; starts at <see cref="DefaultZoomPercent"/>.
    /// </summary>
    private int _zoomPercent = DefaultZoomPercent;

    public int ZoomPercent
    {
        get => _zoomPercent;
        private set => this.RaiseAndSetIfChanged(ref _zoomPercent, Math.Clamp(value, MinZoomPercent, MaxZoomPercent));
    }

    /// <summary>
    /// Text the group list is filtered by; empty shows every group.
    /// </summary>
    private string _fixtureGroupFilter = string.Empty;

    // Undo and redo change the mapping behind the page, so the page re-reads the active canvas.
    private void OnCommandHistoryChanged(object? sender, EventArgs e)
    {
        UpdateUndoEnabled(_commandManager.CanUndo);
        UpdateRedoEnabled(_commandManager.CanRedo);
        RefreshLedMappingFromActiveCanvas();
    }

    // Canvas switches made while canvases load or while a switch is in progress are the page's
    // own and are not handled again.
    private bool ShouldHandleActiveCanvasSwitch(ICanvasViewModel? canvas) =>
        canvas is not null && !_isLoadingCanvases && !_isSwitchingCanvas;

    private void OnActiveCanvasSwitched(ICanvasViewModel? canvas)
    {
        if (canvas is not null)
            SyncCanvasParametersIntoActiveCanvas(canvas);
        RefreshLedMappingFromActiveCanvas();
    }

    // The tile lists shown by the scene selector are views over the scene tiles, split by the kind
    // of scene each tile holds.
    private void InitializeObservableCollections()
    {
        _defaultScenes = new ReadOnlyObservableCollection<ISceneTileViewModel>(new ObservableCollection<ISceneTileViewModel>());
        _customScenes = new ReadOnlyObservableCollection<ISceneTileViewModel>(new ObservableCollection<ISceneTileViewModel>());
        _videoScenes = new ReadOnlyObservableCollection<ISceneTileViewModel>(new ObservableCollection<ISceneTileViewModel>());
        _sceneTiles.CollectionChanged += (_, _) => RebuildSceneTileViews();
    }

    private void RebuildSceneTileViews()
    {
        var defaults = new ObservableCollection<ISceneTileViewModel>(_sceneTiles.Where(t => t.SceneDescription is DefaultSceneDescription));
        var customs = new ObservableCollection<ISceneTileViewModel>(_sceneTiles.Where(t => t.SceneDescription is SceneVariation));
        var videos = new ObservableCollection<ISceneTileViewModel>(_sceneTiles.Where(t => t.SceneDescription is VideoSceneDescription));
        _defaultScenes = new ReadOnlyObservableCollection<ISceneTileViewModel>(defaults);
        _customScenes = new ReadOnlyObservableCollection<ISceneTileViewModel>(customs);
        _videoScenes = new ReadOnlyObservableCollection<ISceneTileViewModel>(videos);
        this.RaisePropertyChanged(nameof(DefaultScenes));
        this.RaisePropertyChanged(nameof(CustomScenes));
        this.RaisePropertyChanged(nameof(VideoScenes));
    }

    private void OnLedPositionsEditableChanged(bool editable) =>
        SetAndRaise(ref _arePositionsLocked, !editable, nameof(ArePositionsLocked));

    /// <summary>
    /// Moves the selected pixels of the active canvas by <paramref name="transform"/>, which maps a
    /// pixel position relative to the selection's centre to its new relative position. The move is
    /// one undo step.
    /// </summary>
    private Task TransformSelectedPixelsAsync(Func<double, double, (double X, double Y)> transform)
    {
        var store = Services.LedPixelStore;
        var selected = new List<(PixelRef Pixel, double X, double Y)>();
        for (var i = 0; i < store.Count; i++)
        {
            // Locked selected pixels keep their positions, as in the arrangers.
            if (!store.Pixels[i].IsSelected || store.Pixels[i].IsLocked) continue;
            selected.Add((new PixelRef(store.Pixels[i].FixtureId, store.Pixels[i].ChannelOffset), store.Pixels[i].X, store.Pixels[i].Y));
        }

        if (selected.Count == 0)
            return Task.CompletedTask;

        var centreX = (selected.Min(p => p.X) + selected.Max(p => p.X)) / 2d;
        var centreY = (selected.Min(p => p.Y) + selected.Max(p => p.Y)) / 2d;
        var positions = selected.Select(p =>
        {
            var (x, y) = transform(p.X - centreX, p.Y - centreY);
            return new PixelPosition(p.Pixel, centreX + x, centreY + y);
        }).ToList();

        return ExecuteActiveCanvasBundleAsync(canvasId => LedMappingEditBundle.Move(canvasId, positions));
    }

    private Task FlipLedsHorizontally(CancellationToken _) => TransformSelectedPixelsAsync((x, y) => (-x, y));

    private Task FlipLedsVertically(CancellationToken _) => TransformSelectedPixelsAsync((x, y) => (x, -y));

    private Task RotateLedsClockwise(CancellationToken _) => TransformSelectedPixelsAsync((x, y) => (-y, x));

    private Task RotateLedsCounterClockwise(CancellationToken _) => TransformSelectedPixelsAsync((x, y) => (y, -x));

    private void ZoomIn() => ZoomPercent += ZoomStepPercent;

    private void ZoomOut() => ZoomPercent -= ZoomStepPercent;

    private void ResetZoom() => ZoomPercent = DefaultZoomPercent;

    /// <summary>
    /// Zooms so that the arranged canvas area fills the preview viewport. Without a known area or
    /// viewport the zoom goes back to its default.
    /// </summary>
    private void FitToView()
    {
        if (_canvasBounds.Width <= 0 || _canvasBounds.Height <= 0 || _previewViewportWidth <= 0 || _previewViewportHeight <= 0)
        {
            ResetZoom();
            return;
        }

        var scale = Math.Min(_previewViewportWidth / _canvasBounds.Width, _previewViewportHeight / _canvasBounds.Height);
        ZoomPercent = (int)Math.Floor(scale * 100d);
    }

    private void ResetView()
    {
        ResetZoom();
        ClearAllSelection();
    }

    /// <summary>
    /// Writes the canvases (layout, scenes and their parameters) to a JSON file the user picks.
    /// </summary>
    private async Task ExportAsync(CancellationToken cancellationToken)
    {
        var path = await _dialogManager.ShowSaveFileDialogAsync(FindLocalizedStringOrReturnTheKey("Export"), "json", "led-mapping.json", cancellationToken);
        if (string.IsNullOrEmpty(path)) return;

        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, SaveCanvasesToState().ToList(), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Reads canvases written by <see cref="ExportAsync"/> and loads them in place of the current
    /// ones.
    /// </summary>
    private async Task ImportAsync(CancellationToken cancellationToken)
    {
        var path = await _dialogManager.ShowBrowseFileDialogAsync(FindLocalizedStringOrReturnTheKey("Import"), "json", cancellationToken);
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

        await using var stream = File.OpenRead(path);
        var states = await JsonSerializer.DeserializeAsync<List<CanvasState>>(stream, cancellationToken: cancellationToken);
        if (states is null || states.Count == 0) return;
        await LoadCanvasesFromStateAsync(states);
    }

    private Task CaptureThumbnailAsync(CancellationToken _)
    {
        var tile = _sceneTiles.FirstOrDefault(t => t.SceneDescription == SelectedScene);
        if (tile is not null)
            CaptureThumbnailHandler(tile);
        return Task.CompletedTask;
    }

    private bool CanSaveScene(ISceneDescription? scene) => scene is not null && HasSceneParams(scene);

    private Task SaveSceneAs(CancellationToken _) =>
        SelectedScene is DefaultSceneDescription baseScene
            ? SaveCurrentStateAsVariationAsync(baseScene)
            : Task.CompletedTask;

    private Task SaveSceneAsync(CancellationToken _)
    {
        SaveCurrentSceneParametersToCanvas();
        if (SelectedScene is SceneVariation)
            SaveSceneVariations();
        return Task.CompletedTask;
    }

    private Task DeleteSceneAsync(CancellationToken token)
    {
        var tile = _sceneTiles.FirstOrDefault(t => t.SceneDescription == SelectedScene);
        return tile is null ? Task.CompletedTask : DeleteSceneAsync(tile, token);
    }

    private void ClearSceneSearch()
    {
        _filteredSceneTiles.Clear();
        foreach (var tile in _sceneTiles)
            _filteredSceneTiles.Add(tile);
    }

    /// <summary>
    /// Opens the folder holding the selected video scene's file.
    /// </summary>
    private Task OpenSceneFolderAsync()
    {
        if (SelectedScene is not VideoSceneDescription video || string.IsNullOrEmpty(video.FilePath))
            return Task.CompletedTask;
        var folder = Path.GetDirectoryName(video.FilePath);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return Task.CompletedTask;
        OpenUriCommand.Execute(new Uri(folder).AbsoluteUri).Subscribe();
        return Task.CompletedTask;
    }

    // Turns the active external displays off; with none active, turns every display on.
    private void ToggleExternalDisplays()
    {
        var active = ExternalDisplayItems.Where(d => d.IsActive).ToList();
        var toToggle = active.Count > 0 ? active : ExternalDisplayItems.ToList();
        foreach (var display in toToggle)
            display.ToggleCommand.Execute().Subscribe();
    }

    private void OnExternalDisplayRefreshRequested(Unit _) => RefreshMonitors();

    private void LoadExternalDisplaysConfiguration() => RefreshMonitors();

    private void InvertSelection()
    {
        var store = Services.LedPixelStore;
        var all = new List<PixelRef>(store.Count);
        for (var i = 0; i < store.Count; i++)
            all.Add(new PixelRef(store.Pixels[i].FixtureId, store.Pixels[i].ChannelOffset));
        RequestSelection(new LedSelectionRequest(all, PixelSelectMode.Toggle, false, LedBoxPhase.None));
    }

    private void CloseTip() => CloseLedMappingTip = true;

    private void ToggleGroupMode() =>
        ColorMode = ColorMode == PixelColorMode.Global ? PixelColorMode.Group : PixelColorMode.Global;

    private void DeselectFixture(object? item)
    {
        if (item is null || !IsLedMappingItemSelected(item) || _fixturePresenterCache is null) return;
        if (item is LedFixtureCard card)
            _fixturePresenterCache.ToggleSelect(card.Presenter.FixtureId);
        else if (item is IFixtureLogicalGroupWithPoints group)
            _fixturePresenterCache.DeselectGroup(group.Group.Id);
    }

    private void ClearFixtureGroups()
    {
        // A group's selection follows its points, so clearing the selection clears the groups.
        ClearAllSelection();
        ResetSelectionForLogicalGroupsIfTheirPointsNotSelected();
    }

    // The group list is rebuilt with only the groups whose name holds the filter text.
    private void FilterFixtureGroups(string? filter)
    {
        _fixtureGroupFilter = filter ?? string.Empty;
        OnFixturesLogicalGroupsChanged(null);
    }

    /// <summary>
    /// A group is shown on the active canvas when its pixels are mapped there: a group with any
    /// mapped pixel is unmapped, otherwise it is mapped.
    /// </summary>
    private void ToggleFixtureGroupVisibility(IFixtureLogicalGroupWithPoints group)
    {
        if (group?.Group is null) return;
        var fixtureIds = group.Group.Fixtures.ToHashSet();
        var store = Services.LedPixelStore;
        var anyMapped = false;
        for (var i = 0; i < store.Count && !anyMapped; i++)
            anyMapped = store.Pixels[i].IsMapped && fixtureIds.Contains(store.Pixels[i].FixtureId);
        _ = SetFixturesMappedAsync(fixtureIds, !anyMapped);
    }

    // A fixture card or a group dropped on the stage gets its fixtures mapped on the active canvas.
    private Task DropAsync(object item, CancellationToken _)
    {
        HandleLedMappingDragComplete(item, true);
        IEnumerable<Guid> fixtureIds = item switch
        {
            LedFixtureCard card => new[] { card.Presenter.FixtureId },
            IFixtureLogicalGroupWithPoints group => group.Group.Fixtures,
            _ => Array.Empty<Guid>(),
        };
        var ids = fixtureIds.ToList();
        return ids.Count == 0 ? Task.CompletedTask : SetFixturesMappedAsync(ids, true);
    }

    private Task BuildLayoutAsync(CancellationToken _)
    {
        RefreshLedMappingFromActiveCanvas();
        ReapplyAllArrangements();
        return Task.CompletedTask;
    }

    private void OnPixelBorderColorChanged(uint _) => PropagateCanvasToStore();

    // Ungrouping removes the group and keeps its fixtures (from LedMappingPageViewModel.CrossfadeRouting.cs,
    // which stays out of the build).
    private void UngroupFixturesCommonInternal(IFixtureLogicalGroupWithPoints group)
    {
        MainWindowViewModel.GroupDelete(new[] { group.Group });
        ReportLedMappingEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.GroupUngrouped, "groups", null);
    }

    private CanvasViewModel? FindCanvasViewModelForState(CanvasState state) =>
        Canvases.OfType<CanvasViewModel>().FirstOrDefault(canvas => canvas.Id == state.Id);

    // The saved canvas's name, layout, look and scene are put onto its view model.
    private static void ApplyStateToCanvasViewModel(CanvasViewModel canvas, CanvasState state)
    {
        if (!string.IsNullOrEmpty(state.Name))
            canvas.Name = state.Name;
        canvas.Order = state.Order;
        if (state.LedSquareSize > 0)
            canvas.LedSquareSize = state.LedSquareSize;
        canvas.GridColumns = state.GridColumns;
        canvas.GridRows = state.GridRows;
        canvas.PreviewOpacity = state.PreviewOpacity;
        canvas.IsPaused = state.IsPaused;
        canvas.SelectedContentName = state.SelectedContentName;
    }

    // Map and unmap work on a selection; the map button follows the first selected pixel.
    private void UpdateMapUnmapState()
    {
        IsMapUnmapEnabled = HasSelectedPixels;
        this.RaisePropertyChanged(nameof(IsSelectedPointsMapped));
        this.RaisePropertyChanged(nameof(MapButtonText));
        this.RaisePropertyChanged(nameof(MapButtonIcon));
    }

    private void RaiseSelectionTextsChanged()
    {
        this.RaisePropertyChanged(nameof(SelectUnselectAllGroupsText));
        RaiseSelectUnselectAllFixturesTextChanged();
        NotifyFixtureCardsSelectionChanged();
    }

    // The stage works out the visible points again from the current pixels.
    private void InvalidatePointsViewCache() => _visiblePointsChanged.OnNext(Unit.Default);

    // Oscillator, audio and DMX-remote settings of a knob are stored with the canvas's scene
    // parameters, like its value.
    private void OnKnobOscillatorChanged(Unit _) => _sceneParametersUpdateTrigger.OnNext(Unit.Default);

    private void OnKnobAudioChanged(Unit _) => _sceneParametersUpdateTrigger.OnNext(Unit.Default);

    private void OnKnobDmxRemoteChanged(Unit _) => _sceneParametersUpdateTrigger.OnNext(Unit.Default);

    // A finished knob edit changes the scene against what the canvas holds, so the canvas's
    // scene parameters are stored again.
    private void RefreshSceneDirtyState() => _sceneParametersUpdateTrigger.OnNext(Unit.Default);

    private async void SaveTileAsVariation(ISceneTileViewModel tile)
    {
        if (tile.SceneDescription is not DefaultSceneDescription baseScene)
            return;
        // The save reads the picked scene's knobs and the preview: a tile that is not the picked
        // scene is picked first, as Take thumbnail does, and saved once its knobs are built.
        if (SelectedScene != baseScene)
        {
            var knobsBuilt = this.WhenAnyValue(x => x.SceneParameters).Skip(1).FirstAsync().ToTask();
            SelectedScene = baseScene;
            await knobsBuilt;
        }
        await SaveCurrentStateAsVariationAsync(baseScene);
    }

    /// <summary>
    /// Video tiles check their file again and get a fresh thumbnail.
    /// </summary>
    private async Task RefreshVideoScenesAsync()
    {
        foreach (var tile in _sceneTiles.ToList())
        {
            if (tile.SceneDescription is not VideoSceneDescription video) continue;
            tile.RefreshFileMissingState();
            await QueueVideoThumbnailAsync(video, tile);
        }
    }

    /// <summary>
    /// A limited licence lets LED mapping play for <c>LicenseGate.LedMappingTimeout</c> at a
    /// time. The first change of the mapping starts the licence timer.
    /// </summary>
    private void EvaluateAndShowLicensePrompt()
    {
        if (_licenseTimerStarted || Services.LicenseGate.LedMappingTimeout == TimeSpan.MaxValue) return;
        _licenseTimerStarted = true;
        RALBENOR.Utils.CommandExecutor.ExecuteCommand(RestartLicenseTimerCommand);
    }

    /// <summary>
    /// The licence timer runs apart from the command, so the command is free again at once and a
    /// restart while the timer waits cancels that wait and starts a new one.
    /// </summary>
    private void RestartLicenseTimer() => _ = SuspendRenderingDuringDeferredGraphicsWorkAsync(CancellationToken.None);

    /// <summary>
    /// When the licence timer runs out, playback stops and the user is told; on acknowledging,
    /// the timer starts again and playback resumes (the licence limit dialog's Stop and Continue).
    /// </summary>
    private async Task ShowLedMappingLicenseLimitAsync()
    {
        _licenseDialogActions.Stop();
        await _dialogManager.ShowNotificationAsync(
            FindLocalizedStringOrReturnTheKey("LedMappingLicenseLimitTitle"),
            FindLocalizedStringOrReturnTheKey("LedMappingLicenseLimitMessage"),
            CancellationToken.None);
        _licenseDialogActions.Continue();
    }

    /// <summary>
    /// Shows the selected arranger's path again, so the drawn path follows the pixels after a
    /// change that moved or re-coloured them.
    /// </summary>
    private void ReapplyCurrentArrangementPath()
    {
        if (ArrangerViewModel is PathArrangementViewModel pathArranger && pathArranger.Path is not null)
            CurrentArrangementPath = pathArranger.Path;
    }

    private void ReapplyAllArrangements()
    {
        ReapplyCurrentArrangementPath();
        RefreshPixelPresentation();
    }

    // Pixel colours and the visible points are worked out again from the current state.
    private void RefreshPixelPresentation()
    {
        RefreshPerPixelColors();
        _visiblePointsChanged.OnNext(Unit.Default);
    }

    // A grid arranger's column and row counts become the canvas grid size.
    private void StampGridSizeFromArrangementPath()
    {
        if (ArrangerViewModel is not PathArrangementViewModel { IsGrid: true } gridArranger) return;
        if (gridArranger.ColumnCount == 0 || gridArranger.RowCount == 0) return;
        GridColumns = gridArranger.ColumnCount;
        GridRows = gridArranger.RowCount;
    }

    // Each preview poll tick tells the stage that a newer frame may be waiting in the preview output.
    private void OnPreviewTick(long _) => PreviewFrameVersion++;

    private void InitializeViewportState()
    {
        ResetZoom();
        _canvasBounds = default;
    }

    private void InitializeSelectionSubscriptions()
    {
        SubscribeGroupColors();
    }

    private void AttachShow(Show.IShowViewModel show) => LoadScenesFromShow(show);

    private void DetachShow() => ClearSceneTiles();
}
