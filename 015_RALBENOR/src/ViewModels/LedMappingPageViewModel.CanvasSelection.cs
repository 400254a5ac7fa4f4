/*
 * Selects a canvas from any calling thread by running the synchronous SelectCanvas on the Avalonia
 * UI thread, awaiting it, and then logging the canvas name.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using DynamicData;
using DynamicData.Binding;
using RALBENOR.Models;
using RALBENOR.Utils;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using RALBENOR.Data.Services;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Services;
using RALBENOR.Utils.Analytics;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.VstPlugin;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using OxyPlot;
using OxyPlot.Series;
using System.Text.Json;
using RALBENOR.Data.Models.State;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Animation;
using ReactiveCommand = ReactiveUI.ReactiveCommand;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, RALBENOR.Utils.LedMapping.IAddStripAssistant, RALBENOR.ViewModels.Show.IGroupMultiSelectActions, RALBENOR.Data.Services.IShowSessionParticipant
{
    /// <summary>
    /// The returned task completes only after SelectCanvas has finished on the UI thread, so
    /// callers may rely on the selection having been applied.
    /// </summary>
    public async Task SelectCanvasAsync(RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvas)
    {
        // Awaiting InvokeAsync keeps the log after the selection and lets an exception from
        // SelectCanvas reach the caller.
        await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => SelectCanvas(canvas));
        // When UiLogger is null, nothing is logged.
        UiLogger?.LogInfo($"Selected canvas '{canvas.Name}'");
    }
}
