using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Animation;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Outputs;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;

namespace RALBENOR.Rendering.Services;

/// <summary>
/// Service for multi-canvas rendering and sampling support.
/// </summary>
public interface IMultiCanvasRenderService : IDisposable
{
    /// <summary>
    /// Complete this before Start; Start and Stop then drive the render loop.
    /// </summary>
    public Task InitializeAsync(CancellationToken ct = default);
    void Start();
    void Stop();
    bool IsRunning { get; }
    /// <summary>
    /// Engine that merges LED pixel data across canvases.
    /// </summary>
    LedMergeEngine LedMergeEngine { get; }
    
    /// <summary>
    /// The RHI engine the canvases render through.
    /// </summary>
    RhiEngine RhiEngine { get; }

    /// <summary>Queue a work item to run on the render thread.</summary>
    Task QueueRenderThreadAsync(Action work, CancellationToken ct = default);
    /// <summary>Queue a work item to run on the render thread (fire-and-forget).</summary>
    void QueueRenderThread(Action work);

    /// <summary>
    /// Pixel index store used for LED mapping.
    /// </summary>
    void SetPixelIndex(RALBENOR.Data.Models.LedMapping.LedPixelStore pixelIndex);

    /// <summary>
    /// Publishes pixels for a show canvas by Guid; UnpublishCanvasPixels takes them back out.
    /// </summary>
    void PublishCanvasPixels(Guid showCanvasId, LedPixelStore pixels);
    void UnpublishCanvasPixels(Guid showCanvasId);

    /// <summary>
    /// Canvases are keyed by string canvasId; showCanvasId links the canvas to show data. Optional
    /// source, parameters and alpha set its starting state.
    /// </summary>
    Task CreateCanvasRenderingAsync(
        string canvasId,
        string canvasName,
        Guid showCanvasId,
        RenderConfiguration config,
        ILedHighlightService? highlightService = null,
        IContentSource? initialSource = null,
        IReadOnlyDictionary<string, byte>? initialParameters = null,
        double? initialAlpha = null);

    /// <summary>
    /// Remove a canvas rendering from service management.
    /// </summary>
    Task RemoveCanvasRenderingAsync(string canvasId);
    /// <summary>
    /// Applies a new configuration to an existing canvas.
    /// </summary>
    Task ResizeCanvasAsync(string canvasId, RenderConfiguration newConfig);
    /// <summary>
    /// Ids of the canvases registered now.
    /// </summary>
    IReadOnlyList<string> GetCanvasIds();
    /// <summary>
    /// Fire-and-forget form; use SetCanvasSourceAsync to know when the swap has been applied.
    /// </summary>
    void SetCanvasSource(string canvasId, IContentSource source);
    /// <summary>Awaitable variant of <see cref="SetCanvasSource"/>.</summary>
    Task SetCanvasSourceAsync(string canvasId, IContentSource source);
    /// <summary>The source currently driving a registered canvas, or null.</summary>
    IContentSource? GetCanvasSource(string canvasId);
    /// <summary>Per-canvas color grade.</summary>
    CanvasColorGrade GetCanvasColorGrade(string canvasId);
    /// <summary>
    /// Chooses the canvas the preview shows when merging is off.
    /// </summary>
    void SetActiveForPreview(string canvasId);

    /// <summary> Sets the preview pane's render dimensions. </summary>
    void SetPreviewResolution(int width, int height);

    /// <summary>Sets whether preview merge draws all canvases or only <see cref="ActivePreviewCanvasId"/>.</summary>
    void SetPreviewMergeCanvases(bool merge);

    /// <summary>
    /// Pausing the preview does not pause canvas playback.
    /// </summary>
    void SetPreviewPaused(bool paused);
    string? ActivePreviewCanvasId { get; }

    /// <summary>
    /// The Avalonia preview output that SetPreviewResolution and the preview merge settings
    /// control.
    /// </summary>
    AvaloniaPreviewOutput PreviewOutput { get; }

    /// <summary>
    /// Adds an output target for a canvas.
    /// Returns a disposable handle.
    /// </summary>
    Task<IDisposable> AddOutputTargetAsync(string canvasId, IOutputTarget output, CancellationToken ct = default);
    /// <summary>
    /// Removes by output id; disposing the handle returned on add removes it as well.
    /// </summary>
    Task RemoveOutputTargetAsync(string canvasId, string outputId, CancellationToken ct = default);
    
    /// <summary>
    /// Playing state can also follow the mode from SetCanvasPlaybackMode.
    /// </summary>
    void SetCanvasPlaying(string canvasId, bool isPlaying);
    bool IsCanvasPlaying(string canvasId);
    void PauseAll();
    void ResumeAll();

    /// <summary>
    /// Sets how the engine determines whether this canvas's content source is playing or
    /// halted.
    /// </summary>
    void SetCanvasPlaybackMode(string canvasId, PlaybackMode mode);

    /// <summary>Gets the current playback mode for a canvas.</summary>
    PlaybackMode GetCanvasPlaybackMode(string canvasId);

    /// <summary>
    /// Requests a resolution optimization for a canvas.
    /// </summary>
    void RequestResolutionOptimization(string canvasId);

    /// <summary>
    /// Gets the current ElapsedTime from a canvas source.
    /// </summary>
    double GetCanvasContentElapsedTime(string canvasId);

    /// <summary>
    /// Sets the ElapsedTime on a canvas source (e.g. video scrubbing, shader time).
    /// </summary>
    void SetCanvasContentElapsedTime(string canvasId, double elapsedTime);

    /// <summary>
    /// Links the canvas to a stored configuration by Guid.
    /// </summary>
    void SetCanvasConfigStoreId(string canvasId, Guid configStoreId);

    /// <summary>
    /// Check before CreateCanvasRenderingAsync so canvas ids are not reused.
    /// </summary>
    bool IsCanvasIdInUse(string canvasId);

    /// <summary>
    /// Applies parameter values to a canvas.
    /// </summary>
    void ApplySceneParameters(string canvasId, IReadOnlyDictionary<string, byte> parameterValues);

    /// <summary>
    /// True while a transition plan is still running on the canvas.
    /// </summary>
    bool IsTransitionInFlight(string canvasId);

    /// <summary>Current runtime opacity for a canvas (0-1).</summary>
    double GetCanvasAlpha(string canvasId);

    /// <summary>
    /// Set canvas opacity/alpha.
    /// </summary>
    void SetCanvasAlpha(string canvasId, double alpha);

    /// <summary> Single-parameter setter for live automation. </summary>
    void ApplySingleParameter(string canvasId, string parameterName, byte value);

    /// <summary>
    /// Returns the current render state of a canvas.
    /// </summary>
    Task<CanvasRenderState?> GetCanvasRenderStateAsync(string canvasId);

    /// <summary>
    /// Runs a transition on the canvas; IsTransitionInFlight reports it until it finishes.
    /// </summary>
    Task ApplyTransitionPlanAsync(string canvasId, TransitionPlan plan);

    /// <summary> Keyframe automation hook resolving live parameter values. </summary>
    Func<Guid, string, byte?>? AutomationValueProvider { set; }

    /// <summary>
    /// Provides the active keyframe automations.
    /// </summary>
    Func<IReadOnlyCollection<KeyValuePair<(Guid CanvasId, string ParameterName), byte>>>? ActiveAutomationsProvider { set; }

}
