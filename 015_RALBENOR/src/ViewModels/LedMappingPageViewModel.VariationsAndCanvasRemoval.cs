/*
 * Renames and saves scene variations, keeps their stored thumbnails in step, removes canvases, and
 * runs the license time limit for LED mapping. A rename checks the new name against every scene,
 * renames the entry in SceneVariationManager, moves the stored thumbnail and saves. It then swaps
 * the old scene and tile for new ones at the same positions. Saving a variation picks the first
 * free numbered name, stores the knob values, captures a preview frame as its thumbnail and adds
 * it to the scene list. Canvas removal goes through the command manager, with RemoveCanvasInternal
 * and AddCanvasAsync passed to the command as callbacks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Reactive;
using Avalonia.Threading;
using RALBENOR.Commands;
using RALBENOR.Commands.Canvas;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.Avalonia.Models;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Models;
using RALBENOR.PluginInstall;
using RALBENOR.Rendering;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Services;
using RALBENOR.Rendering.Utils;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;

namespace RALBENOR.ViewModels
{
    public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, Utils.LedMapping.IAddStripAssistant, IGroupMultiSelectActions, Data.Services.IShowSessionParticipant
    {
        private async Task<bool> RenameSceneVariationAsync(string newName, RALBENOR.Avalonia.Models.LedMapping.SceneVariation variation)
        {
            // Renaming to the current name counts as success and leaves storage, thumbnails and
            // tiles untouched.
            if (newName == variation.Name)
                return true;

            var existingScene = _scenes.FirstOrDefault(s => s.Name == newName);
            // Any other scene with that name blocks the rename, a sibling variation too: the stored
            // variation and the thumbnail under that name would be overwritten.
            if (existingScene != null)
            {
                await _dialogManager.ShowNotificationAsync(
                    FindLocalizedStringOrReturnTheKey("LedRenameFailedTitle"),
                    string.Format(System.Globalization.CultureInfo.CurrentCulture, FindLocalizedStringOrReturnTheKey("LedRenameDuplicateMessage"), newName),
                    CancellationToken.None).ConfigureAwait(true);
                return false;
            }

            SceneVariationManager.RenameVariation(variation.BaseScene, variation.Name, newName);
            // The renamed entry is looked up again by its new name across all variations. If none
            // matches, FirstOrDefault returns a default tuple whose variationName is null, which
            // is treated as a failed rename.
            var renamed = SceneVariationManager.GetAllVariations()
                .FirstOrDefault(v => v.variationName == newName);
            if (renamed.variationName == null)
            {
                await _dialogManager.ShowNotificationAsync(
                    FindLocalizedStringOrReturnTheKey("LedRenameFailedTitle"),
                    FindLocalizedStringOrReturnTheKey("LedRenameVariationFailedMessage"),
                    CancellationToken.None).ConfigureAwait(true);
                return false;
            }

            // A new SceneVariation object replaces the old one. The old description is rebuilt
            // from the previous base scene and name so the thumbnail stored under the old name
            // moves to the new one.
            var renamedDescription = new RALBENOR.Avalonia.Models.LedMapping.SceneVariation(renamed.sceneType, renamed.variationName);
            var oldDescription = new RALBENOR.Avalonia.Models.LedMapping.SceneVariation(variation.BaseScene, variation.Name);
            await _thumbnailStorageService.RenameThumbnailAsync(oldDescription, renamedDescription).ConfigureAwait(true);

            SaveSceneVariations();
            // Selection, tile index and scene index are read before anything is removed, so the
            // replacements go back where they were. For example, a variation at scene index 3 is
            // removed and the renamed one is inserted at 3. An index of -1 means not found, and
            // the item is appended.
            var wasSelected = ReferenceEquals(SelectedScene, variation);
            var sceneTileViewModel = _sceneTiles.FirstOrDefault(t => ReferenceEquals(t.SceneDescription, variation));
            var tileIndex = sceneTileViewModel != null ? _sceneTiles.IndexOf(sceneTileViewModel) : -1;
            var sceneIndex = _scenes.IndexOf(variation);

            _scenes.Remove(variation);
            if (sceneTileViewModel != null)
            {
                _sceneTiles.Remove(sceneTileViewModel);
                // Events are detached before Dispose so the discarded tile raises nothing more
                // into this page.
                DetachTileEvents(sceneTileViewModel);
                sceneTileViewModel.Dispose();
            }
            if (sceneIndex >= 0)
            {
                _scenes.Insert(sceneIndex, renamedDescription);
            }
            else
            {
                _scenes.Add(renamedDescription);
            }
            var recreatedTileVm = NewSceneTileViewModel(CreateVariationTileViewModel(renamedDescription, null));
            if (tileIndex >= 0)
            {
                _sceneTiles.Insert(tileIndex, recreatedTileVm);
            }
            else
            {
                _sceneTiles.Add(recreatedTileVm);
            }
            // Selection is restored through the new tile's IsSelected only when the old object was
            // the selected scene.
            if (wasSelected)
                recreatedTileVm.IsSelected = true;
            return true;
        }
        /// <summary>
        /// Saves the bitmap and then reloads it from storage, so the tile shows the stored image
        /// rather than the raw bitmap. A failed save is logged and the tile keeps its old
        /// thumbnail. Exceptions are logged and not rethrown.
        /// </summary>
        private async Task PersistTileThumbnailIfPresentAsync(ISceneTileViewModel sceneTileViewModel, RALBENOR.Data.Models.LedMapping.ISceneDescription description, WriteableBitmap bitmap)
        {
            try
            {
                var saved = await _thumbnailStorageService.SaveThumbnailAsync(description, bitmap).ConfigureAwait(true);
                if (!saved)
                {
                    UiLogger.LogInfo($"? Failed to save thumbnail for scene: {description.Name}");
                    return;
                }
                var thumbnail = await _thumbnailStorageService.LoadThumbnailAsync(description).ConfigureAwait(true);
                if (thumbnail != null)
                {
                    // UpdateThumbnail is marshalled to the UI thread.
                    await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => sceneTileViewModel.UpdateThumbnail(thumbnail));
                }
            }
            catch (Exception ex)
            {
                UiLogger.LogException(ex);
                UiLogger.LogInfo($"? Exception persisting thumbnail for scene: {description.Name}");
            }
        }
        /// <summary>
        /// Each tile's thumbnail is reloaded from storage, and a null result is passed to
        /// UpdateThumbnail too. An exception ends the refresh at the failing tile and is only
        /// logged.
        /// </summary>
        private async Task RefreshAllSceneThumbnailsAsync()
        {
            try
            {
                UiLogger.LogInfo("Refreshing all scene thumbnails...");
                foreach (var sceneViewModel in _sceneTiles)
                {
                    var thumbnail = await _thumbnailStorageService.LoadThumbnailAsync(sceneViewModel.SceneDescription).ConfigureAwait(true);
                    sceneViewModel.UpdateThumbnail(thumbnail);
                }
                foreach (var sceneTile in _sceneTiles)
                {
                    var thumbnail = await _thumbnailStorageService.LoadThumbnailAsync(sceneTile.SceneDescription).ConfigureAwait(true);
                    sceneTile.UpdateThumbnail(thumbnail);
                }
                UiLogger.LogInfo("Finished refreshing all scene thumbnails");
            }
            catch (Exception ex)
            {
                UiLogger.LogException(ex);
            }
        }

        /// <summary>
        /// The last remaining canvas, any canvas that is not a CanvasViewModel, and a null store
        /// all make this return without removing anything. The first two cases are logged.
        /// </summary>
        public async Task RemoveCanvasAsync(RALBENOR.ViewModels.Controls.LedMapping.ICanvasViewModel canvas)
        {
            if (Canvases.Count <= 1)
            {
                UiLogger?.LogInfo("Cannot remove the last canvas");
                return;
            }
            if (canvas is not RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvasViewModel)
            {
                UiLogger?.LogInfo("Cannot remove canvas: invalid type");
                return;
            }
            if (_store == null)
                return;
            var removeCanvasCommand = new RemoveCanvasCommand(canvasViewModel, _store, Services.Dispatcher, _multiCanvasRenderService, _ledHighlightService, CreateRenderConfiguration, AddCanvasAsync, RemoveCanvasInternal);
            await _commandManager.ExecuteAsync(removeCanvasCommand).ConfigureAwait(true);
        }
        /// <summary>
        /// The canvas commands' removal handler: the canvas leaves the page's list, and the next
        /// one becomes active when it was the active one.
        /// </summary>
        private Task RemoveCanvasInternal(CanvasViewModel canvas)
        {
            // The canvas leaves the list first, so FirstOrDefault picks from the remaining
            // canvases. That is the first canvas in the list, not a neighbour of the removed one.
            // If the list is now empty, ActiveCanvas becomes null.
            Canvases.Remove(canvas);
            if (ActiveCanvas == canvas)
            {
                var nextCanvas = Canvases.FirstOrDefault();
                if (nextCanvas != null)
                {
                    SelectCanvas(nextCanvas);
                }
                else
                {
                    ActiveCanvas = null;
                }
            }

            // Disposal comes after the canvas has left the list and the active canvas has changed.
            // Both Can* properties are then re-raised so bindings read them again after the count
            // change.
            canvas.Dispose();
            this.RaisePropertyChanged(nameof(CanAddCanvas));
            this.RaisePropertyChanged(nameof(CanRemoveCanvas));
            UiLogger?.LogInfo($"Removed canvas '{canvas.Name}' (ID: {canvas.Id})");
            return Task.CompletedTask;
        }
        /// <summary>
        /// Each call cancels the previous timer's token and starts a new one, so only the most
        /// recent call can reach the limit dialog. The linked token lets either the caller or a
        /// later call end the delay. A timeout of TimeSpan.MaxValue means no limit, and the method
        /// returns at once.
        /// </summary>
        private async Task SuspendRenderingDuringDeferredGraphicsWorkAsync(CancellationToken cancellationToken)
        {
            _licenseTimerCts.Cancel();
            _licenseTimerCts = new CancellationTokenSource();
            var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _licenseTimerCts.Token).Token;
            var ledMappingTimeout = Services.LicenseGate.LedMappingTimeout;
            if (ledMappingTimeout != TimeSpan.MaxValue)
            {
                await TimingProvider.DelayAsync(ledMappingTimeout, linkedCancellationToken).ConfigureAwait(true);
                await ShowLedMappingLicenseLimitAsync();
            }
        }

        private async Task SaveCurrentStateAsVariationAsync(RALBENOR.Avalonia.Models.LedMapping.DefaultSceneDescription baseScene)
        {
            // The counter starts at 1 and rises until the name is unused. If "Sunset - Variation
            // 1" and "Sunset - Variation 2" exist, the loop settles on "Sunset - Variation 3".
            var variationNumber = 1;
            string variationName;
            do
            {
                variationName = $"{baseScene.Name} - Variation {variationNumber}";
                variationNumber++;
            }
            while (CheckSceneExists(variationName));

            // Without SceneParameters, the variation is saved with an empty value dictionary.
            var parameterValues = new Dictionary<string, byte>();
            if (SceneParameters != null)
            {
                foreach (var parameter in SceneParameters)
                {
                    var knobVm = parameter.Value;
                    if (knobVm == null) continue;
                    // Knob values are keyed by the knob name's InitialValue and converted to a
                    // byte by NormalizeVariationValue. When two knobs share a key, the later one wins.
                    parameterValues[knobVm.Name.InitialValue] = NormalizeVariationValue(knobVm.Value);
                }
            }
            // The variation is stored before the thumbnail capture, so a failed capture does not
            // lose it.
            SceneVariationManager.SaveVariation(baseScene.SceneType, variationName, parameterValues);
            var newVariationDescription = new RALBENOR.Avalonia.Models.LedMapping.SceneVariation(baseScene.SceneType, variationName);
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(200), Services.Clock);
                // A missing render service or preview output yields a null bitmap, and no
                // thumbnail is saved.
                var bitmap = await (_multiCanvasRenderService?.PreviewOutput?.CaptureCurrentFrameAsync() ?? Task.FromResult<WriteableBitmap?>(null));
                if (bitmap != null)
                {
                    await _thumbnailStorageService.SaveThumbnailAsync(newVariationDescription, bitmap);
                }
            }
            catch (Exception ex)
            {
                // Errors during the delay, capture or thumbnail save are only logged, and the
                // variation is still added to the list.
                UiLogger.LogException(ex);
            }
            // The variation is added and scene selection tab 1 is shown before the analytics
            // event, which records the source scene type.
            AddSceneVariation(newVariationDescription);
            SceneSelectionTabIndex = 1;
            ReportLedMappingEvent(AnalyticsEvents.SceneSavedAsVariation, "scene_selection", new Dictionary<string, object>
            {
                ["source_scene_type"] = baseScene.SceneType.ToString()
            });
        }
    }
}
