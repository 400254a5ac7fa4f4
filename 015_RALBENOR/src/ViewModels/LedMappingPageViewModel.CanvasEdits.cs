/*
 * Wraps canvas edits as undoable commands sent through the shared command orchestrator, and maps
 * presenters to their tracked fixture objects.
 */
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
    /// Does nothing if no canvas is active or the active canvas has no id; otherwise the factory
    /// gets that id, and its bundle runs as a single undoable command.
    /// </summary>
    private async Task ExecuteActiveCanvasBundleAsync(Func<Guid, LedMappingEditBundle> createBundle)
    {
        if (ActiveCanvas?.Id is not Guid canvasId)
            return;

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
            // Canvases is re-announced and analytics reported only after the command finishes; an
            // exception skips both and is only logged.
            this.RaisePropertyChanged(nameof(Canvases));
            ReportLedMappingEvent(AnalyticsEvents.CanvasRenamed, "canvas_settings", null);
        }
        catch (Exception ex)
        {
            UiLogger?.LogException(ex);
        }
    }

    /// <summary>
    /// Lazy: ledMappedFixtures is read during enumeration, and presenters whose InstanceId has no
    /// entry are skipped.
    /// </summary>
    private IEnumerable<object> ResolveTrackedPresenters(IEnumerable<FixturePresenter> presenters)
    {
        foreach (var presenter in presenters)
        {
            if (ledMappedFixtures.TryGetValue(presenter.InstanceId, out var tracked))
                yield return tracked;
        }
    }
}
