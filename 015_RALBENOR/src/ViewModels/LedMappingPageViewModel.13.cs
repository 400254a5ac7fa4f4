using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using DynamicData;
using DynamicData.Binding;
using RALBENOR.Data.Converters;
using RALBENOR.Data.Helpers;
using RALBENOR.Data.Services.Interfaces;
using RALBENOR.GlobalUtils.LightingEngine;
using RALBENOR.GlobalUtils.LightingEngine.Definitions.Mixer;
using RALBENOR.Models;
using RALBENOR.OutputProtocols;
using RALBENOR.Utils;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using RALBENOR.Animation.Effects;
using RALBENOR.Animation.Effects.Definitions;
using RALBENOR.Animation.Effects.Rendering;
using RALBENOR.Animation.Handler;
using RALBENOR.Animation.LedVisualisation.Components;
using RALBENOR.Animation.Services;
using RALBENOR.Audio.Hardware;
using RALBENOR.Audio.Hardware.Definitions;
using RALBENOR.Controls;
using RALBENOR.Controls.AudioLevel.Automation;
using RALBENOR.Data.Models.Framework;
using RALBENOR.Data.Prime;
using RALBENOR.Data.RenderBindingSemantics;
using RALBENOR.Data.Services;
using RALBENOR.Data.Services.Events;
using RALBENOR.Data.Services.Results;
using RALBENOR.Data.Shared;
using RALBENOR.Data.Shared.LightingEngine;
using RALBENOR.Data.Updates;
using RALBENOR.GlobalUtils;
using RALBENOR.InterperterAutomation;
using RALBENOR.InterperterAutomation.Bindings;
using RALBENOR.Plugin.Automation;
using RALBENOR.Plugin.Capability;
using RALBENOR.Plugin.Clip;
using RALBENOR.Plugin.Effect;
using RALBENOR.Plugin.Generator;
using RALBENOR.Plugin.Identity;
using RALBENOR.ReactiveUI;
using RALBENOR.ReactiveUI.Updatables.Services;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Services;
using RALBENOR.Rendering.Services.Profiling;
using RALBENOR.Services.Sequencing;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.ColorPalettes;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.VstPlugin;
using RALBENOR.VstPlugin.Helpers;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using OxyPlot;
using OxyPlot.Series;
using System.Text.Json;
using RALBENOR.Data.Models.State;
using RALBENOR.MVVM.Themes;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Animation;
using RALBENOR.Rendering.Versioning;
using RALBENOR.Data.Models.Serialization.Models;
using RALBENOR.Utils.Analytics.Events;
using RALBENOR.Utils.DisplayEnvironment;
using RALBENOR.Utils.Downloads;
using RALBENOR.Utils.Scripting;
using RALBENOR.Utils.System;
using RALBENOR.Utils.Undo;
using ReactiveCommand = ReactiveUI.ReactiveCommand;
using RALBENOR.ViewModels.Services;
using RALBENOR.ViewModels.Show;
using RALBENOR.Rendering.BlendModes;
using RALBENOR.Rendering.Hardware;
using RALBENOR.Rendering.Hardware.Definitions;
using RALBENOR.Rendering.Hardware.Definitions.Components;

namespace RALBENOR.ViewModels;

public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel, ILedMappingPageViewModel, RALBENOR.Utils.LedMapping.IAddStripAssistant, RALBENOR.ViewModels.Show.IGroupMultiSelectActions, RALBENOR.Data.Services.IShowSessionParticipant
{
    /// <summary>
    /// Opens the chosen canvas in the side editor, then writes a log entry naming it. The log entry
    /// is written only after the add call completes, so a call that throws leaves no "Selected"
    /// entry behind.
    /// </summary>
    public async Task SelectCanvasAsync(RALBENOR.ViewModels.Controls.LedMapping.CanvasViewModel canvas)
    {
        // ConfigureAwait(true) resumes on the captured context, which is the UI thread when this
        // is called from the page. Code after this await can then touch view-model state without
        // dispatching. The call is flagged as user-initiated.
        await AddChildviewModelAsync(canvas, user: true).ConfigureAwait(true);
        // The null-conditional skips logging when UiLogger is null, and selection still succeeds.
        // Reading canvas.Name here assumes canvas is non-null; a null canvas would fail at this
        // line unless the add call already threw.
        UiLogger?.LogInfo($"Selected canvas '{canvas.Name}'");
    }
}
