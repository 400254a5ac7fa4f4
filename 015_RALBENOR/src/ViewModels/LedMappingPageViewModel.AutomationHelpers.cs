/*
 * Sets up the multi-canvas render service that produces the preview: it is resolved from the app
 * container and initialized, then given the current preview resolution and canvas-merge setting,
 * and wired to the scene-parameter automation service through two delegates so rendering can read
 * computed automation values. It is then started and canvas rendering is set up. Any exception
 * along the way is logged and swallowed, so the caller never sees a startup failure.
 */
using Microsoft.Extensions.DependencyInjection;
using RALBENOR.Commands.Specific;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Services;
using RALBENOR.Utils.LedMapping;
using RALBENOR.ViewModels.Controls.LedMapping;
using RalvoVo.Contracts.Analytics;
using OxyPlot.Axes;
using OxyPlot.Series;
using ReactiveUI;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel {

    /// <summary>
    /// Initializes the production rendering service, sets preview resolution,
    /// and wires up automation delegates.
    /// </summary>
    private async Task InitializeProductionRenderingAsync()
    {
        try
        {
            _productionRenderService = RALBENOR.App.Services.GetRequiredService<RALBENOR.Rendering.Services.IMultiCanvasRenderService>();
            // Resumes on the captured context, so the property notification and the remaining
            // setup run on the caller's thread.
            await _productionRenderService.InitializeAsync().ConfigureAwait(true);
            this.RaisePropertyChanged(nameof(PreviewOutput));

            _productionRenderService.SetPreviewResolution(_selectedPreviewResolution.Width, _selectedPreviewResolution.Height);
            _productionRenderService.SetPreviewMergeCanvases(_mergeCanvases);
            
            var automationService = Services.SceneParameterAutomationService;
            // Rendering queries an automated byte value by id and name; null means no computed
            // value.
            var automationProvider = new Func<Guid, string, byte?>(automationService.GetComputedValue);

            _productionRenderService.AutomationValueProvider = automationProvider;
            _productionRenderService.ActiveAutomationsProvider = automationService.GetActiveAutomations;
            _productionRenderService.Start();
            
            InitializeCanvasRendering();
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
        }
    }
}
