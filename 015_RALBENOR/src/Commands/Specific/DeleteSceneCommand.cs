/*
 * Deletes one scene tile and its description as an undoable step, and puts both back on undo. The
 * first ExecuteAsync call snapshots the stored thumbnail bytes and any variation data. It also
 * records the item that followed the scene in the description list and in its tile list. Later
 * runs skip this capture, so the first snapshot is kept. ExecuteAsync then removes the entries
 * matched by name and scene type, unhooks tile events, deletes the stored thumbnail and persists
 * through the supplied save callbacks. UndoAsync reinserts before the recorded neighbours,
 * re-hooks events, writes the thumbnail back and restores variation data.
 */
using RALBENOR.Commands.Core;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Rendering.Utils;
using RALBENOR.ViewModels;
using RALBENOR.Services;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;

namespace RALBENOR.Commands.Specific;

/// <summary>
/// Command to delete a scene description.
/// </summary>
public class DeleteSceneCommand : IUndoableCommand
{
    /// <summary>
    /// The tile being deleted; undo always reinserts this instance, even though ExecuteAsync
    /// removes whichever tile matches by name and scene type.
    /// </summary>
    private readonly ISceneTileViewModel _sceneTile;
    private readonly ObservableCollection<ISceneDescription> _sceneDescriptions;
    private readonly ObservableCollection<ISceneTileViewModel> _customScenes;
    private readonly ObservableCollection<ISceneTileViewModel> _videoScenes;
    private readonly IThumbnailStorageService _thumbnailStorageService;
    private readonly Action _saveSceneVariations;
    private readonly Action _saveVideoScenes;
    private readonly Action<ISceneTileViewModel> _subscribeToTileEvents;
    private readonly Action<ISceneTileViewModel> _unsubscribeFromTileEvents;
    /// <summary>
    /// Optional; when null, deleting a variation skips the cleanup call for its name.
    /// </summary>
    private readonly Action<string>? _cleanupOrphanedProgramStates;
    
    // Store for undo
    private ISceneDescription? _deletedScene;
    /// <summary>
    /// Thumbnail encoded before the first deletion; it stays null if there was no thumbnail or
    /// encoding failed, and undo then leaves the thumbnail alone.
    /// </summary>
    private byte[]? _deletedThumbnailBytes;
    /// <summary>
    /// A copy of the manager's map, so undo saves back the values as they were at delete time.
    /// </summary>
    private Dictionary<string, byte>? _deletedVariationData; // For scene variations

    // Position tracking for undo (where to reinsert)
    private ISceneDescription? _nextSceneInList;
    /// <summary>
    /// Neighbours are stored as the item just after the deleted one, and null means it was last and
    /// undo appends. Reinserting before a neighbour rather than at a saved index keeps the place
    /// right even if earlier items were removed in the meantime.
    /// </summary>
    private ISceneTileViewModel? _nextTileInList;
    private bool _isVariationOrScene; // true = _sceneDescriptions/_customScenes, false = _videoScenes
    
    /// <summary>
    /// Set after the first run so a re-execute keeps the snapshot and neighbours from that run.
    /// </summary>
    private bool _positionCaptured;

    /// <summary>
    /// Built once in the constructor, e.g. "Delete Variation 'Blue'" for a SceneVariation named
    /// Blue.
    /// </summary>
    public string Description { get; }

    public DeleteSceneCommand(
        ISceneTileViewModel sceneTile,
        ObservableCollection<ISceneDescription> sceneDescriptions,
        ObservableCollection<ISceneTileViewModel> customScenes,
        ObservableCollection<ISceneTileViewModel> videoScenes,
        IThumbnailStorageService thumbnailStorageService,
        Action saveSceneVariations,
        Action saveVideoScenes,
        Action<ISceneTileViewModel> subscribeToTileEvents,
        Action<ISceneTileViewModel> unsubscribeFromTileEvents,
        Action<string>? cleanupOrphanedProgramStates = null)
    {
        _sceneTile = sceneTile ?? throw new ArgumentNullException(nameof(sceneTile));
        _sceneDescriptions = sceneDescriptions ?? throw new ArgumentNullException(nameof(sceneDescriptions));
        _customScenes = customScenes ?? throw new ArgumentNullException(nameof(customScenes));
        _videoScenes = videoScenes ?? throw new ArgumentNullException(nameof(videoScenes));
        _thumbnailStorageService = thumbnailStorageService ?? throw new ArgumentNullException(nameof(thumbnailStorageService));
        _saveSceneVariations = saveSceneVariations ?? throw new ArgumentNullException(nameof(saveSceneVariations));
        _saveVideoScenes = saveVideoScenes ?? throw new ArgumentNullException(nameof(saveVideoScenes));
        _subscribeToTileEvents = subscribeToTileEvents ?? throw new ArgumentNullException(nameof(subscribeToTileEvents));
        _unsubscribeFromTileEvents = unsubscribeFromTileEvents ?? throw new ArgumentNullException(nameof(unsubscribeFromTileEvents));
        _cleanupOrphanedProgramStates = cleanupOrphanedProgramStates;

        // Labels the item for the undo history; any description that is neither a SceneVariation
        // nor a VideoSceneDescription is labelled Scene.
        string itemType = sceneTile.SceneDescription switch
        {
            SceneVariation => "Variation",
            VideoSceneDescription => "Video Scene",
            _ => "Scene"
        };
        Description = $"Delete {itemType} '{sceneTile.SceneDescription.Name}'";
    }

    public async Task ExecuteAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var scene = _sceneTile.SceneDescription;

        // Capture must come before the removals below, because the thumbnail and the variation
        // data are deleted further down.
        if (!_positionCaptured)
        {
            // Capture thumbnail and variation data before deletion
            await CaptureUndoStateAsync(ct);

            // Find and store the scene description and capture position before original deletion
            var correspondingDescription = _sceneDescriptions.FirstOrDefault(s => s.Name == scene.Name && s.SceneType == scene.SceneType);
            // If no description matches by name and type, _deletedScene stays null and undo
            // re-adds nothing to the description list.
            if (correspondingDescription != null)
            {
                var descIdx = _sceneDescriptions.IndexOf(correspondingDescription);
                // Example: in [A, B, C] deleting B stores C; deleting C (index 2, which is Count -
                // 1) stores null.
                _nextSceneInList = descIdx < _sceneDescriptions.Count - 1
                    ? _sceneDescriptions[descIdx + 1]
                    : null;
                        _deletedScene = correspondingDescription;
            }

            // Determine if this is a variation/scene or video scene, and find+store position in tile collection
            _isVariationOrScene = scene is not VideoSceneDescription;
            if (scene is VideoSceneDescription)
            {
                var videoTile = _videoScenes.FirstOrDefault(v => v.SceneDescription.Name == scene.Name && v.SceneDescription.SceneType == scene.SceneType);
                if (videoTile != null)
                {
                    var tileIdx = _videoScenes.IndexOf(videoTile);
                    _nextTileInList = tileIdx < _videoScenes.Count - 1
                        ? _videoScenes[tileIdx + 1]
                        : null;
                }
            }
            else
            {
                var customTile = _customScenes.FirstOrDefault(s => s.SceneDescription.Name == scene.Name && s.SceneDescription.SceneType == scene.SceneType);
                if (customTile != null)
                {
                    var tileIdx = _customScenes.IndexOf(customTile);
                    _nextTileInList = tileIdx < _customScenes.Count - 1
                        ? _customScenes[tileIdx + 1]
                        : null;
                }
            }

            _positionCaptured = true;
        }

        // Remove from SceneDescriptions if exists
        var existing = _sceneDescriptions.FirstOrDefault(s => s.Name == scene.Name && s.SceneType == scene.SceneType);
        if (existing != null)
        {
            _sceneDescriptions.Remove(existing);
        }

        // Remove from collection and unsubscribe
        if (scene is VideoSceneDescription)
        {
            var videoTile = _videoScenes.FirstOrDefault(v => v.SceneDescription.Name == scene.Name && v.SceneDescription.SceneType == scene.SceneType);
            if (videoTile != null)
            {
                _videoScenes.Remove(videoTile);
                // Events are unhooked only for a tile that was found and removed.
                _unsubscribeFromTileEvents(videoTile);
            }
        }
        else
        {
            var customTile = _customScenes.FirstOrDefault(s => s.SceneDescription.Name == scene.Name && s.SceneDescription.SceneType == scene.SceneType);
            if (customTile != null)
            {
                _customScenes.Remove(customTile);
                _unsubscribeFromTileEvents(customTile);
            }
        }

        // Delete thumbnail
        await _thumbnailStorageService.DeleteThumbnailAsync(scene);

        // If this is a variation, delete it from JSON
        if (scene is SceneVariation variation)
        {
            // The variation leaves SceneVariationManager before _saveSceneVariations runs, so the
            // save writes the set without it; the variation's name then goes to the optional
            // cleanup callback.
            SceneVariationManager.RemoveVariation(variation.BaseScene, variation.Name);
            _saveSceneVariations();
            _cleanupOrphanedProgramStates?.Invoke(variation.Name);
        }
        else if (scene is VideoSceneDescription)
        {
            // Scenes that are neither variations nor video scenes trigger no save here.
            _saveVideoScenes();
        }
    }

    public async Task UndoAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var scene = _sceneTile.SceneDescription;

        // Null when no description matched at delete time, so nothing goes back into
        // _sceneDescriptions.
        if (_deletedScene != null)
        {
            // Re-add to SceneDescriptions at the position it was before deletion
            if (_nextSceneInList != null)
            {
                // If the neighbour has since been removed, IndexOf gives -1 and the scene is
                // appended at the end.
                var idx = _sceneDescriptions.IndexOf(_nextSceneInList);
                if (idx >= 0)
                {
                    _sceneDescriptions.Insert(idx, _deletedScene);
                }
                else
                {
                    _sceneDescriptions.Add(_deletedScene);
                }
            }
            else
            {
                _sceneDescriptions.Add(_deletedScene);
            }
        }

        // Re-add to collection at the position it was before deletion
        if (!_isVariationOrScene)
        {
            if (_nextTileInList != null)
            {
                var idx = _videoScenes.IndexOf(_nextTileInList);
                if (idx >= 0)
                {
                    _videoScenes.Insert(idx, _sceneTile);
                }
                else
                {
                    _videoScenes.Add(_sceneTile);
                }
            }
            else
            {
                _videoScenes.Add(_sceneTile);
            }
        }
        else
        {
            if (_nextTileInList != null)
            {
                var idx = _customScenes.IndexOf(_nextTileInList);
                if (idx >= 0)
                {
                    _customScenes.Insert(idx, _sceneTile);
                }
                else
                {
                    _customScenes.Add(_sceneTile);
                }
            }
            else
            {
                _customScenes.Add(_sceneTile);
            }
        }

        // Re-subscribe to tile events
        _subscribeToTileEvents(_sceneTile);

        // Restore thumbnail if it was deleted
        if (_deletedThumbnailBytes != null)
        {
            // The bytes are decoded and saved back to storage, then read again so the tile shows
            // the stored copy and is marked as having a custom thumbnail.
            await RestoreThumbnailAsync(scene, ct);
            var thumbnail = await _thumbnailStorageService.LoadThumbnailAsync(scene);
            if (thumbnail != null)
            {
                _sceneTile.UpdateThumbnail(thumbnail);
                _sceneTile.SetHasCustomThumbnail(true);
            }
        }

        // If this is a variation, restore it to JSON
        if (scene is SceneVariation variation && _deletedVariationData != null)
        {
            SceneVariationManager.SaveVariation(variation.BaseScene, variation.Name, _deletedVariationData);
            _saveSceneVariations();
        }
        else if (scene is VideoSceneDescription)
        {
            _saveVideoScenes();
        }
    }

    /// <summary>
    /// Reads the current stored thumbnail and variation, so it has to run before ExecuteAsync
    /// deletes them.
    /// </summary>
    private async Task CaptureUndoStateAsync(CancellationToken ct)
    {
        var thumbnail = await _thumbnailStorageService.LoadThumbnailAsync(_sceneTile.SceneDescription);
        if (thumbnail != null)
        {
            _deletedThumbnailBytes = CaptureThumbnailBytes(thumbnail);
        }

        if (_sceneTile.SceneDescription is SceneVariation variation)
        {
            var variationData = SceneVariationManager.GetVariation(variation.BaseScene, variation.Name);
            if (variationData != null)
            {
                _deletedVariationData = new Dictionary<string, byte>(variationData);
            }
        }
    }

    /// <summary>
    /// Encodes through Bitmap.Save into memory; any encoding error yields null, which undo treats
    /// as having no thumbnail.
    /// </summary>
    private static byte[]? CaptureThumbnailBytes(Bitmap bitmap)
    {
        try
        {
            using var ms = new MemoryStream();
            bitmap.Save(ms);
            return ms.ToArray();
        }
        catch
        {
            return null;
        }
    }    

    private async Task RestoreThumbnailAsync(ISceneDescription scene, CancellationToken ct)
    {
        if (_deletedThumbnailBytes == null)
        {
            return;
        }

        // Decode or save errors are swallowed so undo still finishes; UndoAsync then loads from
        // storage and updates the tile only if that load returns a bitmap.
        try
        {
            using var ms = new MemoryStream(_deletedThumbnailBytes);
            var thumbnail = new Bitmap(ms);
            await _thumbnailStorageService.SaveThumbnailAsync(scene, thumbnail);
        }
        catch
        {
        }
    }
}
