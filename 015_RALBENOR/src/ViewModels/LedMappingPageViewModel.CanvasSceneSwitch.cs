/*
 * Switches the scene shown on the active canvas. It finds the active canvas and stops if there is
 * no render canvas id, or if the session store doesn't list the canvas as active. When the same
 * scene object is reselected and the routed RHI source already runs a scene of that type, it only
 * refreshes SceneDescription. Otherwise a null scene pauses and detaches the canvas source, and
 * any other scene gets a source from the factory, routed before SceneDescription is rebuilt.
 */
namespace RALBENOR.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Sources.Rhi;
using RALBENOR.ViewModels.Controls.LedMapping;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel,
    RALBENOR.Utils.LedMapping.IAddStripAssistant,
    RALBENOR.ViewModels.Show.IGroupMultiSelectActions,
    RALBENOR.Data.Services.IShowSessionParticipant
{
    public sealed record PreviewResolutionOption(string Label, int Width, int Height);

    private async void SwitchCanvasSceneAsync(ISceneDescription? sceneDescription)
    {
        if (_contentSourceFactory is null || _canvasSourceService is null)
            return;

        var canvasViewModel = Canvases.FirstOrDefault(canvas => canvas.IsActive);
        var renderCanvasId = (canvasViewModel as CanvasViewModel)?.RenderCanvasId;
        if (renderCanvasId is null)
            return;

        var canvasId = (canvasViewModel as CanvasViewModel)?.Id;
        // Without a session store or a canvas Id this check is skipped, so only a known inactive
        // canvas is ignored.
        if (canvasId.HasValue &&
            _showSessionStore is not null &&
            !_showSessionStore.Current.ActiveCanvases.Any(state => state.Id == canvasId.Value))
        {
            return;
        }

        var routedRhiSource = _canvasSourceService.GetCanvasSource(renderCanvasId) as RhiSceneContentSource;
        var canvasViewModelConcrete = canvasViewModel as CanvasViewModel;
        // Set before the early returns below, so it records the canvas even when the switch goes
        // no further.
        _lastLoadedRhiCanvasId = canvasViewModelConcrete?.Id;

        if (canvasViewModelConcrete is not null &&
            ReferenceEquals(canvasViewModelConcrete.SelectedScene, sceneDescription) &&
            sceneDescription is not null &&
            routedRhiSource is not null)
        {
            // Ordinal match between the running scene's name and the SceneType enum text;
            // reselecting a variation of the running type keeps the live source.
            if (string.Equals(routedRhiSource.Scene.Name, sceneDescription.SceneType.ToString(), StringComparison.Ordinal))
            {
                SceneDescription = new RhiSceneDescription(
                    routedRhiSource.Scene.Name,
                    (sceneDescription as SceneVariation)?.Name,
                    SceneParameters);
                return;
            }
        }

        // A null scene leaves the canvas's previous SelectedScene in place.
        if (canvasViewModel is not null && sceneDescription is not null)
            canvasViewModel.SelectedScene = sceneDescription;

        if (sceneDescription is null)
        {
            SceneDescription = null;
            // Playback is paused before the source is cleared, and the clear is not awaited.
            _canvasSourceService.SetCanvasPlaybackMode(renderCanvasId, PlaybackMode.ManualPause);
            _ = _canvasSourceService.SetCanvasSourceAsync(renderCanvasId, null);
            UpdatePlayPause(false);
            return;
        }

        try
        {
            IContentSource contentSource = _contentSourceFactory.CreateContentSource(sceneDescription);

            await _canvasSourceService.SetCanvasSourceAsync(renderCanvasId, contentSource);
            if (contentSource is RhiSceneContentSource rhiScene)
            {
                SceneDescription = new RhiSceneDescription(
                    rhiScene.Scene.Name,
                    (sceneDescription as SceneVariation)?.Name,
                    SceneParameters);
            }
            else
            {
                SceneDescription = null;
            }
        }
        catch (Exception ex)
        {
            // On failure SelectedScene has already changed while SceneDescription keeps its
            // earlier value.
            UiLogger.LogException(ex);
            UiLogger.LogInfo($"Canvas scene change failed: {ex.Message}");
        }
    }
}
