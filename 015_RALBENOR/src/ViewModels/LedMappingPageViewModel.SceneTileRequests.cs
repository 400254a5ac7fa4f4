using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using RalvoVo.Contracts.Analytics;
using RALBENOR.Data;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Decoders.Video;
using RALBENOR.Services;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using SkiaSharp;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, Utils.LedMapping.IAddStripAssistant, IGroupMultiSelectActions, IShowSessionParticipant
{
    private async void OnUpdateSceneThumbnail(ISceneTileViewModel sceneTile)
    {
        try
        {
            var scene = sceneTile.SceneDescription;
            UiLogger.LogInfo($"Starting thumbnail capture for scene: {scene.Name}");

            // The event is recorded before the capture starts, so it is logged even when the
            // capture later times out or throws.
            ReportLedMappingEvent(AnalyticsEvents.SceneThumbnailCaptured, "scene_selection");

            // Ensure the scene is actually rendered in the preview by triggering a scene switch
            if (SelectedScene != scene)
            {
                SelectedScene = scene;
                // The 200 ms wait runs on Services.Clock, not on wall time. Without it the capture
                // below can return a frame of the previously selected scene.
                await Task.Delay(TimeSpan.FromMilliseconds(200), Services.Clock); // Give scene time to load and render
            }
            
            WriteableBitmap? thumbnail = await (_multiCanvasRenderService?.PreviewOutput?.CaptureCurrentFrameAsync() ?? Task.FromResult<WriteableBitmap?>(null));
            
            if (thumbnail != null)
            {
                sceneTile.UpdateThumbnail(thumbnail);
                sceneTile.SetHasCustomThumbnail(true);

                UiLogger.LogInfo($"✓ Thumbnail captured for scene: {scene.Name} (saving in background)");

                // The tile already shows the new thumbnail and is flagged as custom before this
                // call. Saving is not awaited, so it proceeds in the background.
                _ = _thumbnailStorageService.SaveThumbnailAsync(scene, thumbnail);
            }
            else
            {
                // A null frame is treated as a timeout. The tile keeps its previous thumbnail and
                // custom flag.
                UiLogger.LogInfo("Preview capture timed out - preview may be paused or detached");
            }
        }
        catch (Exception ex)
        {
            // This runs on an `async void` path; an escaping exception would
            // surface as an unhandled error for a thumbnail failure.
            UiLogger.LogException(ex);
            UiLogger.LogInfo($"✗ Exception during thumbnail capture for scene: {sceneTile.SceneDescription.Name}");
        }
    }

    private async void OnAddVideoSceneRequested()
    {
        // The files are chosen in the import dialog.
        await ImportVideoScenesAsync(CancellationToken.None);
    }

    private async void OnUpdateVideoThumbnail(ISceneTileViewModel sceneTile)
    {
        if (sceneTile.SceneDescription is VideoSceneDescription video)
            await QueueVideoThumbnailAsync(video, sceneTile);
    }

    /// <summary>
    /// "Locate File..." handler. Re-points a video scene at a chosen file
    /// in place. Exact same scene, so selection, fixture mapping and
    /// playback timeline all survive — only FilePath changes.
    /// </summary>
    private async void OnRelinkVideoFile(ISceneTileViewModel sceneTile)
    {
        // Only video scenes have a file path to relink. Other scene kinds are ignored without a
        // message.
        if (sceneTile.SceneDescription is not VideoSceneDescription video)
            return;

        try
        {
            UiLogger.LogInfo($"Relinking video file for scene: {video.Name}");

            var title = string.Format(
                CultureInfo.CurrentCulture,
                FindLocalizedStringOrReturnTheKey("LedLocateVideoFileTitle"),
                video.Name);

            // The scene mutation, the tile refresh (which the tile's menu follows) and the
            // SelectedScene reassignment below run back on the UI thread.
            var files = await _dialogManager.ShowBrowseFilesDialogAsync(
                title,
                _videoFileExtensions,
                CancellationToken.None)
                .ConfigureAwait(true);

            if (files is null || files.Count == 0)
                return; // cancelled

            // Only the first selected file is used when several are returned.
            var chosen = files[0];

            // Reject a still-missing target — relinking to another missing file is pointless.
            if (!File.Exists(chosen))
            {
                await _dialogManager.ShowNotificationAsync(
                    FindLocalizedStringOrReturnTheKey("LedFileNotFoundTitle"),
                    FindLocalizedStringOrReturnTheKey("LedFileNotFoundMessage"),
                    CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // VideoValidator (016) is out of the build: its decoder probe waits on a load timeout
            // the tree does not hold. As on every system but macOS, decode errors surface at load.

            // Mutate in place — no remove/re-add, so scene id and all refs are preserved.
            video.UpdateFilePath(chosen);
            // The tile's missing flag is recalculated now so the new path clears the missing
            // indicator straight away.
            sceneTile.RefreshFileMissingState();

            // Fresh thumbnail for the new file.
            _ = QueueVideoThumbnailAsync(video, sceneTile);

            // The new path is saved before the preview is refreshed.
            SaveVideoScenes();

            if (SelectedScene == video)
            {
                SelectedScene = null;
                // Setting SelectedScene to null first forces a change notification, since
                // assigning the same instance may raise nothing. Re-selecting the relinked scene
                // is what makes the preview reload from the new FilePath.
                SelectedScene = video;
            }

            UiLogger.LogInfo($"✓ Successfully relinked video file for scene: {video.Name} -> {chosen}");
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
            UiLogger.LogInfo($"✗ Exception during video relink for scene: {sceneTile.SceneDescription.Name}");
        }
    }

    private async void OnRestoreDefaultThumbnail(ISceneTileViewModel sceneTile)
    {
        try
        {
            var scene = sceneTile.SceneDescription;
            UiLogger.LogInfo($"Restoring default thumbnail for scene: {scene.Name}");
            
            // The result reports whether a custom thumbnail existed and was removed. When it is
            // false, the tile and its flag are left alone.
            var deleted = await _thumbnailStorageService.RestoreDefaultThumbnailAsync(scene);
            
            if (deleted)
            {
                UiLogger.LogInfo($"Custom thumbnail deleted for scene: {scene.Name}");
                // The thumbnail is loaded again after the delete so that the default one is picked
                // up.
                var defaultThumbnail = await _thumbnailStorageService.LoadThumbnailAsync(scene);
                sceneTile.UpdateThumbnail(defaultThumbnail);
                sceneTile.SetHasCustomThumbnail(false);
                UiLogger.LogInfo($"✓ Successfully restored default thumbnail for scene: {scene.Name}");
            }
            else
            {
                UiLogger.LogInfo($"No custom thumbnail to restore for scene: {scene.Name}");
            }
        }
        catch (Exception ex)
        {
            // Same async-void sink as OnUpdateSceneThumbnail.
            UiLogger.LogException(ex);
            UiLogger.LogInfo($"✗ Exception during thumbnail restore for scene: {sceneTile.SceneDescription.Name}");
        }
    }

    private async void OnRefreshVideoScenesRequested()
    {
        await RefreshVideoScenesAsync();
    }

    private async void OnSceneTileApplyRequested(ISceneTileViewModel sceneTile)
    {
        // An unavailable video scene has no file to play, so re-engaging it
        // must not switch the preview. Tell the user instead and leave the
        // current preview untouched.
        if (sceneTile.SceneDescription is VideoSceneDescription { IsFileMissing: true } video)
        {
            // This path has no try/catch. A throwing notification escapes this async void handler
            // unhandled, unlike the handlers above.
            await _dialogManager.ShowNotificationAsync(
                FindLocalizedStringOrReturnTheKey("LedVideoMissingTitle"),
                string.Format(
                    CultureInfo.CurrentCulture,
                    FindLocalizedStringOrReturnTheKey("LedVideoMissingMessage"),
                    video.Name),
                CancellationToken.None)
                .ConfigureAwait(false);
            return;
        }

        // The other selections are cleared before SelectedScene changes. Tracking runs only after
        // the preview switch, so a missing-file rejection is never recorded as an applied scene.
        ClearAllSelection();
        SelectedScene = sceneTile.SceneDescription;
        // The active canvas's scene goes into the show, which the program's load reads back. The knobs
        // shown are still the previous scene's: the scene's own go to the show once they are built.
        PropagateCanvasToStore(withKnobs: false);

        // Track which scene engagements the user actually produces — scene_kind and
        // view_mode only; never the scene's name/path.
        string kind = sceneTile.SceneDescription switch
        {
            DefaultSceneDescription => "default",
            SceneVariation => "variation",
            VideoSceneDescription => "video",
            _ => "unknown"
        };
        ReportLedMappingEvent(AnalyticsEvents.SceneApplied, "scene_selection", new Dictionary<string, object?>
        {
            ["scene_kind"] = kind,
            ["scene_id"] = sceneTile.SceneDescription?.SceneType.ToString() ?? "unknown",
            ["view_mode"] = IsSceneListViewMode ? "list" : "tile"
        });
    }
}
