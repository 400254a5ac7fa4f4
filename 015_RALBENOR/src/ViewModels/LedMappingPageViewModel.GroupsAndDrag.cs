/*
 * Handles scene list upkeep, group selection and renaming, and live dragging of fixture pixels on
 * the LED mapping page. Scene edits change _scenes and _sceneTiles together and then persist
 * through SaveSceneVariations or SaveVideoScenes, depending on the scene type. A fixture drag
 * starts with BeginFixtureDrag and continues with any number of UpdateFixtureDragPosition calls.
 * It ends with CancelFixtureDrag or with a commit that reads the _pending fields set at the start,
 * and every step writes directly into the pixel array of Services.LedPixelStore. Group commands
 * look for groups whose fixture lists cover every selected fixture id and remove them through
 * MainWindowViewModel.GroupDelete.
 */
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Rendering.Utils;
using RALBENOR.Avalonia;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Rendering;
using RALBENOR.Services;
using RALBENOR.Commands.Core;
using RALBENOR.Commands.Generic;
using RALBENOR.Commands.Specific;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.Selection;
using RALBENOR.ViewModels.Show;
using RALBENOR.Models.LedMapping;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reactive;
using RALBENOR.Data.Services;
using Avalonia.Platform.Storage;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Selectors;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.Data.Models.Store;
using Avalonia.Threading;
namespace RALBENOR.ViewModels
{
    public sealed partial class LedMappingPageViewModel : 
        RalbenorBaseViewModel,
        ILedMappingPageViewModel,
        IAddStripAssistant,
        Show.IGroupMultiSelectActions,
        IShowSessionParticipant
    {
        /// <summary>
        /// Stores the video scenes of the loaded show and writes them to disk.
        /// </summary>
        public void SaveVideoScenes()
        {
            // Without a loaded show there is nowhere to store the scenes, so nothing is written.
            var loadedShow = MainWindowViewModel.ShowManager?.LoadedShow;
            if (loadedShow == null) return;

            // The array is built from the tiles, not from _scenes, so a video scene is stored only
            // if it has a tile; each VideoSceneDescription becomes a memento and the array
            // replaces the show's previous one as a whole.
            var videoSceneStores = _sceneTiles
                .Select(t => t.SceneDescription)
                .OfType<VideoSceneDescription>()
                .ToList()
                .Select(v => v.CreateMemento())
                .ToArray();

            loadedShow.VideoScenes = videoSceneStores;
            MainWindowViewModel.SaveVideoScenesToDisk();
        }

        /// <summary>
        /// Saves the user-created scene variations via the main window settings.
        /// </summary>
        public void SaveSceneVariations()
        {
            // The whole variation set held by SceneVariationManager is converted and assigned in
            // one go, so a removal is persisted just by calling this after RemoveVariation.
            MainWindowViewModel.AppSettings.SceneVariations = RALBENOR.Rendering.Utils.SceneVariationManager.ToStoreArray();
        }

    public ICommand RemoveSelectedSceneCommand
    {
        get
        {
            return _removeSelectedSceneCommand;
        }
    }

    public ICommand AddGroupCommand
    {
        get
        {
            return _addGroupCommand;
        }
    }

    public ICommand UngroupSelectedFixturesCommand
    {
        get
        {
            return _ungroupSelectedFixturesCommand;
        }
    }

    public ICommand RenameGroupCommand
    {
        get
        {
            return _renameGroupCommand;
        }
    }

    public ICommand CommitGroupRenameCommand
    {
        get
        {
            return _commitGroupRenameCommand;
        }
    }

    public ICommand CancelGroupRenameCommand
    {
        get
        {
            return _cancelGroupRenameCommand;
        }
    }

    public ICommand UngroupCommand
    {
        get
        {
            return _ungroupCommand;
        }
    }

    public ICommand DeleteGroupCommand
    {
        get
        {
            return _deleteGroupCommand;
        }
    }

    public ICommand DeleteFixtureCommand
    {
        get
        {
            return _deleteFixtureCommand;
        }
    }

    public ICommand DeleteSelectedCommand
    {
        get
        {
            return _deleteSelectedCommand;
        }
    }

    private void RemoveSelectedScene()
    {
        // The scene leaves both the scene list and the tile list, and the save that matches its
        // type follows; default scenes match neither type check, so nothing is saved for them. The
        // selection then moves to the first remaining scene, or to null when the list is empty.
        var selectedScene = SelectedScene;
        if (selectedScene != null)
        {
            // Remove from observable collection
            var sceneToRemove = _scenes.FirstOrDefault(s => s == selectedScene);
            if (sceneToRemove != null)
            {
                _scenes.Remove(sceneToRemove);
            }

            // Also remove from corresponding tile collection
            var tileToRemove = _sceneTiles.FirstOrDefault(t => t.SceneDescription == selectedScene);
            if (tileToRemove != null)
            {
                _sceneTiles.Remove(tileToRemove);
                // DetachTileEvents runs before Dispose while the tile is still usable. The same order is used in
                // AddOrReplaceVideoScene.
                DetachTileEvents(tileToRemove);
                tileToRemove.Dispose();
            }
            
            // Update user variations when a variation is deleted
            if (selectedScene is SceneVariation variation)
            {
                // The variation is removed from the manager by its base scene and name before the
                // whole set is saved again.
                SceneVariationManager.RemoveVariation(variation.BaseScene, variation.Name);
                SaveSceneVariations();
            }
            else if (selectedScene is VideoSceneDescription)
            {
                SaveVideoScenes();
            }

            // Select the first available scene or null if none remain
            SelectedScene = _scenes.FirstOrDefault();
        }
    }
    
    /// <summary>
    /// Point visibility changes are handled as a selection change; the Unit parameter has a
    /// default, so the method can be called with or without a reactive value.
    /// </summary>
    public void OnIsVisiblePointsChanged(Unit unit = default)
    {
        OnLedPointsSelectedChanged();
    }

    public bool CheckAllFixturesSelected(IFixtureLogicalGroupWithPoints fixtureLogicalGroupWithPoints)
    {
        // With no presenter cache the comparison with true yields false, so the group counts as
        // not fully selected.
        return _fixturePresenterCache?.IsGroupFullySelected(fixtureLogicalGroupWithPoints.Group.Id) == true;
    }
    
    public bool CheckSceneExists(string name)
    {
        // Names are compared with string ==, which is ordinal and case-sensitive; scenes of any
        // other type never match.
        return Scenes.Any(scene => 
        {
            return scene switch
            {
                DefaultSceneDescription defaultScene => defaultScene.Name == name,
                SceneVariation variation => variation.Name == name,
                VideoSceneDescription video => video.Name == name,
                _ => false
            };
        });
    }

    private DeleteSceneCommand CreateDeleteSceneCommand(ISceneTileViewModel sceneViewModel)
    {
        // Gives the delete command the same collections, thumbnail storage, save methods,
        // tile-event methods and canvas cleanup that this class uses, so it updates scenes, tiles
        // and canvases through the same paths.
        return new DeleteSceneCommand(sceneViewModel,
            _scenes, _sceneTiles, _sceneTiles, _thumbnailStorageService,
            SaveSceneVariations, SaveVideoScenes,
            AttachTileEvents, DetachTileEvents, RemoveSceneFromCanvases);
    }

    internal void RemoveSceneFromCanvases(string str)
    {
        // Without a store there is no canvas state to edit.
        if (_store == null) return;
        var affectedCanvases = Canvases.OfType<CanvasViewModel>();
        foreach (var affectedCanvas in affectedCanvases)
        {
            var canvasId = affectedCanvas.Id;
            var fileCanvasState = ShowSelectors.GetCanvasById(_store.Current, canvasId);
            if (fileCanvasState == null) continue;
            
            // Every content state whose name equals str is dropped; a canvas with three states,
            // one of them named str, keeps two.
            var filteredStates = ImmutableList.ToImmutableList(fileCanvasState.ContentStates.Where(cs => cs.Name != str)).WithValueSemantics();
            // A mutation is dispatched only for canvases that actually lost a state, so canvases
            // that never held the scene get no update.
            if (filteredStates.Count != fileCanvasState.ContentStates.Count)
            {
                Services.Dispatcher.Dispatch(new SetCanvasContentStates(canvasId, filteredStates));
            }
        }
    }

    private void AddSceneVariation(SceneVariation sceneVariation)
    {
        _scenes.Add(sceneVariation);
        
        SelectedScene = sceneVariation;

        // The scene is added and selected before its tile exists; the tile is appended afterwards
        // and the full variation set is then saved.
        _sceneTiles.Add(NewSceneTileViewModel(CreateVariationTileViewModel(sceneVariation, null)));
        SaveSceneVariations();
    }

    private void AddOrReplaceVideoScene(VideoSceneDescription videoScene)
    {
        // Only a video scene with the same name counts as existing; a default scene or variation
        // of that name leads to the add branch.
        var existingScene = _scenes.FirstOrDefault(scene => scene.Name == videoScene.Name && scene is VideoSceneDescription);

        if (existingScene != null)
        {
            var existingVideoScene = _scenes.OfType<VideoSceneDescription>().FirstOrDefault(v => v.Name == videoScene.Name);
            if (existingVideoScene != null)
            {
                // Writing at the same index keeps the scene's place in the list instead of moving
                // it to the end.
                var index = _scenes.IndexOf(existingVideoScene);
                _scenes[index] = videoScene;
                SelectedScene = videoScene;
                
                // The tile is matched by scene name alone; if no tile has that name, only the
                // scene entry is replaced.
                var existingTileViewModel = _sceneTiles.FirstOrDefault(vm => vm.SceneDescription.Name == videoScene.Name);
                if (existingTileViewModel != null)
                {
                    var tileIndex = _sceneTiles.IndexOf(existingTileViewModel);
                    // The old tile is passed to DetachTileEvents and disposed before its slot is reused. Its
                    // replacement comes from df(cy(...)), as for new tiles.
                    DetachTileEvents(existingTileViewModel);
                    existingTileViewModel.Dispose();
                    _sceneTiles[tileIndex] = NewSceneTileViewModel(CreateSceneTileViewModel(videoScene, null));
                }
            }
        }
        else
        {
            _scenes.Add(videoScene);
            SelectedScene = videoScene;

            var tileViewModel = NewSceneTileViewModel(CreateSceneTileViewModel(videoScene, null));
            _sceneTiles.Add(tileViewModel);
            SceneSelectionTabIndex = 2;
            // The thumbnail is queued without being awaited; the tile shows it once it is loaded.
            // A replaced scene does not get a new thumbnail here.
            _ = QueueVideoThumbnailAsync(videoScene, tileViewModel);
        }

        // Both branches end here, so added and replaced video scenes are persisted the same way.
        SaveVideoScenes();
    }
    

    public void SelectFixtures(IEnumerable<object> ledPoints)
    {
    }

    private void RaiseSelectUnselectAllFixturesTextChanged()
    {
        this.RaisePropertyChanged(nameof(SelectUnselectAllFixturesText));
    }

    public void HandleStrategicGroupDeselection()
    {
        SelectionManager.SelectionManager.ResetState();
        OnFixturesLogicalGroupSelectionChanged(false);
    }
    
    private void NotifyFixtureCardsSelectionChanged()
    {
        foreach (var item in Fixtures)
        {
            // Items of other types in Fixtures are skipped, here and in
            // UpdateFixtureCardsPositionedInRig.
            if (item is not LedFixtureCard fixturePresenter) continue;
            fixturePresenter.NotifySelectionChanged();
        }
    }

    private void UpdateFixtureCardsPositionedInRig()
    {
        foreach (var item in Fixtures)
        {
            if (item is not LedFixtureCard fixturePresenter) continue;
            // The flag is recomputed for every card on each call from its presenter's InstanceId.
            fixturePresenter.IsPositionedInRig = IsFixturePositionedInRig(fixturePresenter.Presenter.InstanceId);
        }
    }
    
    public bool IsLedMappingItemSelected(object item)
    {
        // Groups report their own IsSelected and cards their presenter's; any other item counts as
        // unselected.
        return item is IFixtureLogicalGroupWithPoints group
            ? @group.Group.IsSelected
            : item is LedFixtureCard ledFixtureCard ? ledFixtureCard.Presenter.IsSelected : false;
    }

    public void SelectLedMappingItem(object item)
    {
        // Cards go through SelectFixtureCommand and groups through SelectGroupCommand; other items
        // are ignored.
        if (item is LedFixtureCard ledFixtureCard)
        {
            SelectFixtureCommand.Execute(ledFixtureCard);
            return;
        }

        if (item is not IFixtureLogicalGroupWithPoints group) return;
        SelectGroupCommand.Execute(group);
    }
    
    public void HandleLedMappingDragStart(object item)
    {
    }
    
    public void HandleLedMappingDragComplete(object item, bool wasDroppedOnCanvas)
    {
    }

    public IEnumerable<object> GetFixturesToDrag()
    {
        // Fixtures don't use the standard drag-to-canvas mechanism
        return Array.Empty<object>();
    }
    
    public Guid[] GetSelectedFixtureCardIds()
    {
        var selected = new List<Guid>();
        // This reads _toggleSelectionButtonsBackingList, not Fixtures. Only cards whose presenter is selected are returned.
        foreach (var item in _toggleSelectionButtonsBackingList)
        {
            if(item is LedFixtureCard { Presenter.IsSelected: true } fc)
                selected.Add(fc.Presenter.FixtureId);
        }
        return selected.ToArray();
    }

    public Guid[] GetSelectedGroupFixtureIds()
    {
        // A HashSet is used because one fixture can belong to several selected groups; each id is
        // returned once, and a null group collection yields an empty array.
        var selected = new HashSet<Guid>();
        if (FixtureLogicalGroupsWithPoints != null)
        {
            foreach (var g in FixtureLogicalGroupsWithPoints)
            {
                if (g.Group.IsSelected)
                {
                    foreach (var id in g.Group.Fixtures)
                        selected.Add(id);
                }
            }
        }
        return selected.ToArray();
    }
    
    // Fixture drag state: whether a drag runs, the dragged pixel indices, their positions and
    // flags from before the drag, and the canvas size the relative coordinates are scaled by.
    private bool _isFixtureDragActive;
    private int[]? _dragPixelIndices;
    private (int PixelIndex, float X, float Y, LedPixelFlags Flags)[]? _dragOrigins;
    /// <summary>
    /// The canvas size starts at 1, so the divisions in ArrangeDraggedFixtures have a non-zero
    /// divisor even before a drag has begun.
    /// </summary>
    private double _dragCanvasWidth = 1;
    private double _dragCanvasHeight = 1;

    /// <summary>
    /// Starts dragging the pixels of the given fixtures: their positions and flags are saved so a
    /// cancel can restore them, and they are laid out around the pointer at once.
    /// </summary>
    public void BeginFixtureDrag(Guid[] fixtureIds, double relativeX, double relativeY, double canvasWidth, double canvasHeight)
    {
        // Null or empty ids end the call before any drag state is touched, so the fields of an
        // earlier drag stay as they were.
        if (fixtureIds == null || fixtureIds.Length == 0) return;

        var ledStore = this.Services.LedPixelStore;
        var progs = ledStore.Pixels;
        var ids = new HashSet<Guid>(fixtureIds);
        var indices = new List<int>();
        // Every pixel in the store is scanned, and each pixel whose FixtureId is in the set is
        // dragged, so a fixture with 10 pixels contributes 10 indices.
        for (var i = 0; i < ledStore.Count; i++)
        {
            if (ids.Contains(progs[i].FixtureId))
                indices.Add(i);
        }
        // If no pixel belongs to the fixtures, no drag starts and the drag fields are left
        // unchanged.
        if (indices.Count == 0) return;

        _dragPixelIndices = indices.ToArray();
        // The original X, Y and flags are copied into tuples here so CancelFixtureDrag can write
        // them back.
        _dragOrigins = _dragPixelIndices.Select(i => (i, progs[i].X, progs[i].Y, progs[i].Flags)).ToArray();
        // Canvas sizes below 1 are raised to 1, keeping the normalized steps and margins finite.
        _dragCanvasWidth = Math.Max(canvasWidth, 1);
        _dragCanvasHeight = Math.Max(canvasHeight, 1);
        _isFixtureDragActive = true;
        // The commit reads the same drag through its own fields.
        _hasPendingFixtureDrag = true;
        _pendingDragIndices = _dragPixelIndices;
        _pendingDragOrigins = _dragOrigins;

        // The pixels move right away, so they sit at the pointer from the first moment of the
        // drag.
        ArrangeDraggedFixtures(relativeX, relativeY);
    }

    /// <summary>
    /// Updates the positions of selected fixtures based on relative mouse coordinates.
    /// </summary>
    public void UpdateFixtureDragPosition(double relativeX, double relativeY)
    {
        // Calls outside an active drag are ignored.
        if (!_isFixtureDragActive || _dragPixelIndices == null) return;
        ArrangeDraggedFixtures(relativeX, relativeY);
    }

    /// <summary>
    /// Cancels the drag and restores original positions.
    /// </summary>
    public void CancelFixtureDrag()
    {
        // Cancelling needs the saved originals in _dragOrigins, whereas committing and dragging
        // need _dragPixelIndices.
        if (!_isFixtureDragActive || _dragOrigins == null) return;
        
        _isFixtureDragActive = false;
        
        var ledStore = this.Services.LedPixelStore;
        var progs = ledStore.Pixels;
        
        // Restore original positions and flags
        foreach (var (pixelIndex, x, y, flags) in _dragOrigins)
        {
            // Indices at or past the store's current Count are skipped, so restoring does not
            // write past the end if the store shrank during the drag.
            if (pixelIndex < ledStore.Count)
            {
                progs[pixelIndex].X = x;
                progs[pixelIndex].Y = y;
                progs[pixelIndex].Flags = flags;
            }
        }
        
        // Clearing both arrays ends the drag; a second cancel returns at the first check.
        _dragOrigins = null;
        _dragPixelIndices = null;
    }
    
    /// <summary>
    /// Arranges the dragged fixtures in a grid centred on the mouse position,
    /// kept inside the canvas margins.
    /// </summary>
    private void ArrangeDraggedFixtures(double relativeX, double relativeY)
    {
        // Positions are normalized to the canvas, 0 to 1 on each axis; only X and Y are written,
        // and flags keep whatever value they have.
        if (_dragPixelIndices == null || _dragPixelIndices.Length == 0) return;
        
        var ledStore = this.Services.LedPixelStore;
        var progs = ledStore.Pixels;
        
        var draggedCount = _dragPixelIndices.Length;
        
        // Calculate grid dimensions for tessellation
        var columns = (int)Math.Ceiling(Math.Sqrt(draggedCount));
        var rows = (int)Math.Ceiling((double)draggedCount / columns);
        
        // Spacing of one LED square in normalized units
        var stepX = LedSquareSize / _dragCanvasWidth;
        // One step is one LedSquareSize in normalized units; on a canvas 100 squares wide, stepX
        // is 0.01.
        var stepY = LedSquareSize / _dragCanvasHeight;
        
        // Calculate tessellation area with boundaries
        var marginX = 4.0 * LedSquareSize / _dragCanvasWidth;
        var marginY = 4.0 * LedSquareSize / _dragCanvasHeight;
        var usableWidth = 1.0 - 2.0 * marginX;
        var usableHeight = 1.0 - 2.0 * marginY;
        // Spans run from the first to the last cell position, hence the count minus one; a single
        // column has zero width.
        var gridWidth = (columns - 1) * stepX;
        var gridHeight = (rows - 1) * stepY;
        
        // Scale down spacing if needed to fit
        if (gridWidth > usableWidth || gridHeight > usableHeight)
        {
            // A single row or column has zero span and can never overflow, so its factor is 1,
            // which also avoids dividing by zero. The smaller factor scales both axes so the grid
            // keeps its shape; a 1.2-wide span with 0.92 usable gives a factor of about 0.767.
            var fitX = columns > 1 ? usableWidth / gridWidth : 1.0;
            var fitY = rows > 1 ? usableHeight / gridHeight : 1.0;
            var fit = Math.Min(fitX, fitY);
            stepX *= fit;
            stepY *= fit;
            gridWidth = (columns - 1) * stepX;
            gridHeight = (rows - 1) * stepY;
        }
        
        // Center tessellation at mouse position
        var startX = relativeX - gridWidth / 2.0;
        var startY = relativeY - gridHeight / 2.0;
        
        // Clamp so tessellation stays within usable canvas area
        startX = Math.Clamp(startX, marginX, Math.Max(marginX, 1.0 - marginX - gridWidth));
        startY = Math.Clamp(startY, marginY, Math.Max(marginY, 1.0 - marginY - gridHeight));
        
        // Arrange fixtures in grid pattern
        for (var index = 0; index < draggedCount; index++)
        {
            var pixelIndex = _dragPixelIndices[index];
            // Indices at or past the store's current Count are skipped.
            if (pixelIndex >= ledStore.Count) continue;
            
            // Fixtures fill the grid row by row in the order of _dragPixelIndices. Index 4 of 5 lands
            // in column 1 of row 1.
            var column = index % columns;
            var row = index / columns;
            // Each grid cell takes one pixel index, so a fixture with several pixels spreads over
            // several cells.
            var x = startX + column * stepX;
            var y = startY + row * stepY;
            
            progs[pixelIndex].X = (float)x;
            progs[pixelIndex].Y = (float)y;
        }
    }

    

    private void UngroupSelectedFixtures()
    {
        // Only one group is removed, the first one that FindSelectedLogicalGroup returns.
        var selectedGroup = FindSelectedLogicalGroup();
        if (selectedGroup is null)
            return;

        MainWindowViewModel.GroupDelete(new[] { selectedGroup });
    }

    public void UpdateCanUngroupSelectedFixtures()
    {
        var selectedGroup = FindSelectedLogicalGroup();
        // The flag uses the same lookup as UngroupSelectedFixtures, so it is true exactly when
        // that call would find a group in the current state.
        CanUngroupSelectedFixtures = selectedGroup != null;
    }

    /// <summary>
    /// Returns the first group in MainWindowViewModel.FixtureManagerGroups whose fixture list
    /// contains every selected fixture id, even if the group holds more; selecting A and B matches
    /// a group of A, B and C but not a group of A alone.
    /// </summary>
    private IFixturesLogicalGroupViewModel? FindSelectedLogicalGroup()
    {
        // With nothing selected there is no group to find.
        if (GetSelectedLedMappedFixtures().ToArray().Length == 0)
            return null;

        var selectedFixtureIds = new HashSet<Guid>(GetSelectedLedMappedFixtures().OfType<FixturePresenter>().Select(p => p.FixtureId));
        foreach (var group in MainWindowViewModel.FixtureManagerGroups)
        {
            var groupFixtureIds = new HashSet<Guid>();
            foreach (var fid in group.Fixtures)
            {
                groupFixtureIds.Add(fid);
            }

            if (selectedFixtureIds.All(fid => groupFixtureIds.Contains(fid)))
            {
                return group;
            }
        }

        return null;
    }

    private void BeginGroupRename(IFixtureLogicalGroupWithPoints group)
    {
        EditingGroup = group;
    }

    private void CommitGroupRename(string newName)
    {
        // A missing edit target or a blank name ends editing with no change.
        if (EditingGroup is null || string.IsNullOrWhiteSpace(newName))
        {
            EditingGroup = null;
            return;
        }

        var groupViewModel = EditingGroup.Group;
        var oldName = groupViewModel.Name;
        // Renaming to the current name ends editing without creating a command.
        if (oldName == newName)
        {
            EditingGroup = null;
            return;
        }

        var groupId = groupViewModel.Id;
        // The command holds a getter, a setter that runs the group's CommitRenameCommand, and both
        // the old and new names.
        var command = new PropertyChangeCommand<string>(
            $"Rename Group to '{newName}'",
            () => groupViewModel.Name,
            name => groupViewModel.CommitRenameCommand.Execute(name).Subscribe(),
            oldName,
            newName);
        // The command runs without being awaited, so EditingGroup is cleared and the event
        // reported before the rename may have finished.
        _ = this._commandManager.ExecuteAsync(command);

        EditingGroup = null;
        ReportLedMappingEvent(RalvoVo.Contracts.Analytics.AnalyticsEvents.GroupRenamed, "groups");
    }

    private void CancelGroupRename()
    {
        EditingGroup = null;
    }

    private void RemoveGroup(IFixturesLogicalGroupViewModel fixtureManagerGroup)
    {
        // Removal goes through a store mutation keyed by group id, not through
        // MainWindowViewModel.GroupDelete.
        Services.Dispatcher.Dispatch(new RemoveGroupMutation(fixtureManagerGroup.Id));
    }

    private async Task DeleteSelectedFixtureGroupsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Only FixturePresenter items supply fixture ids.
            var selectedCards = GetSelectedLedMappedFixtures().OfType<FixturePresenter>().ToList();
            if (selectedCards.Count == 0)
            {
                UiLogger?.LogInfo("No fixture cards selected");
                return;
            }

            var fixtureIds = new HashSet<Guid>();
            foreach (var card in selectedCards)
            {
                fixtureIds.Add(card.FixtureId);
            }

            var groupsToDelete = new HashSet<IFixturesLogicalGroupViewModel>();
            foreach (var group in MainWindowViewModel.FixtureManagerGroups)
            {
                var groupFixtureIds = new HashSet<Guid>();
                foreach (var fid in group.Fixtures)
                {
                    groupFixtureIds.Add(fid);
                }

                // The covering rule is the same as in FindSelectedLogicalGroup, but every matching
                // group is collected, not just the first.
                if (fixtureIds.All(fid => groupFixtureIds.Contains(fid)))
                {
                    groupsToDelete.Add(group);
                }
            }

            if (groupsToDelete.Count == 0)
            {
                UiLogger?.LogInfo("No logical groups found for the selected fixtures");
                return;
            }

            var deletedCount = 0;
            // Each group is deleted with its own GroupDelete call; the log line reports the group
            // count and the number of distinct fixture ids.
            foreach (var group in groupsToDelete)
            {
                MainWindowViewModel.GroupDelete(new[] { group });
                deletedCount++;
            }

            UiLogger?.LogInfo($"Removed {deletedCount} logical fixture group(s) for {fixtureIds.Count} fixture(s)");
        }
        catch (Exception ex)
        {
            // Any exception from the lookup or the deletes is logged and not rethrown, so the
            // returned task completes normally.
            UiLogger?.LogException(ex);
        }
    }
}
}
