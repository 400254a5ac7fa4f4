using System.Diagnostics;
using System.Runtime.CompilerServices;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Avalonia.ViewModels.Controls.LedMapping;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Models;
using RALBENOR.Models.LedMapping;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Sources;
using RALBENOR.Rendering.Sources.Rhi;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.Models;
using RALBENOR.Utils.Selection;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.ViewModels.Show;
using System.Collections.Immutable;
using Avalonia.Threading;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using Avalonia.ReactiveUI;
using ReactiveUI.SourceGenerators;
using RalvoVo.Contracts.Analytics;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel,
    ILedMappingPageViewModel,
    RALBENOR.Utils.LedMapping.IAddStripAssistant,
    IGroupMultiSelectActions,
    IShowSessionParticipant
{
    /// <summary>
    /// Each option is a label with width and height in pixels, all in a 16:9 ratio; for example
    /// "High" renders at 1920 by 1080.
    /// </summary>
    private static readonly IReadOnlyList<PreviewResolutionOption> _previewResolutionOptions =
    [
        new PreviewResolutionOption("Low", 854, 480),
        new PreviewResolutionOption("Medium", 1280, 720),
        new PreviewResolutionOption("High", 1920, 1080),
        new PreviewResolutionOption("Very High", 2560, 1440),
        new PreviewResolutionOption("Ultra", 3840, 2160),
    ];

    private static readonly string[] _videoFileExtensions = ["mp4", "mov", "avi"];

    /// <summary>
    /// Shared limit for operations that must not hang the page; ten seconds.
    /// </summary>
    private static readonly TimeSpan _operationTimeout = TimeSpan.FromSeconds(10);

    [Reactive] private bool _isSelectedLedMappedFixturesMapped;
    [Reactive] private int _managementTabSelectedIndex;
    [Reactive] private int _leftPanelTabSelectedIndex;
    [Reactive] private bool _openGlAvailable;
    [Reactive] private bool _isPlaying;
    [Reactive] private string _playPauseText;
    [Reactive] private string _playPauseIcon;
    [Reactive] private bool _closeLedMappingTip;
    [Reactive] private int _sceneSelectionTabIndex;
    [Reactive] private bool _isSceneSelectionExpanded;
    [Reactive] private bool _isSceneListViewMode;
    [Reactive] private uint _gridColumns;
    [Reactive] private uint _gridRows;
    [Reactive] private bool _showGrid;
    [Reactive] private RhiSceneDescription _sceneDescription;
    [Reactive] private IEnumerable<object> _points;
    [Reactive] private bool _canUngroupSelectedFixtures;
    [Reactive] private IFixtureLogicalGroupWithPoints _editingGroup;

    private void OnRoutingProgramChanged(IProgramViewModel? value)
    {
        this.RaisePropertyChanged(nameof(SelectedProgramFadeIn));
    }

    private void OnRoutingProgramPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
    {
        this.RaisePropertyChanged(nameof(SelectedProgramFadeIn));
    }

    /// <summary>
    /// Points every canvas-mode <see cref="DisplayRouting"/> at the canvas whose id is given as
    /// a string. Does nothing when the string is not a GUID or when no routing changes.
    /// </summary>
    private void RetargetDisplayRoutingsByName(string? sceneName)
    {
        if (_sessionStore is null) return;
        if (string.IsNullOrEmpty(sceneName)) return;
        // The loader hands the first loaded canvas's id; a string that is not a GUID is ignored.
        if (!Guid.TryParse(sceneName, out var sceneId)) return;

        var routings = _sessionStore.Current.DisplayRoutings;
        if (routings.Count == 0) return;

        var changed = false;
        var retargeted = new System.Collections.Generic.List<DisplayRouting>(routings.Count);
        foreach (var routing in routings)
        {
            // Only canvas-mode routings that point at a different canvas are rewritten; routings
            // in any other mode, and ones already on this canvas, are kept as they are.
            if (routing.Mode == RoutingMode.Active && routing.CanvasId != sceneId)
            {
                // Records are copied with the new id, so the routings in the current session state
                // are never modified in place.
                retargeted.Add(routing with { CanvasId = sceneId });
                changed = true;
            }
            else
            {
                retargeted.Add(routing);
            }
        }

        // When every routing already matches, no mutation is dispatched, so no store update or
        // downstream refresh is triggered.
        if (!changed) return;

        Services.Dispatcher.Dispatch(new RALBENOR.Mutations.Show.SetDisplayRoutings(
            new ImmutableListWithValueSemantics<DisplayRouting>(retargeted)));
    }

    /// <summary>
    /// One canvas's state as it is pushed to the page: the render canvas it belongs to, its scene
    /// name, the scene parameter values and the canvas state they were read from.
    /// </summary>
    private sealed record LedMappingUpdateData(
        string RenderCanvasId,
        string SceneName,
        IReadOnlyDictionary<string, byte> SceneParameters,
        CanvasState? State);

    private List<LedMappingUpdateData> BuildLedMappingUpdatesFromActiveCanvas()
    {
        var canvasState = GetActiveCanvasState();
        if (canvasState is null) return [];

        var renderCanvasId = (ActiveCanvas as RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel)?.RenderCanvasId ?? string.Empty;
        var (scene, sceneParams) = ResolveScene(canvasState);
        return
        [
            new LedMappingUpdateData(
                renderCanvasId,
                scene?.Name ?? string.Empty,
                sceneParams ?? new Dictionary<string, byte>(),
                canvasState)
        ];
    }

    private void ApplyLedMappingUpdatesToUi(IReadOnlyList<LedMappingUpdateData> updates)
    {
        if (updates.Count == 0) return;

        foreach (var update in updates)
        {
            if (update.State is not { } state) continue;

            if (!string.IsNullOrEmpty(update.SceneName))
            {
                var targetScene = Scenes.FirstOrDefault(s => s.Name == update.SceneName);
                if (targetScene is not null)
                {
                    // Assigning a different scene lets the scene-change handling take over; when
                    // the scene is already selected, the description or parameters are refreshed
                    // directly instead.
                    if (!ReferenceEquals(SelectedScene, targetScene))
                        SelectedScene = targetScene;
                    else if ((ActiveCanvas as RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel)?.RenderCanvasId is { } renderCanvasId
                             && _canvasManager is not null
                             && _canvasManager.GetCanvasSource(renderCanvasId) is RhiSceneContentSource rhiSourceAfterScene)
                    {
                        var scene = rhiSourceAfterScene.Scene;
                        var variation = targetScene as SceneVariation;
                        // A new description is built from the scene currently held by the render
                        // source, and the variation name is taken only when the matched scene is a
                        // SceneVariation. The loop then skips the grid and colour updates for this
                        // entry.
                        SceneDescription = new RhiSceneDescription(scene.Name, variation?.Name, SceneParameters);
                        continue;
                    }
                    else
                    {
                        // Same scene but no RHI source for the canvas: only the parameters are
                        // reloaded.
                        ReloadSceneParameters(SceneDescription);
                    }
                }
            }

            // Suppresses the grid bindings so that setting these values from canvas state is not
            // pushed back onto the canvas as a user edit. The finally block clears the flag even
            // if a setter throws.
            _suppressCanvasPropertyBinding = true;
            try
            {
                // Only a positive square size is applied; null or zero leaves the current size.
                if (state.LedSquareSize is > 0)
                    LedSquareSize = state.LedSquareSize;
                GridColumns = state.GridColumns;
                GridRows = state.GridRows;
                PreviewOpacity = state.PreviewOpacity;
            }
            finally
            {
                _suppressCanvasPropertyBinding = false;
            }

            // The stored colour mode is a number cast straight to the enum, with no range check.
            ColorMode = (PixelColorMode)state.ColorMode;
            PixelBorderColor = state.PixelBorderColor;
        }
    }

    private void RefreshLedMappingFromActiveCanvas()
    {
        var updates = BuildLedMappingUpdatesFromActiveCanvas();
        ApplyLedMappingUpdatesToUi(updates);
    }

    /// <summary>
    /// Applies scene parameter values for a specific canvas to the rendering source
    /// without recreating the source or changing the displayed scene.
    /// </summary>
    private void ApplySceneParamsForCanvas(RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvas)
    {
        if (_sessionStore is null || _canvasManager is null) return;
        var renderCanvasId = canvas.RenderCanvasId;
        if (renderCanvasId is null) return;

        var canvasState = RALBENOR.Selectors.ShowSelectors.GetCanvasById(_sessionStore.Current, canvas.Id);
        if (canvasState is null) return;

        var (_, sceneParams) = ResolveScene(canvasState);
        if (sceneParams is null || sceneParams.Count == 0) return;

        _canvasManager.ApplySceneParameters(renderCanvasId, sceneParams);
    }

    public void SelectCanvas(RALBENOR.ViewModels.Controls.LedMapping.ICanvasViewModel? canvas)
    {
        if (canvas is not RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvasVm) return;
        // Selecting the canvas that is already active does nothing, so no activation or refresh is
        // repeated.
        if (ReferenceEquals(canvas, ActiveCanvas)) return;

        // The work is posted to the UI thread because the canvas context must be active on that
        // thread before any canvas manager reads or surface access.
        global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // The canvas becomes the preview's canvas on this UI thread before
            // ApplyLedMappingUpdatesToUi touches its surface.
            if (_canvasManager is { } mgr)
            {
                mgr.SetActiveForPreview(canvasVm.RenderCanvasId);
            }
            await Task.CompletedTask;

            ApplyLedMappingUpdatesToUi(BuildLedMappingUpdatesFromActiveCanvas());
            // ActiveCanvas is assigned only after the updates are applied; the canvases' active
            // flags follow it, as ActivateCanvasAsync keeps them (the scene switch and the tab
            // bar read them).
            if (ActiveCanvas is { } previous) previous.IsActive = false;
            canvasVm.IsActive = true;
            ActiveCanvas = canvasVm;
        });
    }

    private void OnSelectedCanvasGridColumnsChanged()
    {
        if (ActiveCanvas is RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvasVm)
        {
            // Same suppression as when applying canvas state: this copies values from the canvas,
            // and they must not be written back to it.
            _suppressCanvasPropertyBinding = true;
            try
            {
                GridColumns = canvasVm.GridColumns;
                GridRows = canvasVm.GridRows;
            }
            finally
            {
                _suppressCanvasPropertyBinding = false;
            }
        }
    }

    private void OnSelectedCanvasPreviewOpacityChanged()
    {
        if (ActiveCanvas is RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvasVm)
        {
            // Uses its own flag, separate from the grid flag, so an opacity sync does not unblock
            // or block grid bindings.
            _suppressPreviewOpacityBinding = true;
            try
            {
                PreviewOpacity = canvasVm.PreviewOpacity;
            }
            finally
            {
                _suppressPreviewOpacityBinding = false;
            }
        }
    }

    private void OnSelectedCanvasPauseStateChanged()
    {
        if (ActiveCanvas is RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvasVm)
        {
            var shouldPlay = !canvasVm.IsPaused;
            UpdatePlayPause(shouldPlay);
        }
    }

    public void RenameCanvas(RALBENOR.ViewModels.Controls.LedMapping.ICanvasViewModel? canvas)
    {
        if (canvas is null) return;

        // Only one canvas can be in edit mode at a time.
        foreach (var c in Canvases)
        {
            if (!ReferenceEquals(c, canvas) && c.IsRenaming)
                c.IsRenaming = false;
        }

        canvas.EditingName = canvas.Name;
        canvas.IsRenaming = true;
    }

    public void CommitCanvasRename(RALBENOR.ViewModels.Controls.LedMapping.ICanvasViewModel? canvas)
    {
        if (canvas is not RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvasVm) return;
        if (!canvasVm.IsRenaming) return;
        // Rename mode ends before any validation, so an empty or unchanged name simply cancels the
        // edit.
        canvasVm.IsRenaming = false;

        if (_sessionStore is null) return;

        var newName = (canvasVm.EditingName ?? string.Empty).Trim();
        // The name is trimmed before comparing, and the comparison is ordinal, so a change in
        // letter case alone counts as a rename.
        if (string.IsNullOrEmpty(newName) || string.Equals(newName, canvasVm.Name, StringComparison.Ordinal))
            return;

        // Fire and forget: failures are caught and logged inside the async method, so nothing
        // reaches the caller. The rename is one undoable step that names the canvas on the page
        // and in the show (the show's mutation alone left the tab's name as it was).
        _ = RenameCanvasAsync(canvasVm, newName);
    }

    public void CancelCanvasRename(RALBENOR.ViewModels.Controls.LedMapping.ICanvasViewModel? canvas)
    {
        if (canvas is RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvasVm)
            canvasVm.IsRenaming = false;
    }

    private async Task MutateLedMappingCanvasAndRenderAsync(
        RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvasVm,
        string newName)
    {
        if (_sessionStore is null) return;
        var canvasId = canvasVm.Id;

        try
        {
            Services.Dispatcher.Dispatch(new RALBENOR.Mutations.Show.RenameCanvas(canvasId, newName));
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[LedMappingPageViewModel] SetLedMappingCanvasName failed: {ex}");
        }
    }

    public void NextCanvas()
    {
        // Cycling needs at least two canvases and an active one.
        if (Canvases.Count <= 1 || ActiveCanvas is null) return;
        var currentIndex = Canvases.IndexOf(ActiveCanvas);
        // Wraps forward; with three canvases, index 2 goes to 0.
        var nextIndex = (currentIndex + 1) % Canvases.Count;
        SelectCanvas(Canvases[nextIndex]);
    }

    public void PreviousCanvas()
    {
        if (Canvases.Count <= 1 || ActiveCanvas is null) return;
        var currentIndex = Canvases.IndexOf(ActiveCanvas);
        // Adding the count keeps the value non-negative before the modulo; with three canvases,
        // index 0 goes to (0 - 1 + 3) % 3 = 2.
        var prevIndex = (currentIndex - 1 + Canvases.Count) % Canvases.Count;
        SelectCanvas(Canvases[prevIndex]);
    }

    /// <summary>
    /// Fires the close mutation for the currently-active LED mapping canvas.
    /// </summary>
    public async Task CloseCurrentCanvasAsync()
    {
        if (ActiveCanvas is not RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvasVm) return;
        var canvasId = canvasVm.Id;
        Debug.WriteLine($"[LedMappingCanvas] CloseCurrentCanvasAsync: id={canvasId}, isPlaying={IsPlaying}, canvases={Canvases.Count}");

        Services.Dispatcher.Dispatch(new RALBENOR.Mutations.Show.RemoveCanvas(canvasId));
        await Task.CompletedTask;

        // Checked after the awaited removal, so it reflects the list once the mutation has run.
        if (Canvases.Count == 0)
            CloseLedMappingTip = false;
    }

    /// <summary>
    /// Compares a canvas view model's selected scene against the domain canvas state by
    /// <see cref="RALBENOR.Data.Models.LedMapping.ISceneDescription.Name"/> (not identity).
    /// </summary>
    private bool SceneMatchesDomainState(
        RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel? canvasVm,
        RALBENOR.Data.Models.State.CanvasState domainState)
    {
        var vmScene = canvasVm?.SelectedScene;
        if (vmScene is not null)
        {
            // Scenes are matched by name against the page's scene list. The result is false when
            // either side has no scene.
            var domainScene = domainState.SceneIn(Scenes);
            if (domainScene is not null)
                return string.Equals(vmScene.Name, domainScene.Name, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Populate the LED mapping canvases from a saved state list.
    /// </summary>
    public Task LoadCanvasesFromStateAsync(IEnumerable<RALBENOR.Data.Models.State.CanvasState> canvasStates)
        => LoadCanvasesFromStateInternalAsync(canvasStates, clear: true);

    private async Task LoadCanvasesFromStateInternalAsync(IEnumerable<RALBENOR.Data.Models.State.CanvasState> canvasStates, bool clear)
    {
        if (_sessionStore is null || _canvasManager is null) return;

        try
        {
            // This copy is used only for the log lines below.
            var list = canvasStates?.ToList() ?? [];
            foreach (var s in list)
            {
                Debug.WriteLine($"[LedMappingPageVM] load-from-state canvas id={s.Id} scene={s.SelectedContentName} gridCols={s.GridColumns} gridRows={s.GridRows}");
            }

            await ApplyCanvasLoadAsync(canvasStates, clear);

            Debug.WriteLine($"[LedMappingPageVM] AFTER apply: Canvases count={Canvases.Count}, ActiveCanvas id={(ActiveCanvas as RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel)?.Id.ToString() ?? "null"}");
            foreach (var c in Canvases)
            {
                string scene = (c as RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel)?.SelectedContentName ?? "null";
                Debug.WriteLine($"[LedMappingPageVM]   canvas id={(c as RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel)?.Id.ToString() ?? "null"} scene={scene}");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[LedMappingPageViewModel] OnSessionStoreChanged failed: {ex}");
        }
        finally
        {
            // A session save is requested whether or not the load succeeded.
            SaveCanvasesToCurrentProgram();
        }
    }

    /// <summary>
    /// Merges the loaded canvas states against the already-exposed <see cref="Canvases"/> list,
    /// updating matched canvases in place and adding canvases that have no match. When
    /// <paramref name="clear"/> is true, canvases no longer in the incoming state are removed
    /// first, and the defaults are seeded if none remain.
    /// </summary>
    private async Task ApplyCanvasLoadAsync(
        IEnumerable<RALBENOR.Data.Models.State.CanvasState>? canvasStates,
        bool clear)
    {
        if (_sessionStore is null || _canvasManager is null) return;

        var states = canvasStates?.ToList() ?? [];
        Debug.WriteLine($"[LedMappingPageVM] ApplyCanvasLoad: incoming id='{_sessionStore.Current.ActiveCanvases.FirstOrDefault()?.Id}' scene='{_sessionStore.Current.ActiveCanvases.FirstOrDefault()?.SelectedContentName}' grid={_sessionStore.Current.ActiveCanvases.FirstOrDefault()?.GridColumns}x{_sessionStore.Current.ActiveCanvases.FirstOrDefault()?.GridRows}");

        // Canvases with an empty id are excluded from the match set, so when clearing, such states
        // never keep an existing canvas alive.
        var incomingIds = new HashSet<Guid>(states.Where(s => s.Id != Guid.Empty).Select(s => s.Id));

        if (clear)
        {
            // Remove every existing canvas whose id is NOT in the incoming set. Iterate by index
            // so it doesn't depend on object reference equality with the VM wrapping a row.
            var removeIndex = 0;
            while (removeIndex < Canvases.Count)
            {
                if (Canvases[removeIndex] is RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel vm
                    && !incomingIds.Contains(vm.Id))
                {
                    try
                    {
                        // A failed remove is logged; the canvas still leaves the page's list
                        // below, so the loop never checks it again.
                        Services.Dispatcher.Dispatch(new RALBENOR.Mutations.Show.RemoveCanvas(vm.Id));
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"[LedMappingPageVM] ApplyCanvasLoad: remove canvasId={vm.Id} dispatch failed: {ex}");
                    }
                    // The canvas leaves the list with its render canvas (the store does not hold
                    // the page's list). The load runs inside the bank's program switch, which
                    // awaits it: the render canvas goes after the render work queued before it
                    // (its own creation among it), not awaited here, so a switch never waits on
                    // the render loop's frames.
                    if (_renderingController != null && vm.RenderCanvasId != null)
                        _canvasRenderingWork = RemoveCanvasRenderingAfterAsync(_canvasRenderingWork, vm);
                    await RemoveCanvasInternal(vm);
                    // Do not advance removeIndex: after removal the next canvas shifts into this index.
                    continue;
                }

                removeIndex++;
            }

            // Seed the defaults so the UI never renders zero canvases for an empty incoming
            // state. Awaited before any adds below so they cannot race the initial seed.
            var canvasesAfterRemoval = _sessionStore.Current.ActiveCanvases;
            // Checks the store, not Canvases, to decide whether the defaults are needed.
            if (canvasesAfterRemoval.Count == 0)
            {
                try
                {
                    await AddCanvasAsync();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[LedMappingPageVM] EnsureDefaultCanvases from empty state failed: {ex}");
                }
            }
        }

        // With no incoming states the method returns before selecting a canvas or closing the tip.
        if (states.Count == 0)
            return;

        Trace.WriteLine("[LedMappingCanvas] Applying saved/pending canvas states");

        // Apply per-row in incoming order: update existing canvases in place, or dispatch an
        // add for new canvases.
        RetargetDisplayRoutingsByName(states[0].Id.ToString());
        uint nextCanvasNumber = 1;

        foreach (var state in states)
        {
            var existingVm = FindCanvasViewModelForState(state);
            if (existingVm is not null)
            {
                ApplyStateToCanvasViewModel(existingVm, state);
                // The active canvas shows the loaded scene and knobs again (a revert keeps the canvas).
                if (ReferenceEquals(existingVm, ActiveCanvas))
                    RefreshLedMappingFromActiveCanvas();
                continue;
            }

            // Names follow the current count; with two canvases shown, the new one defaults to
            // "Canvas 3".
            nextCanvasNumber = (uint)Canvases.Count + 1;
            RALBENOR.Mutations.Show.AddCanvas addTarget;
            var defaultName = string.IsNullOrEmpty(state.Name) ? $"Canvas {nextCanvasNumber}" : state.Name;
            if (state.Id != Guid.Empty)
            {
                addTarget = new RALBENOR.Mutations.Show.AddCanvas(state with { Name = defaultName });
            }
            else
            {
                // State has no persisted Id; a new one is minted here.
                addTarget = new RALBENOR.Mutations.Show.AddCanvas(state with { Id = Guid.NewGuid(), Name = defaultName });
            }

            // A canvas the store already holds (the program's own canvases, on a program switch)
            // is not added to it again.
            if (!_sessionStore.Current.ActiveCanvases.Any(s => s.Id == addTarget.State.Id))
                Services.Dispatcher.Dispatch(addTarget);

            // The canvas gets its view model at once, and its render canvas with its scene once
            // the render loop has made it (not awaited, as for the removals above).
            _canvasRenderingWork = Task.WhenAll(_canvasRenderingWork,
                AddCanvasAsync(new RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel(addTarget.State, _sessionStore, Services.Dispatcher), state.SceneIn(Scenes)));

            // Looked up again after the add completes. If no view model matches yet, the saved
            // state is not applied to it.
            var addedVm = FindCanvasViewModelForState(addTarget.State);
            if (addedVm is not null)
                ApplyStateToCanvasViewModel(addedVm, state);
        }

        // Single set of global side effects, regardless of add/update mix.
        if (ActiveCanvas is null && Canvases.Count > 0)
            SelectCanvas(Canvases[0]);

        CloseLedMappingTip = false;
    }

    /// <summary>
    /// The render canvases' creations and removals the canvas loads started, in order.
    /// </summary>
    private Task _canvasRenderingWork = Task.CompletedTask;

    private async Task RemoveCanvasRenderingAfterAsync(Task before, RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvas)
    {
        try
        {
            await before;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[LedMappingPageVM] ApplyCanvasLoad: render work before removing canvasId={canvas.Id} failed: {ex}");
        }
        await RemoveCanvasRenderingAsync(canvas);
    }

    /// <summary>
    /// Snapshot the current canvas list (and per-canvas playback elapsed) for persistence.
    /// </summary>
    public IEnumerable<RALBENOR.Data.Models.State.CanvasState> SaveCanvasesToState()
    {
        if (_sessionStore is null)
            return [];

        var domainCanvases = _sessionStore.Current.ActiveCanvases;
        var viewModels = Canvases.OfType<RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel>().ToList();
        var result = new List<RALBENOR.Data.Models.State.CanvasState>();

        foreach (var domainState in domainCanvases)
        {
            // Domain state drives the output, so a view model with no domain row is never saved. A
            // domain row with no view model keeps its stored elapsed time.
            var vm = viewModels.FirstOrDefault(v => v.Id == domainState.Id);

            // Capture live playback elapsed for persistence
            double elapsedSeconds = domainState.ContentElapsedTime;
            // Live elapsed time replaces the stored value only when the canvas has a render id and
            // a manager exists.
            if (vm is not null && _canvasManager is not null && vm.RenderCanvasId is not null)
            {
                elapsedSeconds = _canvasManager.GetCanvasContentElapsedTime(vm.RenderCanvasId);
            }

            // A copy of the domain record with only the elapsed time changed, so the store itself
            // is not modified.
            var data = domainState with
            {
                ContentElapsedTime = elapsedSeconds,
            };
            result.Add(data);
        }

        return result;
    }

    /// <summary>
    /// Analytics emission for the LED Mapping page.
    /// </summary>
    private void ReportLedMappingEvent(RalvoVo.Contracts.Analytics.AnalyticsEventDef def, string group, Dictionary<string, object?>? extra = null)
    {
        try
        {
            var dict = new Dictionary<string, object?>
            {
                ["page"] = "ledmapping",
                ["group"] = group,
            };
            // Extra entries are written last, so they can override "page" and "group".
            if (extra is not null) foreach (var kv in extra) dict[kv.Key] = kv.Value;
            // The analytics service is resolved on each call; a resolution failure is caught below
            // like any tracking error.
            App.Services.GetRequiredService<RALBENOR.Services.IAnalyticsService>()
                .Track(def, dict);
        }
        catch { /* analytics must never throw into UI paths */ }
    }
}
