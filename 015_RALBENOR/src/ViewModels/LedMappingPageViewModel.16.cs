using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Commands.Canvas;
using RALBENOR.Commands.Mutations;
using RALBENOR.Commands.Specific;
using RALBENOR.Data;
using RALBENOR.Data.Services;
using RALBENOR.Models.LedMapping;
using RALBENOR.Mutations.Show;
using RALBENOR.Rendering.Services;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Show;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using Avalonia.ReactiveUI;
using RALBENOR.Data.Models.LedMapping;
using OxyPlot.Axes;
using OxyPlot.Series;
using SkiaSharp;
using System.Text.RegularExpressions;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, IAddStripAssistant, IGroupMultiSelectActions, IShowSessionParticipant
{
    /// <summary>
    /// Keeps every fixture that a management group still lists or that is selected on the pixel
    /// grid, and deletes each engine presenter whose instance id is in neither set.
    /// </summary>
    private async Task PerformRefreshAsync(CancellationToken token)
    {
        var currentFixtureIds = new HashSet<Guid>();

        // Add fixture IDs from management panel GroupViewModels
        var managementGroups = FixtureLogicalGroupsWithPoints?.Where(g => g.Group != null).Select(g => g.Group).ToList()
                               ?? new List<IFixturesLogicalGroupViewModel>();

        foreach (var group in managementGroups)
            foreach (var fixtureId in group.Fixtures)
                currentFixtureIds.Add(fixtureId);

        // Snapshot the pixel array once so the store's volatile reader isn't hit
        // on every iteration (and the grid can't change underneath us while we scan).
        var pixels = Services.LedPixelStore.Pixels;
        var pixelCount = Services.LedPixelStore.Count;

        // Build the set of fixtures already captured by the management panel.
        var managedIds = new HashSet<Guid>();
        if (FixtureLogicalGroupsWithPoints != null)
            foreach (var dataGroup in FixtureLogicalGroupsWithPoints)
                foreach (var fixtureId in dataGroup.Group.Fixtures)
                    managedIds.Add(fixtureId);

        for (var i = 0; i < pixelCount; i++)
        {
            // Selected pixels add their fixture only when no group already claims it. A fixture
            // that is both grouped and selected is already in the set from the groups above.
            if (pixels[i].IsSelected && !managedIds.Contains(pixels[i].FixtureId))
                currentFixtureIds.Add(pixels[i].FixtureId);
        }

        // With no groups and no selected pixels, nothing is pruned, so an empty refresh never
        // deletes every presenter.
        if (managementGroups.Count == 0 && currentFixtureIds.Count == 0)
        {
            // Debug is stopped only when the structure is editable. In either mode the method
            // returns here without touching the presenters.
            if (Services.ModeService.IsStructureEditable)
                await StopDebugAsync(token); // Only stop debug if we're in a mode where we should rebuild
            return;
        }

        // A null engine gives an empty list, so nothing is deleted.
        var stalePresenters = (Engine?.Presenters.Values ?? Enumerable.Empty<FixturePresenter>())
                                  .Where(p => !currentFixtureIds.Contains(p.InstanceId))
                                  .ToList();

        if (stalePresenters.Count > 0)
        {
            // Resumes off the captured context, so any code added after this await must not touch
            // UI-bound state.
            await _fixtureDeletionService.DeleteFixturesAsync(stalePresenters).ConfigureAwait(false);
        }
    }

    private async Task ExecuteActiveCanvasBundleAsync(Func<Guid, LedMappingEditBundle> createBundle)
    {
        // Does nothing without an active canvas. The bundle factory is called only after an id is
        // known.
        if (ActiveCanvas?.Id is not Guid canvasId)
            return;

        // The bundle is wrapped in one undo command, so the whole edit undoes as a single step.
        await _commandOrchestrator.ExecuteAsync(
            new BundleUndoCommand(Services.Dispatcher, createBundle(canvasId)),
            default);
    }

    private async Task RenameCanvasAsync(CanvasViewModel canvas, string newName)
    {
        try
        {
            var command = new RenameCanvasCommand(Services.Dispatcher, canvas, newName);
            await _commandOrchestrator.ExecuteAsync(command, default);
            // The list refresh and analytics run only after the rename succeeds. A failure is
            // logged and does not reach the caller.
            RefreshCanvasList();
            ReportLedMappingEvent(AnalyticsEvents.CanvasRenamed, "canvas_settings", null);
        }
        catch (Exception ex)
        {
            UiLogger?.LogException(ex);
        }
    }

    /// <summary>
    /// Presenters without a tracked entry are skipped silently, so the result can be shorter than
    /// the input.
    /// </summary>
    private IEnumerable<object> ResolveTrackedPresenters(IEnumerable<FixturePresenter> presenters)
    {
        foreach (var presenter in presenters)
        {
            if (_presentersByInstanceId.TryGetValue(presenter.InstanceId, out var tracked))
                yield return tracked;
        }
    }
}
