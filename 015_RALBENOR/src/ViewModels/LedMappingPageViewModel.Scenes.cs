using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Commands.Specific;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Mutations.Show;
using RALBENOR.Models.LedMapping;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel
{
    private async Task ReselectSelectedSceneTileAsync(CancellationToken token)
    {
        var selected = SelectedScene;
        if (selected is null)
            return;

        // Scene and variation tiles share one list; the first tile bound to the selected
        // description is activated.
        var tile = _sceneTiles.FirstOrDefault(t => t.SceneDescription == selected);
        if (tile is null)
            return;

        OnSceneTileApplyRequested(tile);
        await Task.CompletedTask;
    }

    private async Task DeleteSceneAsync(ISceneTileViewModel tile, CancellationToken token)
    {
        var description = tile.SceneDescription;
        // Only variations and video scenes can be deleted. Any other description is ignored.
        if (description is not SceneVariation && description is not VideoSceneDescription)
            return;

        // Selection is compared by name and captured before the delete runs, because the command
        // may remove the selected scene.
        var wasSelected = SelectedScene?.Name == description.Name;
        var command = CreateDeleteSceneCommand(tile);
        await _commandOrchestrator.ExecuteAsync(command, token);

        if (wasSelected)
            SelectedScene = _scenes.FirstOrDefault();

        var sceneKind = description is VideoSceneDescription ? "video" : "variation";
        ReportLedMappingEvent(AnalyticsEvents.SceneDeleted, "scene_selection",
            new Dictionary<string, object> { ["scene_kind"] = sceneKind });
    }

    private async Task QueueVideoThumbnailAsync(VideoSceneDescription video, ISceneTileViewModel tile)
    {
        try
        {
            // The stored or default thumbnail is loaded. A failure is logged as info and never reaches
            // the caller.
            var thumbnail = await _thumbnailStorageService.LoadThumbnailAsync(video).ConfigureAwait(false);
            await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => tile.UpdateThumbnail(thumbnail));
        }
        catch (Exception ex)
        {
            UiLogger.LogInfo($"[VIDEO-THUMBNAIL] Failed to extract thumbnail for '{video.Name}': {ex.Message}");
        }
    }

    /// <summary>
    /// Async void: an exception thrown here is not observed by any caller.
    /// </summary>
    private async void OnSceneKnobEditCompleted(SceneKnobViewModel knob)
    {
        PendingKnobEdit pendingEdit;
        // Removing the pending entry under the lock means only one completion handles a given
        // edit. A second call returns early.
        lock (_pendingKnobEditsLock)
        {
            if (!_pendingKnobEdits.TryGetValue(knob, out pendingEdit))
                return;
            _pendingKnobEdits.Remove(knob);
        }

        var oldValue = pendingEdit.StartValue;
        var newValue = knob.Value;
        // The pending edit is disposed before the command runs, even when no command is created.
        pendingEdit.Dispose();

        // An unchanged value, or active suppression such as replaying undo or redo, records no
        // command. The dirty state is still refreshed.
        if (!_commandOrchestrator.ShouldSuppressCommandCreation && !Equals(oldValue, newValue))
        {
            var command = new SceneParameterChangeCommand(knob, knob.Name.Translation, oldValue, newValue, ApplyKnobValue);
            await _commandOrchestrator.ExecuteAsync(command, default);
        }

        RefreshSceneDirtyState();
    }

    /// <summary>
    /// A knob edit, or its undo or redo, lands on the knob of that name the page shows now and in
    /// the show at once: every change of the command history rebuilds the knobs from the show, so
    /// the show has to hold the value first (the edit's knob may be one a rebuild has replaced).
    /// </summary>
    private void ApplyKnobValue(SceneKnobViewModel knob, object? value)
    {
        var shown = sceneKnobs.FirstOrDefault(k => k?.Knob.Name == knob.Knob.Name) ?? knob;
        shown.Value = value;
        PropagateSelectedCanvasToStore();
    }
}
