using System.Globalization;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System.Collections.Immutable;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Rendering;
using RALBENOR.Models;
using RALBENOR.Services;
using RALBENOR.ViewModels.Controls;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using RALBENOR.Utils.LedMapping;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Avalonia.Rendering;
using RALBENOR.Utils;
using RALBENOR.Mutations.Show;
using Avalonia.VisualTree;
using Avalonia.Input.Platform;
using RALBENOR.Dialogs;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Mutations.Fixture;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Avalonia.Platform.Storage;
using Velopack.Logging;
using RalvoVo.Contracts.Analytics;
using Timer = System.Threading.Timer;

namespace RALBENOR.ViewModels
{
    /// <summary>
    /// LED Mapping page ViewModel - Orchestrates NEW VIEWS + NEW ENGINE
    /// 
    /// Architecture Overview:
    /// =======================
    /// This is the "boss" ViewModel that manages the root canvas and pixel positions.
    /// 
    /// 1. ROOT CANVAS: Creates and manages the initial LayoutCanvas
    /// 2. VIEW TIMERS: Manages when views are shown/hidden (Moving, AssignView, etc.)
    /// 3. VIEW MODELS: Creates ViewModels for NEW VIEWS and passes them to the Canvas
    /// 4. ENGINE: Uses IEngineLayoutCanvas.Run() instead of redundant interfaces
    /// 
    /// New Views + New Engine Workflow:
    /// =================================
    /// 1. Load root canvas (first canvas always created/managed here)
    /// 2. Create PointsRenderingViewModel -> Pass to canvas.SetPointsRenderingContent()
    /// 3. Create PointShapeModifierViewModel -> Pass to canvas.SetPointShapeModifierView()
    /// 4. Create VisualPointAssignViewModel -> Pass to canvas.SetVisualPointAssignView()
    /// 5. Create DmxPointMappingViewModel -> Pass to canvas.SetDmxPointMappingView()
    /// 6. Create NumericPointAssignViewModel -> Pass to canvas.SetNumericPointAssignView()
    /// 7. Canvas engine runs via canvas.InitializeEngine() (uses IEngineLayoutCanvas.Run())
    /// 8. Track pixel positions for layout, Load from LedPixelStore, Write back to store
    /// </summary>
    public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, IAddStripAssistant, IGroupMultiSelectActions, IShowSessionParticipant
    {
        #region Properties
        #endregion

        private async Task ArrangeSelectedPointsAsync()
        {
            var arranger = ArrangerViewModel;
            if (arranger == null)
                return;

            var store = Services.LedPixelStore;
            var pixels = store.Pixels;
            var count = store.Count;

            // A point is arranged only when it is selected, visible and not locked; hidden or
            // locked selected points keep their positions.
            bool IsArrangeable(int index) =>
                pixels[index].IsSelected && pixels[index].IsVisible && !pixels[index].IsLocked;

            // Two passes over the store: the first counts matches so the index array can be
            // allocated at its exact size, the second fills it in store order.
            var arrangeableCount = 0;
            for (var i = 0; i < count; i++)
            {
                if (IsArrangeable(i))
                    arrangeableCount++;
            }

            // Nothing to arrange, so the arranger is never called with an empty index list.
            if (arrangeableCount == 0)
                return;

            var indices = new int[arrangeableCount];
            var next = 0;
            for (var i = 0; i < count; i++)
            {
                if (IsArrangeable(i))
                    indices[next++] = i;
            }

            // Layout is computed against the current canvas size, then the resulting positions are
            // written back before the selection rectangle is refreshed to enclose them.
            arranger.Arrange(CanvasBounds.Width, CanvasBounds.Height, indices);
            // The arranged positions become one undoable move on the active canvas.
            var moved = GetChangedPixelPositions();
            if (moved.Count > 0)
                await ExecuteActiveCanvasBundleAsync(canvasId => LedMappingEditBundle.Move(canvasId, moved));
            SelectionRectangleState.RequestUpdate();
        }

        private async Task RemoveActiveCanvasAsync()
        {
            if (ActiveCanvas == null || !CanRemoveCanvas)
                return;

            await RemoveCanvasAsync(ActiveCanvas);
        }

        // The drag that BeginFixtureDrag started and this commit applies.
        private bool _hasPendingFixtureDrag;
        private int[]? _pendingDragIndices;
        private (int PixelIndex, float X, float Y, LedPixelFlags Flags)[]? _pendingDragOrigins;

        /// <summary>
        /// Async void because it is fire-and-forget; every failure is caught and logged below so no
        /// exception escapes to the caller's context.
        /// </summary>
        public async void CommitFixtureDrag()
        {
            if (!_hasPendingFixtureDrag || _pendingDragOrigins == null || _pendingDragIndices == null)
                return;

            // Pending drag state is cleared before any await so a second call during the commit
            // returns early instead of committing the same drag twice.
            _hasPendingFixtureDrag = false;
            var origins = _pendingDragOrigins;
            var indices = _pendingDragIndices;
            _pendingDragOrigins = null;
            _pendingDragIndices = null;

            try
            {
                var pixels = Services.LedPixelStore.Pixels;
                // Positions are read from the store after the drag, so they hold the final dropped
                // coordinates, one per dragged index.
                // Refs are built from each origin's first item, an index into the store, and
                // identify each pixel by fixture id and channel offset rather than store position.
                var refs = origins.Select(o => new PixelRef(pixels[o.Item1].FixtureId, pixels[o.Item1].ChannelOffset)).ToList();
                var positions = indices.Select((i, n) => new PixelPosition(refs[n], pixels[i].X, pixels[i].Y)).ToList();

                // All moved pixels go into one bundle so the drag is a single undoable edit.
                await ExecuteActiveCanvasBundleAsync(canvasId => LedMappingEditBundle.Move(canvasId, positions));

                // Reselects each touched fixture once, since several dragged pixels can share a
                // fixture.
                _fixturePresenterCache?.Select(refs.Select(r => r.FixtureId).Distinct().ToList(), false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "CommitFixtureDrag failed");
            }
        }

        private async Task CommitSceneRenameAsync()
        {
            // A blank or whitespace-only name cancels the rename instead of saving an empty name.
            if (EditingTile == null || string.IsNullOrWhiteSpace(EditingName))
            {
                DecommissionTileEditor();
                return;
            }

            if (EditingTile.SceneDescription is not SceneVariation variation)
            {
                DecommissionTileEditor();
                return;
            }

            // Editing state is cleared before the rename awaits so the tile leaves edit mode at
            // once; the trimmed name is saved, so "  Intro " becomes "Intro".
            var newName = EditingName.Trim();
            EditingTile = null;
            EditingName = string.Empty;
            await RenameSceneVariationAsync(newName, variation);
        }

        private async Task DeleteFixtureAsync(object parameter)
        {
            var presenter = parameter switch
            {
                LedFixtureCard card => card.Presenter,
                FixturePresenter fixture => fixture,
                _ => null
            };

            if (presenter == null)
                return;

            // Analytics is only tracked once the delete call returns without throwing.
            await _fixturesViewModel.DeleteFixturesAsync([presenter]).ConfigureAwait(false);
            ReportLedMappingEvent(AnalyticsEvents.FixtureDeleted, "fixtures", null);
        }

        private async Task DeleteGroupAsync(IFixtureLogicalGroupWithPoints groupWithPoints, CancellationToken cancellationToken)
        {
            var group = groupWithPoints.Group;
            var groupFixtures = MainWindowViewModel.GetFixturesFromGroup(group);
            var allGroups = MainWindowViewModel.FixtureManagerGroups;
            if (groupFixtures == null)
                return;

            var fixtures = groupFixtures.ToList();
            // A group with no fixtures is removed directly, with no prompt and no group-deleted
            // analytics event.
            if (fixtures.Count == 0)
            {
                RemoveGroup(group);
                return;
            }

            var otherGroups = allGroups.Where(g => g.Id != group.Id).ToList();
            // A fixture is shared when any other group also contains it.
            var sharedFixtures = fixtures.Where(f => otherGroups.Any(g => g.Fixtures.Contains(f.FixtureId))).ToList();
            var exclusiveFixtures = fixtures.Except(sharedFixtures).ToList();

            // With no shared fixtures every fixture is deleted without asking.
            IEnumerable<FixturePresenter> fixturesToDelete = fixtures;
            if (sharedFixtures.Count > 0)
            {
                var title = FindLocalizedStringOrReturnTheKey("LedDeleteGroupSharedTitle");
                // Message arguments are shared, total and exclusive counts; with 5 fixtures of
                // which 2 are shared: 2, 5, 3.
                var message = string.Format(
                    CultureInfo.CurrentCulture,
                    FindLocalizedStringOrReturnTheKey("LedDeleteGroupSharedMessage"),
                    sharedFixtures.Count,
                    fixtures.Count,
                    exclusiveFixtures.Count);

                var result = await Services.DialogManager.ShowYesNoCancelDialogAsync(title, message, cancellationToken, true);
                switch (result)
                {
                    // Yes deletes every fixture in the group, including those other groups still
                    // use.
                    case DialogResult.Yes:
                        fixturesToDelete = fixtures;
                        break;
                    // No keeps the shared fixtures and deletes only the exclusive ones.
                    case DialogResult.No:
                        fixturesToDelete = exclusiveFixtures;
                        break;
                    // Cancel, or any other result, leaves both the group and its fixtures
                    // untouched.
                    default:
                        return;
                }
            }

            var deletedCount = 0;
            // When every fixture is shared and No was chosen, nothing is deleted and only the
            // group is removed, reported with zero fixtures deleted.
            if (fixturesToDelete.Any())
            {
                deletedCount = fixturesToDelete.Count();
                // If the fixture delete reports failure the group is kept and no event is tracked.
                if (!await _fixturesViewModel.DeleteFixturesAsync(fixturesToDelete).ConfigureAwait(false))
                    return;
            }

            // The group is removed only after its fixtures are handled, so it never disappears
            // while fixture deletion is still pending.
            Services.Dispatcher.Dispatch(new RemoveGroupMutation(group.Id));
            ReportLedMappingEvent(AnalyticsEvents.GroupDeleted, "groups", new Dictionary<string, object>
            {
                ["fixtures_deleted"] = deletedCount
            });
        }
    }
}
