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
        if (!HasSelectedPixels)
            return;

        // The new value is computed once from the current state, so every selected pixel receives
        // the same lock value.
        var locked = !IsSelectedPointsLocked;
        var pixels = SelectedPixelRefs();
        await ExecuteActiveCanvasBundleAsync(canvasId => LedMappingEditBundle.Lock(canvasId, pixels, locked));

        ReportLedMappingEvent(AnalyticsEvents.PixelLockToggled, "canvas_toolbar", new Dictionary<string, object>
        {
            ["enabled"] = locked,
        });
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
        if (!HasSelectedPixels)
            return;

        var mapped = !IsSelectedPointsMapped;
        var pixels = SelectedPixelRefs();
        await ExecuteActiveCanvasBundleAsync(canvasId => LedMappingEditBundle.Map(canvasId, pixels, mapped));
    }

    private async Task AddCanvasAsync(CanvasViewModel canvas, ISceneDescription sceneDescription)
    {
        // The canvas is added to the collection before initialization, so it is visible even if
        // initialization fails to assign a render id.
        Canvases.Add(canvas);
        // The canvas gets its render canvas (its own id unless the renderer already uses it) with
        // the scene as its first source. A canvas the canvas commands built already has its render
        // canvas.
        if (_renderingController != null && !(canvas.RenderCanvasId is { } renderCanvasId && _renderingController.IsCanvasIdInUse(renderCanvasId)))
        {
            var canvasIdString = canvas.Id.ToString();
            canvas.RenderCanvasId = _renderingController.IsCanvasIdInUse(canvasIdString) ? Guid.NewGuid().ToString() : canvasIdString;
            await _renderingController.CreateCanvasRenderingAsync(canvas.RenderCanvasId, canvas.Name, canvas.Id,
                CreateRenderConfiguration(), _ledHighlightService, CreateContentSource(sceneDescription)).ConfigureAwait(true);
        }
        else if (_renderingController != null && sceneDescription != null && _renderingController.GetCanvasSource(canvas.RenderCanvasId) is null)
        {
            // A render canvas restored without content (a removal's undo) gets the scene's.
            await _renderingController.SetCanvasSourceAsync(canvas.RenderCanvasId, CreateContentSource(sceneDescription)).ConfigureAwait(true);
        }
        canvas.SelectedScene = sceneDescription;

        // Playback is forced on only when initialization assigned a render id.
        if (_renderingController != null && canvas.RenderCanvasId != null)
        {
            _renderingController.SetCanvasPlaybackMode(canvas.RenderCanvasId, RALBENOR.Rendering.Models.PlaybackMode.ManualPlay);
            UpdatePlayPause(true);
        }
        // A scene applied to the active canvas before its render canvas was made found no source
        // to take its knobs from; they are taken now.
        if (canvas.IsActive)
            ReloadSceneParameters(SceneDescription);

        this.RaisePropertyChanged(nameof(CanAddCanvas));
        this.RaisePropertyChanged(nameof(CanRemoveCanvas));
        UiLogger?.LogInfo($"Added canvas '{canvas.Name}' (ID: {canvas.Id})");
    }
}
