namespace RALBENOR.ViewModels;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Mutations.Show;
using RALBENOR.Utils;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Rendering.Core;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Show;
using Splat;
using RALBENOR.ViewModels.Controls.LedMapping;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using RALBENOR.Rendering.Models;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.LedMapping;
using SkiaSharp;
using RALBENOR.Data.Services;
using Key = global::Avalonia.Input.Key;
using Timer = System.Timers.Timer;
using OxyPlot;
using OxyPlot.Series;
using static global::Avalonia.Threading.Dispatcher;
using Projektanker.Icons.Avalonia;
using RalvoVo.Contracts.Analytics;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, RALBENOR.ViewModels.Show.IGroupMultiSelectActions, RALBENOR.Data.Services.IShowSessionParticipant, ILedMappingPageViewModel, RALBENOR.Utils.LedMapping.IAddStripAssistant
{
    /// <summary>
    /// This is async void, so exceptions from the edit are not observed by any caller. The
    /// analytics event is sent with the new lock value after the edit has been applied.
    /// </summary>
    private async void ToggleSelectedPointsLocked()
    {
        if (!CanEditSelectedPoints)
            return;

        // The new value is computed once from the current state, so every selected canvas receives
        // the same lock value.
        var locked = !IsSelectedPointsLocked;
        await ApplySelectedPointsEditAsync(canvasId => BuildSelectedPointsLockEdit(canvasId, locked));

        ReportLedMappingEvent(AnalyticsEvents.PixelLockToggled, "canvas_toolbar", new Dictionary<string, object>
        {
            ["enabled"] = locked,
        });
    }

    private async Task LoadCanvasesFromStateAsync(IEnumerable<CanvasState> canvasStates, bool fullyInitialize = true)
    {
        using var __crashScope = CrashDetection.ThreadScope("LoadCanvasesFromState");
        Breadcrumbs.Drop("UI", "LoadCanvases.Start");

        // Prevent concurrent loading
        if (_isLoadingCanvases)
        {
            UiLogger.LogInfo("LoadCanvasesFromStateAsync: Already loading, skipping concurrent call");
            Breadcrumbs.Drop("UI", "LoadCanvases.SkipConcurrent");
            return;
        }

        // Materialize states once to prevent multiple enumeration
        var statesList = canvasStates.ToList();

        // With full initialization, an in-place update is tried first; when it succeeds, the whole
        // teardown and rebuild below is skipped. This happens before the loading flag is set.
        if (fullyInitialize && await TryUpdateCanvasesInPlaceAsync(statesList).ConfigureAwait(true))
            return;

        try
        {
            _isLoadingCanvases = true;
            _isFullyInitialized = false;

            // Clear bindings before removing canvases to stop BindLatest subscriptions
            ClearBindings();

            // Wait for canvas removal to complete before proceeding with initialization.
            // Without this, panel removal can be ongoing while new panels are being added,
            // causing corruption when removal finishes after initialization begins.
            var canvasesToRemove = Canvases.OfType<CanvasViewModel>().ToList();
            if (_renderingController != null)
            {
                var removalTasks = canvasesToRemove
                    .Where(c => c.RenderCanvasId != null)
                    .Select(RemoveCanvasFromRendererAsync)
                    .ToList();
                if (removalTasks.Count > 0)
                {
                    var allRemovalTask = Task.WhenAll(removalTasks);
                    // The timeout only bounds the wait. Removal tasks that are still running are
                    // not cancelled, and loading carries on after a warning.
                    var removalTimeoutTask = Task.Delay(_canvasRemovalTimeout, Services.Clock);
                    var removalCompletedTask = await Task.WhenAny(allRemovalTask, removalTimeoutTask);
                    if (removalCompletedTask == removalTimeoutTask)
                        UiLogger.LogInfo($"[WARNING] LoadCanvasesFromStateAsync: Canvas removal timed out after {_canvasRemovalTimeout.TotalSeconds}s, continuing anyway");
                }
            }

            // ActiveCanvas is cleared before the collection, so it never points at a canvas that
            // has already been removed.
            ActiveCanvas = null;
            Canvases.Clear();

            // Dispose old ViewModels after they've been removed from collection
            foreach (var oldCanvas in canvasesToRemove)
            {
                try { oldCanvas.Dispose(); }
                catch (Exception ex) { UiLogger.LogException(ex); }
            }

            // Capture runtime playback state before clearing canvases so we can restore after re-registration
            var runtimeStateSnapshot = BuildRuntimeStateSnapshot();

            var initTasks = new List<Task>();
            foreach (var canvasState in statesList.OrderBy(s => s.Order))
            {
                var canvasVm = new CanvasViewModel(canvasState, Status, Services.Dispatcher);

                if (_renderingController != null && Status != null)
                {
                    // Ensure unique canvas ID to prevent dictionary collisions
                    // This prevents state pollution where multiple canvases overwrite each other's state
                    var canvasIdString = canvasVm.Id.ToString();
                    // When the view model Id is already registered with the renderer, a fresh Guid
                    // is used for the render id instead, so RenderCanvasId may differ from Id.
                    var uniqueId = _renderingController.IsCanvasIdInUse(canvasIdString)
                        ? Guid.NewGuid().ToString()
                        : canvasIdString;
                    canvasVm.RenderCanvasId = uniqueId;

                    // These values are copied into locals before the background lambda runs, so
                    // the lambda sees the values as they were during this loop iteration.
                    var controller = _renderingController;
                    var soloPointSnapshot = CaptureSoloPointSnapshot(canvasVm, canvasState);
                    var isActive = canvasState.IsActive;
                    var isPaused = canvasVm.IsPaused;
                    var contentElapsedTime = canvasVm.ContentElapsedTime;
                    var canvasId = canvasVm.Id;

                    // Each canvas is registered and initialized on background work; the returned
                    // tasks are collected so the load can wait on all of them together, bounded by
                    // the same timeout used for removal.
                    var initTask = Services.BackgroundWork.Run(async () =>
                    {
                        // The rendering state change is not awaited; the canvas state is read
                        // right after it, and if no state is registered yet the snapshot restore
                        // is skipped for this canvas.
                        _ = controller.ChangeRenderingState(uniqueId);

                        if (controller.GetCanvasState(uniqueId) is not { } registeredState)
                        {
                            Debug.WriteLine($"[SNAPSHOT] GetCanvasState returned null for '{uniqueId}' - skipping snapshot restore");
                            return;
                        }

                        // The registered state is cloned and edited, then handed back through
                        // ReplaceCanvasState, so the controller's own instance is never modified
                        // in place.
                        var snapshotState = CloneCanvasState(registeredState);

                        // Restore per-canvas playback state from snapshot (isPaused, playback mode)
                        if (runtimeStateSnapshot.TryGetValue(canvasId, out var snapshot))
                        {
                            snapshotState.IsPaused = isPaused;
                            snapshotState.PlaybackMode = snapshot.mode;
                            snapshotState.CurrentTime = contentElapsedTime;
                            snapshotState.ElapsedTime = contentElapsedTime;
                        }

                        controller.ReplaceCanvasState(uniqueId, snapshotState);

                        // The solo point replacement runs after the playback restore, so when a
                        // solo snapshot exists, the state it supplies is the one the controller
                        // ends up holding.
                        if (soloPointSnapshot != null)
                            controller.ReplaceCanvasState(uniqueId, CloneSoloPointState(soloPointSnapshot));

                        try
                        {
                            // Initialization is started without being awaited, so the catch here
                            // only sees exceptions thrown synchronously while starting it, and the
                            // init task can complete before initialization finishes.
                            _ = InitializeCanvasAfterRegistrationAsync(canvasVm, isActive);
                        }
                        catch (Exception ex)
                        {
                            UiLogger.LogException(ex);
                        }
                    });
                    initTasks.Add(initTask);
                }

                Canvases.Add(canvasVm);

                if (canvasState.IsActive)
                {
                    ActiveCanvas = canvasVm;
                }
            }

            // When no state is marked active, the first canvas by Order becomes active. An empty
            // state list leaves ActiveCanvas null.
            if (ActiveCanvas == null)
            {
                ActiveCanvas = Canvases.FirstOrDefault();
                if (ActiveCanvas is CanvasViewModel firstCanvas)
                {
                    firstCanvas.IsActive = true;
                }
            }

            // Wait for all canvas initialization tasks to complete
            if (initTasks.Count > 0)
            {
                Breadcrumbs.Drop("UI", "LoadCanvases.AwaitInit", $"tasks:{initTasks.Count}");
                CrashDetection.ThreadState($"AwaitCanvasInit:{initTasks.Count}");
                var allInitTask = Task.WhenAll(initTasks);
                var timeoutTask = Task.Delay(_canvasRemovalTimeout, Services.Clock);
                var completedTask = await Task.WhenAny(allInitTask, timeoutTask);
                CrashDetection.ThreadState("AfterCanvasInit");
                if (completedTask == timeoutTask)
                {
                    Breadcrumbs.Drop("UI", "LoadCanvases.TIMEOUT", $"{_canvasRemovalTimeout.TotalSeconds}s");
                    UiLogger.LogInfo($"[WARNING] LoadCanvasesFromStateAsync: Canvas initialization timed out after {_canvasRemovalTimeout.TotalSeconds}s, continuing anyway");
                }
                else
                {
                    Breadcrumbs.Drop("UI", "LoadCanvases.InitComplete");
                }
            }

            RefreshVisibilityBindings();
            NotifyArrangerOfActiveCanvasSelectionState();

            // The fully-initialized flag is set after the init wait finishes or times out, so a
            // timed-out canvas may still be initializing when it is set.
            _isFullyInitialized = true;

            await LoadAssetSelectionStateFromShowAsync().ConfigureAwait(true);

            UpdateSharedRigLayoutAvailability();

            // Notify UI that SharedRigLayout availability may have changed
            this.RaisePropertyChanged(nameof(UseSharedRigLayout));

            // UpdateIsEditable runs with the programmatic flag set, and the finally always clears
            // it, even if the update throws.
            _isProgrammaticChange = true;
            try
            {
                UpdateIsEditable();
            }
            finally
            {
                _isProgrammaticChange = false;
            }

            // Ensure non-active server canvases are paused
            foreach (CanvasViewModel canvasVm in Canvases.OfType<CanvasViewModel>())
            {
                if (canvasVm == ActiveCanvas)
                    continue;

                PauseServerCanvasIfNeeded(canvasVm);
            }
            
            // At end of LoadCanvasesFromStateAsync, after all canvases are initialized:
            if (ActiveCanvas is CanvasViewModel finalCanvas && _renderingController is not null && finalCanvas.RenderCanvasId is not null)
            {
                var renderCanvasId = finalCanvas.RenderCanvasId;
                // The anchor and marker updates are deferred to a background-priority UI post.
                // They are skipped if the canvas is no longer registered by the time the post
                // runs.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_renderingController?.GetCanvasState(renderCanvasId) is null)
                        return;

                    UpdateAnimationMarkersForSelection();
                    UpdatePixelAnchorsForSelection();
                    UpdateFixtureAnchorBounds();
                }, DispatcherPriority.Background);
            }

            Breadcrumbs.Drop("UI", "LoadCanvases.Complete");
        }
        finally
        {
            // The loading flag is cleared even when loading throws, so a later load is not skipped
            // forever.
            _isLoadingCanvases = false;
            CrashDetection.ThreadState("Idle");
        }
    }

    private async Task LoadCanvasesFromStateWithPropertyTrackingAsync(IEnumerable<CanvasState> canvasStates, bool fullyInitialize = true)
    {
        try
        {
            await LoadCanvasesFromStateAsync(canvasStates, fullyInitialize).ConfigureAwait(true);
        }
        finally
        {
            // A reload that was requested during this load runs once the load has finished. The
            // check on the loading flag avoids starting it while another load is still in
            // progress.
            if (_canvasReloadPending && !_isLoadingCanvases)
            {
                _canvasReloadPending = false;
                ReloadPendingCanvases();
            }
        }
    }

    private async Task LoadSceneThumbnailAsync(SceneTileViewModel sceneTile)
    {
        try
        {
            // Failures while loading a thumbnail are logged, and the tile keeps its existing
            // thumbnail.
            var thumbnail = await _sceneThumbnailProvider.LoadThumbnailAsync(sceneTile.SceneDescription).ConfigureAwait(true);
            sceneTile.UpdateThumbnail(thumbnail);
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }

    private async void ToggleSelectedPointsMapped()
    {
        if (!CanEditSelectedPoints)
            return;

        var mapped = !IsSelectedPointsMapped;
        await ApplySelectedPointsEditAsync(canvasId => BuildSelectedPointsMappedEdit(canvasId, mapped));
    }

    private async void RefreshSelectionFromArranger()
    {
        await SyncSelectionFromArrangerAsync(ArrangerViewModel);
        SelectionRectangleState.RequestUpdate();
    }

    private async Task AddCanvasAsync(CanvasViewModel canvas, ISceneDescription sceneDescription)
    {
        // The canvas is added to the collection before initialization, so it is visible even if
        // initialization fails to assign a render id.
        Canvases.Add(canvas);
        await InitializeCanvasFromSceneAsync(canvas, sceneDescription).ConfigureAwait(true);

        // Playback is forced on only when initialization assigned a render id.
        if (_renderingController != null && canvas.RenderCanvasId != null)
        {
            _renderingController.SetCanvasPlaybackMode(canvas.RenderCanvasId, RALBENOR.Rendering.Models.PlaybackMode.ManualPlay);
            UpdatePlayPause(true);
        }

        this.RaisePropertyChanged(nameof(CanAddCanvas));
        this.RaisePropertyChanged(nameof(CanRemoveCanvas));
        UiLogger?.LogInfo($"Added canvas '{canvas.Name}' (ID: {canvas.Id})");
    }
}
