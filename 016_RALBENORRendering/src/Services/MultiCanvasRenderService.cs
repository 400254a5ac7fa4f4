/*
 * Runs several named canvases on one shared render engine and GPU layer, and routes each canvas's
 * frames to its own LED mapping output, to a shared preview and to any extra outputs a caller
 * registers. InitializeAsync must finish before canvases, resizes or outputs are set up; those
 * methods await the same completion signal. Canvases are held by string id in a concurrent map,
 * and each also carries a show canvas Guid (ConfigStoreId) that keys the published pixel layouts
 * and the automation values. Work that touches outputs is queued onto the engine's render thread.
 * On every frame the engine calls back into OnFrame, which pushes held automation values into
 * scene knobs. Dispose stops the loop, releases the LED outputs and then the engines.
 */
using System.Collections.Concurrent;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Services;
using RALBENOR.Data.Time;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Animation;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Core.Transitions;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Outputs;
using RALBENOR.Rendering.Scenes;
using RALBENOR.Rendering.Sources.Rhi;
using RALBENOR.Utils.Analytics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.CompilerServices;

namespace RALBENOR.Rendering.Services;

/// <summary>
///     Multi-canvas render service implementation.
/// </summary>
public sealed partial class MultiCanvasRenderService : IMultiCanvasRenderService, IDisposable
{
    /// <summary>
    /// Knob lookups cached per scene instance; the weak table lets an entry go away once its scene
    /// is no longer referenced elsewhere, so the cache does not keep old scenes alive.
    /// </summary>
    private readonly ConditionalWeakTable<IRhiScene, Dictionary<string, SceneKnob>> _sceneKnobCache = new();
    private readonly ILogger<MultiCanvasRenderService> _logger;
    /// <summary>
    /// Owns the render loop, canvas GPU state, the merge engine and the render thread queue that
    /// most methods delegate to.
    /// </summary>
    private readonly CanvasRenderEngine _engine;
    private readonly RhiEngine                         _rhiEngine;
    /// <summary>
    /// Render states keyed by the caller's canvas id string; every lookup in this class goes
    /// through this map.
    /// </summary>
    private readonly ConcurrentDictionary<string, CanvasRenderState> _canvases = new();
    /// <summary>
    /// One LED mapping output per canvas, under the same key as in the canvas map, kept so removal
    /// and disposal can reach it.
    /// </summary>
    private readonly ConcurrentDictionary<string, LedMappingOutput> _ledOutputs = new();

    // Cross-canvas pixel publication: each show canvas owns a pixel layout that its
    // LED output reads from, and the set below tracks the canvases currently publishing.
    private readonly object _pixelGate = new();
    /// <summary>
    /// Keyed by show canvas Guid, not by canvas id, so several canvases sharing one show canvas
    /// share one layout object. Guarded by _pixelGate.
    /// </summary>
    private readonly Dictionary<Guid, CanvasPixelLayout> _pixelLayouts = new();
    /// <summary>
    /// Guarded by _pixelGate along with the layouts.
    /// </summary>
    private readonly HashSet<Guid> _publishingCanvases = new();

    // Completed once initialization has finished; canvas and output work waits on it.
    private readonly TaskCompletionSource _initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Single preview output, created during initialization; it is either attached to one canvas or
    /// registered as a merged output across all canvases.
    /// </summary>
    private AvaloniaPreviewOutput? _previewOutput;
    /// <summary>
    /// Canvas the preview is attached to in single mode; null when there are no canvases to show.
    /// </summary>
    private string? _activePreviewCanvasId;
    /// <summary>
    /// Set only at the end of a successful initialization; Start checks it.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Set before initialization runs so a second InitializeAsync call waits instead of starting
    /// again.
    /// </summary>
    private bool _initializationStarted;
    /// <summary>
    /// Once set, public methods either throw ObjectDisposedException or quietly return, depending
    /// on the method.
    /// </summary>
    private bool _disposed;
    private readonly IBackgroundWork _backgroundWork;

    // Supplies a parameter's held automation value. While it returns a value,
    // single-parameter updates for that parameter are not applied.
    private Func<Guid, string, byte?>? _automationValueProvider;

    // Supplies the automation values currently held, keyed by show canvas and parameter.
    private Func<IReadOnlyCollection<KeyValuePair<(Guid CanvasId, string ParameterName), byte>>>? _activeAutomationsProvider;

    /// <summary>
    /// Every dependency is optional: a null logger factory logs nowhere, and missing engine or
    /// background-work instances are created here.
    /// </summary>
    public MultiCanvasRenderService(
        ILoggerFactory? loggerFactory = null,
        RhiEngine? rhiEngine = null,
        IRenderLoopDriver? renderLoopDriver = null,
        IBackgroundWork? backgroundWork = null)
    {
        var log = loggerFactory ?? NullLoggerFactory.Instance;
        _logger = log.CreateLogger<MultiCanvasRenderService>();

        _backgroundWork = backgroundWork ?? new TaskRunBackgroundWork();

        _rhiEngine = rhiEngine ?? new RhiEngine();

        // The canvas engine gets its own logger from the same factory and shares the GPU engine
        // built above.
        _engine = new CanvasRenderEngine(_rhiEngine, log.CreateLogger<CanvasRenderEngine>(), renderLoopDriver);
        // Hooks the per-frame automation pass into the render loop.
        _engine.OnFrameCallback = OnFrame;
    }

    public RhiEngine RhiEngine => _rhiEngine;

    /// <summary>
    /// Runs work on the render thread; the returned task finishes when the engine has run it.
    /// </summary>
    public Task QueueRenderThreadAsync(Action work, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        return _engine.QueueRenderThreadAsync(work, ct);
    }

    /// <summary>
    /// Queues work on the render thread without waiting for it.
    /// </summary>
    public void QueueRenderThread(Action work)
    {
        ThrowIfDisposed();
        _engine.QueueRenderThread(work);
    }

    /// <summary>
    /// Waits or runs the one-time setup; completing or faulting _initialized releases every method
    /// blocked on it.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();

        // A second caller waits for the first initialization instead of repeating it.
        if (_initializationStarted)
        {
            // If the first run failed, this rethrows its exception here as well.
            await _initialized.Task;
            return;
        }

        _initializationStarted = true;

        try
        {
            await InitializeCoreAsync();
            // Only after a successful run do waiting canvas and output calls continue.
            _initialized.TrySetResult();
        }
        catch (Exception ex)
        {
            // Faults the signal so waiters see the same exception instead of hanging, then
            // rethrows to this caller.
            _initialized.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    ///     Brings up the renderer, pre-compiles every scene-provider pipeline so selecting a new
    ///     scene is fast, then creates the preview output.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        // Steps run in order: GPU engine first, since prewarming and the preview both read its
        // Rhi.
        _logger.LogInformation("Prewarming scene pipelines...");
        _rhiEngine.Initialize();

        try
        {
            // A failed prewarm is logged and swallowed; initialization carries on, only without
            // precompiled pipelines.
            await ScenePipelinePrewarmer.PrewarmAllAsync(_rhiEngine.Rhi!, backgroundWork: _backgroundWork).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scene pipeline prewarm failed.");
        }

        // The canvas engine comes up after the GPU engine so it can use its Rhi.
        _engine.Initialize();

        // Created last so the preview is bound to an already initialized Rhi.
        _previewOutput = new AvaloniaPreviewOutput { Id = PreviewOutputId };
        _previewOutput.SetRhi(_rhiEngine.Rhi!);

        // From here Start is allowed.
        _isInitialized = true;
        _logger.LogInformation("Initialized.");
    }

    /// <summary>
    /// Requires a finished initialization; calling it while the loop runs does nothing.
    /// </summary>
    public void Start()
    {
        ThrowIfDisposed();
        ThrowIfNotInitialized();

        if (_engine.IsRunning)
        {
            return;
        }

        _logger.LogInformation("Starting.");
        _engine.Start();
    }

    /// <summary>
    /// Unlike Start, this neither throws on disposal nor checks initialization.
    /// </summary>
    public void Stop()
    {
        // Safe to call after disposal; Dispose halts the engine loop directly after setting
        // _disposed.
        if (_disposed) return;
        _logger.LogInformation("Stopping.");
        _engine.Stop();
    }

    public bool IsRunning => _engine.IsRunning;

    /// <summary>
    /// Exposes the engine's merge engine, the same instance every LED output is given.
    /// </summary>
    public RALBENOR.Rendering.Core.LedMergeEngine LedMergeEngine => _engine.MergeEngine;

    /// <summary>Feeds the shared sparse LED pixel index into the merge engine.</summary>
    public void SetPixelIndex(LedPixelStore pixelIndex)
    {
        ArgumentNullException.ThrowIfNull(pixelIndex);
        _engine.SetPixelIndex(pixelIndex);
    }

    #region Cross-canvas pixel publication

    /// <summary>
    ///     Publishes a show canvas's filled LED pixels for co-resident canvases this
    ///     service renders.
    /// </summary>
    public void PublishCanvasPixels(Guid showCanvasId, LedPixelStore pixels)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        lock (_pixelGate)
        {
            GetPixelLayout(showCanvasId).ReplacePixels(pixels);
            _publishingCanvases.Add(showCanvasId);
        }
    }

    /// <summary>Stops publishing a canvas's pixels and drops its layout.</summary>
    public void UnpublishCanvasPixels(Guid showCanvasId)
    {
        lock (_pixelGate)
        {
            _publishingCanvases.Remove(showCanvasId);
            RemovePixelLayout(showCanvasId);
        }
    }

    /// <summary>
    /// Get-or-create; callers must hold _pixelGate since the dictionary is not thread safe.
    /// </summary>
    private CanvasPixelLayout GetPixelLayout(Guid showCanvasId)
    {
        if (!_pixelLayouts.TryGetValue(showCanvasId, out var layout))
        {
            _pixelLayouts[showCanvasId] = layout = new CanvasPixelLayout();
        }
        return layout;
    }

    /// <summary>
    /// Creates an empty layout if the show canvas has not published yet, so an output attached
    /// before the first publication still sees later ones.
    /// </summary>
    private void AttachPixelReader(string canvasId, LedMappingOutput output, Guid showCanvasId)
    {
        CanvasPixelLayout layout;
        lock (_pixelGate)
        {
            layout = GetPixelLayout(showCanvasId);
        }
        // Hand over the live layout, not a snapshot, so later publications reach the output.
        output.SetPixelLayout(layout);
    }

    #endregion

    /// <summary>
    /// Waits for initialization, builds the GPU render state, then wires an LED output to it and to
    /// the show canvas's pixel layout. An empty id throws; a duplicate id logs a warning and
    /// returns without touching the existing canvas.
    /// </summary>
    public async Task CreateCanvasRenderingAsync(
        string canvasId,
        string canvasName,
        Guid showCanvasId,
        RenderConfiguration config,
        ILedHighlightService? highlightService = null,
        IContentSource? initialSource = null,
        IReadOnlyDictionary<string, byte>? initialParameters = null,
        double? initialAlpha = null)
    {
        ThrowIfDisposed();

        // Wait for service initialization before creating GPU resources.
        await _initialized.Task;

        if (string.IsNullOrEmpty(canvasId))
        {
            // Checked after the initialization wait, so a bad id is only reported once the service
            // is ready.
            throw new ArgumentException("Cannot be null or empty.", nameof(canvasId));
        }

        // A duplicate id logs a warning and returns here without error, before any GPU state is
        // made.
        if (_canvases.ContainsKey(canvasId))
        {
            _logger.LogWarning("Canvas already exists: {CanvasId}", canvasId);
            return;
        }

        _logger.LogInformation("Creating canvas: {CanvasName} ({CanvasId})", canvasName, canvasId);

        // 1. Create Headless Render State (GPU) with optional initial content source
        var renderState = await _engine.AddCanvasAsync(canvasId, canvasName, config, initialSource, initialParameters, initialAlpha);
        // Links the string id to the show canvas Guid; the pixel layouts, the automation pass and
        // canvas removal all look canvases up by this value.
        renderState.ConfigStoreId = showCanvasId;
        _canvases[canvasId] = renderState;

        // 1b. Register LED mapping output for physical controller support.
        var ledOutput = new LedMappingOutput { Id = $"led:{canvasId}" };
        ledOutput.SetMergeEngine(_engine.MergeEngine);
        AttachPixelReader(canvasId, ledOutput, showCanvasId);
        // After the initialization wait above, the GPU engine is normally already up, so the
        // output gets the Rhi here.
        if (_rhiEngine.IsInitialized)
        {
            ledOutput.SetRhi(_rhiEngine.Rhi!);
        }

        if (highlightService is not null)
        {
            ledOutput.SetHighlightService(highlightService);
        }

        // Stored before being added to the render state so removal can find it by canvas id.
        _ledOutputs[canvasId] = ledOutput;
        renderState.AddOutput(ledOutput);

        // Asks the state to recompute its render resolution now that it has an extra output.
        renderState.RequestResolutionOptimization();

        // Select as active preview if first canvas
        if (_activePreviewCanvasId == null) SetActiveForPreview(canvasId);

        _logger.LogInformation("Created canvas: {CanvasName}", canvasName);
    }

    /// <summary>
    /// Null or empty ids are ignored and unknown ids only log. The canvas is taken out of the map
    /// first, so other calls stop finding it, then its outputs are detached, the engine drops it,
    /// and finally its LED output is disposed on the render thread.
    /// </summary>
    public async Task RemoveCanvasRenderingAsync(string canvasId)
    {
        ThrowIfDisposed();

        if (!string.IsNullOrEmpty(canvasId))
        {
            if (_canvases.TryRemove(canvasId, out var renderState))
            {
                _logger.LogInformation("Removed canvas: {CanvasId}", canvasId);

                LedMappingOutput? ledOutput = null;

                try
                {
                    // If this canvas held the preview, the preview moves to whichever remaining
                    // canvas the map yields first, or to none.
                    if (_activePreviewCanvasId == canvasId)
                    {
                        if (_previewOutput != null)
                        {
                            renderState.RemoveOutput(_previewOutput);
                        }

                        _activePreviewCanvasId = null;
                        var next = _canvases.Keys.FirstOrDefault();
                        if (next != null) SetActiveForPreview(next);
                    }

                    if (_ledOutputs.TryRemove(canvasId, out ledOutput))
                    {
                        renderState.RemoveOutput(ledOutput);
                    }

                    // The removed state is already gone from the map, so this check counts only
                    // the remaining canvases.
                    lock (_pixelGate)
                    {
                        // Drops the layout by show canvas id only once no remaining canvas shares
                        // that id, so their LED outputs keep receiving publications.
                        if (!_canvases.Values.Any(s => s.ConfigStoreId == renderState.ConfigStoreId))
                        {
                            RemovePixelLayout(renderState.ConfigStoreId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Detach errors are logged and removal goes on, so the engine still releases
                    // the canvas.
                    _logger.LogError(ex, "Error detaching canvas outputs.");
                }

                await _engine.RemoveCanvasAsync(renderState);

                if (ledOutput != null)
                {
                    // Disposed on the render thread after the engine has dropped the canvas.
                    await _engine.QueueRenderThreadAsync(() => ledOutput.Dispose());
                }

                _logger.LogInformation("Destroyed canvas: {CanvasId}", canvasId);
            }
            else
            {
                _logger.LogWarning("Canvas not found for removal: {CanvasId}", canvasId);
            }
        }
    }

    /// <summary>
    /// Waits for initialization like creation does; unknown ids only log a warning.
    /// </summary>
    public async Task ResizeCanvasAsync(string canvasId, RenderConfiguration newConfig)
    {
        ThrowIfDisposed();

        await _initialized.Task;

        if (_canvases.TryGetValue(canvasId, out var renderState))
        {
            await _engine.ResizeCanvasAsync(renderState, newConfig);
        }
        else
        {
            _logger.LogWarning("Canvas not found for resizing: {CanvasId}", canvasId);
        }
    }

    /// <summary>
    /// Returns a copy, so callers can iterate while canvases are added or removed.
    /// </summary>
    public IReadOnlyList<string> GetCanvasIds()
    {
        return _canvases.Keys.ToList();
    }

    /// <summary>
    /// Swaps the source in place on the calling thread. The old source is disposed unless it is the
    /// same instance; a null source clears the canvas and disposes the old one.
    /// </summary>
    public void SetCanvasSource(string canvasId, IContentSource source)
    {
        if (_disposed) return;

        if (_canvases.TryGetValue(canvasId, out var renderState))
        {
            // Dispose previous source if it's different
            if (renderState.Source != null && !ReferenceEquals(renderState.Source, source))
            {
                renderState.Source.Dispose();
            }

            renderState.Source = source;
            _logger.LogDebug("Source set for canvas {CanvasId}: {SourceType}", canvasId, source?.GetType().Name ?? "null");
        }
        else
        {
            _logger.LogWarning("Cannot set source - canvas not found: {CanvasId}", canvasId);
        }
    }

    /// <summary>
    /// Hands the swap to the engine's queue and returns once the engine has processed it, instead
    /// of setting the field directly like SetCanvasSource.
    /// </summary>
    public async Task SetCanvasSourceAsync(string canvasId, IContentSource source)
    {
        if (_disposed)
        {
            return;
        }

        if (!_canvases.TryGetValue(canvasId, out var renderState))
        {
            _logger.LogWarning("Cannot set source - canvas not found: {CanvasId}", canvasId);
            return;
        }

        await _engine.QueueSourceChangeAsync(renderState, source).ConfigureAwait(false);
        _logger.LogDebug("Source set for canvas {CanvasId}: {SourceType}", canvasId, source?.GetType().Name ?? "null");
    }

    public IContentSource? GetCanvasSource(string canvasId)
    {
        return _canvases.TryGetValue(canvasId, out var renderState) ? renderState.Source : null;
    }

    public CanvasColorGrade? GetCanvasColorGrade(string canvasId)
    {
        return _canvases.TryGetValue(canvasId, out var renderState) ? renderState.ColorGrade : null;
    }

    /// <summary>
    /// Always records the new id. Outputs are moved only in single mode and only when the id
    /// changes; the remove and add run on the render thread and are not awaited, so the switch
    /// lands after this method returns.
    /// </summary>
    public void SetActiveForPreview(string? canvasId)
    {
        if (_disposed) return;

        var oldId = _activePreviewCanvasId;
        _activePreviewCanvasId = canvasId;

        // In merged mode the preview already shows every canvas, so only the recorded id changes.
        if (_previewOutput != null && !_previewOutput.MergeAllCanvases)
        {
            if (oldId != canvasId)
            {
                // Swap Output Target
                if (oldId != null && _canvases.TryGetValue(oldId, out var oldState))
                {
                    _ = _engine.QueueRenderThreadAsync(() =>
                    {
                        oldState.RemoveOutput(_previewOutput);
                        oldState.RequestResolutionOptimization(); // Update size for single view
                    });
                }

                if (canvasId != null && _canvases.TryGetValue(canvasId, out var newState))
                {
                    _ = _engine.QueueRenderThreadAsync(() =>
                    {
                        newState.AddOutput(_previewOutput);
                        newState.RequestResolutionOptimization(); // Update size for single view
                    });
                }
            }
        }
    }

    /// <summary>
    /// Switches the preview between one attached canvas and a merged output of all canvases. Render
    /// thread work and engine registration are started and not awaited.
    /// </summary>
    public void SetPreviewMergeCanvases(bool merge)
    {
        if (_disposed) return;

        if (_previewOutput is null)
        {
            _logger.LogWarning("SetPreviewMergeCanvases called before preview output created");
            return;
        }

        // Recorded before the no-op early return and the first-found fallback below
        // resolves them, so the trail shows what was asked and the canvas count it was asked of.
        Breadcrumbs.Drop("multi-canvas-previews", $"SetPreviewMergeCanvases(merge: {merge})",
            $"mergeAllCanvases: {_previewOutput.MergeAllCanvases} -> {merge}, activePreviewCanvas: {_activePreviewCanvasId ?? "<none>"}, canvases: {_canvases.Count}");

        // Asking for the mode already in force does nothing further.
        if (_previewOutput.MergeAllCanvases == merge) return;

        if (merge)
        {
            // Switching to MERGE mode FROM single mode
            if (_activePreviewCanvasId != null && _canvases.TryGetValue(_activePreviewCanvasId, out var activeState))
            {
                _ = _engine.QueueRenderThreadAsync(() =>
                {
                    activeState.RemoveOutput(_previewOutput);
                });
            }

            // The flag is set before registration so the engine sees a merged output.
            _previewOutput.MergeAllCanvases = true;

            _ = _engine.RegisterMergedOutputAsync(_previewOutput);
        }
        else
        {
            // Switching to SINGLE mode
            _ = _engine.UnregisterMergedOutputAsync(_previewOutput);
            _previewOutput.MergeAllCanvases = false;

            // Returning to single mode reuses the last active canvas, or else the first one the
            // map yields; with no canvases the preview stays detached.
            var target = _activePreviewCanvasId ?? _canvases.Keys.FirstOrDefault();
            if (target != null && _canvases.TryGetValue(target, out var targetState))
            {
                _activePreviewCanvasId = target;
                _ = _engine.QueueRenderThreadAsync(() =>
                {
                    targetState.AddOutput(_previewOutput);
                });
            }
        }

        _logger.LogInformation("Multi-canvas preview: {Mode}", merge);
    }

    public void SetPreviewPaused(bool paused)
    {
        if (_disposed) return;
        _previewOutput?.SetPreviewPaused(paused);
    }

    /// <summary>
    /// Changing the preview size can change each canvas's best render resolution, so every canvas
    /// is asked to recompute.
    /// </summary>
    public void SetPreviewResolution(int width, int height)
    {
        if (_disposed) return;

        if (_previewOutput is not null)
        {
            _previewOutput.SetPreviewResolution(width, height);

            // Re-evaluate optimization for all canvases since preview target may have changed
            foreach (var canvasId in _canvases.Keys)
            {
                RequestResolutionOptimization(canvasId);
            }

            _logger.LogInformation("Preview resolution set to {Width}x{Height}", width, height);
        }
        else
        {
            _logger.LogWarning("SetPreviewResolution called before preview output created");
        }
    }

    public string? ActivePreviewCanvasId => _activePreviewCanvasId;

    public AvaloniaPreviewOutput? PreviewOutput => _previewOutput;

    /// <summary>
    /// Initializes the output on the thread pool, then either registers it with the engine as
    /// merged or attaches it to the named canvas on the render thread. The returned handle undoes
    /// this once when disposed.
    /// </summary>
    public async Task<IDisposable> AddOutputTargetAsync(string canvasId, IOutputTarget output, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        // Wait for initialization like other methods
        await _initialized.Task;

        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }

        // Initialize the output on a worker thread.
        await Task.Run(() => output.Initialize(), ct).ConfigureAwait(false);

        // Merged outputs capture across canvases, so canvasId is used only for logging and the
        // handle.
        var isMerged = output.MergeAllCanvases;
        if (isMerged)
        {
            await _engine.RegisterMergedOutputAsync(output).ConfigureAwait(false);
            _logger.LogInformation("Added merged output {OutputId} for canvas {CanvasId} (cross-canvas capture)", output.Id, canvasId);
        }
        else
        {
            // Enqueue the AddOutput call on the render thread via the canvas state
            if (!_canvases.TryGetValue(canvasId, out var state))
            {
                // Reached after output.Initialize has already run; the initialized output is not
                // attached anywhere.
                throw new InvalidOperationException($"Canvas not found: {canvasId}");
            }

            await _engine.QueueRenderThreadAsync(() => state.AddOutput(output), ct).ConfigureAwait(false);
            _logger.LogInformation("Added output {OutputId} to canvas {CanvasId}", output.Id, canvasId);
        }

        return new OutputTargetHandle(this, canvasId, output.Id, output, isMerged);
    }

    /// <summary>
    /// Remembers how an output was added so Dispose can undo it the same way.
    /// </summary>
    private sealed class OutputTargetHandle : IDisposable
    {
        private readonly MultiCanvasRenderService _owner;
        private readonly string _canvasId;
        private readonly string _outputId;
        private readonly IOutputTarget? _mergedOutput;
        private readonly bool _isMerged;
        /// <summary>
        /// 0 while live, 1 after Dispose; changed only through Interlocked.
        /// </summary>
        private int _disposed;

        public OutputTargetHandle(
            MultiCanvasRenderService owner, string canvasId, string outputId,
            IOutputTarget? mergedOutput = null, bool isMerged = false)
        {
            _owner = owner;
            _canvasId = canvasId;
            _outputId = outputId;
            _mergedOutput = mergedOutput;
            _isMerged = isMerged;
        }

        public void Dispose()
        {
            // Only the first Dispose call gets past this, even when several threads call it at
            // once.
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0) return;

            if (_isMerged && _mergedOutput != null)
            {
                // Merged outputs are removed from the engine, not from a canvas.
                _ = _owner._engine.UnregisterMergedOutputAsync(_mergedOutput);
                return;
            }

            // Removal is started and not awaited; it does nothing if the canvas is already gone.
            _ = _owner.RemoveOutputTargetAsync(_canvasId, _outputId);
        }
    }

    /// <summary>
    /// Removes by output id on the render thread; an unknown canvas is ignored without logging.
    /// </summary>
    public async Task RemoveOutputTargetAsync(string canvasId, string outputId, CancellationToken ct = default)
    {
        if (_disposed) return;

        if (_canvases.TryGetValue(canvasId, out var state))
        {
            await _engine.QueueRenderThreadAsync(() => state.RemoveOutputById(outputId), ct).ConfigureAwait(false);
            _logger.LogInformation("Removed output {OutputId} from canvas {CanvasId}", outputId, canvasId);
        }
    }

    public void SetCanvasPlaying(string canvasId, bool isPlaying)
    {
        if (_disposed) return;

        if (!_canvases.TryGetValue(canvasId, out var state))
        {
            return;
        }

        state.SetIsPlaying(isPlaying);
    }

    public bool IsCanvasPlaying(string canvasId)
    {
        return _canvases.TryGetValue(canvasId, out var state) && state.IsPlaying;
    }

    /// <summary>
    /// Pauses every current canvas, one by one, without a disposal check.
    /// </summary>
    public void PauseAll()
    {
        foreach (var state in _canvases.Values)
        {
            state.SetIsPlaying(false);
        }
    }

    public void ResumeAll()
    {
        foreach (var state in _canvases.Values)
        {
            state.SetIsPlaying(true);
        }
    }

    public void SetCanvasPlaybackMode(string canvasId, PlaybackMode mode)
    {
        if (_disposed) return;

        if (!_canvases.TryGetValue(canvasId, out var state))
        {
            return;
        }

        state.SetPlaybackMode(mode);
        _logger.LogDebug("Set playback mode for {CanvasId} to {Mode}", canvasId, mode);
    }

    /// <summary>
    /// Unknown canvases report StandardSpeed.
    /// </summary>
    public PlaybackMode GetCanvasPlaybackMode(string canvasId)
    {
        return _canvases.TryGetValue(canvasId, out var state) ? state.PlaybackMode : PlaybackMode.StandardSpeed;
    }

    /// <summary>
    /// Only sources that track time report it; other sources and unknown canvases give 0.0.
    /// </summary>
    public double GetCanvasContentElapsedTime(string canvasId)
    {
        if (!_canvases.TryGetValue(canvasId, out var state))
        {
            return 0.0;
        }

        return state.Source is ITimeTrackingContentSource timeTracking
            ? timeTracking.ElapsedTime
            : 0.0;
    }

    /// <summary>
    /// Ignored for unknown canvases and for sources that do not track time.
    /// </summary>
    public void SetCanvasContentElapsedTime(string canvasId, double elapsedTime)
    {
        if (!_canvases.TryGetValue(canvasId, out var state))
        {
            return;
        }

        if (state.Source is ITimeTrackingContentSource timeTracking)
        {
            timeTracking.ElapsedTime = elapsedTime;
        }
    }

    public void RequestResolutionOptimization(string canvasId)
    {
        if (_disposed) return;

        if (!_canvases.TryGetValue(canvasId, out var state))
        {
            return;
        }

        state.RequestResolutionOptimization();
    }

    /// <summary>
    /// Write-only; ApplySingleParameter reads it to skip values that automation is holding.
    /// </summary>
    public Func<Guid, string, byte?>? AutomationValueProvider
    {
        set => _automationValueProvider = value;
    }

    /// <summary>
    /// Write-only; OnFrame reads it once per frame.
    /// </summary>
    public Func<IReadOnlyCollection<KeyValuePair<(Guid CanvasId, string ParameterName), byte>>>? ActiveAutomationsProvider
    {
        set => _activeAutomationsProvider = value;
    }

    public void ApplySceneParameters(string canvasId, IReadOnlyDictionary<string, byte> parameterValues)
    {
        if (_disposed)
        {
            return;
        }

        if (!_canvases.TryGetValue(canvasId, out var state))
        {
            _logger.LogWarning("Cannot apply scene parameters - canvas not found: {CanvasId}", canvasId);
            return;
        }

        // All values go through ParameterApplier against the canvas's render state.
        ParameterApplier.ApplyParameters(state, parameterValues);
    }

    /// <summary>
    ///     Returns <c>true</c> while the named canvas has a parameter transition in flight.
    /// </summary>
    public bool IsTransitionInFlight(string canvasId)
    {
        // Disposed services report no transition in flight.
        if (_disposed)
        {
            return false;
        }

        return _engine.IsTransitionInFlight(canvasId);
    }

    /// <summary>
    ///     Current output brightness of the named canvas; unknown canvases report 1.0.
    /// </summary>
    public double GetCanvasAlpha(string canvasId)
    {
        if (_disposed || string.IsNullOrEmpty(canvasId))
        {
            return 1.0;
        }

        return _canvases.TryGetValue(canvasId, out var state) ? state.Alpha : 1.0;
    }

    /// <summary>
    ///     Sets the named canvas's output brightness directly, without a
    ///     transition. No-op for unknown canvases or after disposal.
    /// </summary>
    public void SetCanvasAlpha(string canvasId, double alpha)
    {
        if (_disposed || string.IsNullOrEmpty(canvasId))
        {
            return;
        }

        if (_canvases.TryGetValue(canvasId, out var state))
        {
            state.Alpha = alpha;
        }
    }

    /// <summary>
    /// Finds the knob with the exact name on the canvas's current knob target and writes the
    /// converted byte. Unknown canvases or names do nothing, and only the first matching knob is
    /// written.
    /// </summary>
    public void ApplySingleParameter(string canvasId, string parameterName, byte value)
    {
        if (_disposed)
        {
            return;
        }

        if (!_canvases.TryGetValue(canvasId, out var state))
        {
            return;
        }

        var target = ParameterApplier.ResolveKnobTarget(state);

        foreach (var knob in SceneKnobReflector.Enumerate(target))
        {
            if (knob.Name != parameterName)
            {
                continue;
            }

            // A held automation value for this parameter wins over the incoming one.
            if (_automationValueProvider is not null &&
                Guid.TryParse(canvasId, out var key))
            {
                // For example, if automation holds 128 for this parameter, an incoming 40 is
                // dropped and the knob keeps what the frame pass set.
                var heldValue = _automationValueProvider(key, parameterName);
                if (heldValue is not null)
                {
                    return; // held value is already in force
                }
            }

            try
            {
                knob.Value = ParameterApplier.ByteToKnobValue(knob, value);
            }
            catch
            {
                // Per-knob isolation: read-only knob / source swapped since the plan.
            }

            // Returns after the first matching knob, whether or not the write worked.
            return;
        }
    }

    /// <summary>
    ///     Snapshots the canvas's current render state through the render engine.
    /// </summary>
    public Task<CanvasRenderState?> GetCanvasRenderStateAsync(string canvasId)
    {
        // Empty ids throw here; the engine decides what an unknown id returns.
        ArgumentException.ThrowIfNullOrEmpty(canvasId);
        return _engine.GetCanvasRenderStateAsync(canvasId);
    }

    /// <summary>
    ///     Hands a transition plan for the named canvas to the render engine.
    /// </summary>
    public Task ApplyTransitionPlanAsync(string canvasId, TransitionPlan plan)
    {
        ArgumentException.ThrowIfNullOrEmpty(canvasId);
        ArgumentNullException.ThrowIfNull(plan);
        return _engine.ApplyTransitionPlanAsync(canvasId, plan);
    }

    /// <summary>
    /// Disposed services and empty ids report false.
    /// </summary>
    public bool IsCanvasIdInUse(string canvasId)
    {
        if (_disposed)
        {
            return false;
        }

        if (string.IsNullOrEmpty(canvasId))
        {
            return false;
        }

        return _canvases.ContainsKey(canvasId);
    }

    /// <summary>
    ///     Per-frame pass invoked from the render loop: applies every held automation
    ///     value to the knobs of the scenes mounted in the canvases.
    /// </summary>
    internal void OnFrame()
    {
        // Runs on the render loop, so a disposed service just returns.
        if (_disposed)
        {
            return;
        }

        // Read into a local so a concurrent change of the property does not affect this frame.
        var provider = _activeAutomationsProvider;
        if (provider is null)
        {
            return;
        }

        // Each entry pairs a show canvas Guid and parameter name with the byte value to apply.
        var held = provider();

        if (held is null || held.Count == 0)
        {
            return;
        }

        // Canvases are looked up by their show canvas id, built once per frame on first use.
        Dictionary<Guid, CanvasRenderState>? byConfigId = null;
        foreach (var entry in held)
        {
            var showCanvasId = entry.Key.Item1;
            var paramName = entry.Key.Item2;
            var value = entry.Value;

            // Built only if at least one held value exists, and then once per frame, not once per
            // entry.
            byConfigId ??= IndexByConfigStoreId();

            // Automations for show canvases with no canvas here are skipped.
            if (!byConfigId.TryGetValue(showCanvasId, out var canvasState))
            {
                continue;
            }

            // Only scene sources have knobs; other source types are skipped.
            RhiSceneContentSource? preset = canvasState.Source as RhiSceneContentSource;
            if (preset is null)
            {
                continue;
            }

            // Reused cached lookup, so knobs are enumerated once per scene instance, not every
            // frame.
            var knobs = GetSceneKnobLookup(preset.Scene);
            if (!knobs.TryGetValue(paramName, out var knob))
            {
                continue;
            }

            try
            {
                // Applied every frame, so the held value keeps winning over anything written
                // between frames.
                knob.Value = ParameterApplier.ByteToKnobValue(knob, value);
            }
            catch
            {
                // Per-knob isolation: a knob that is transiently read-only or
                // type-locked must not abort the automation pass or the frame.
            }
        }
    }

    /// <summary>
    /// Maps show canvas Guid to render state. If two canvases share a Guid, only the one enumerated
    /// last is kept. States without a ConfigStoreId are left out.
    /// </summary>
    private Dictionary<Guid, CanvasRenderState> IndexByConfigStoreId()
    {
        var map = new Dictionary<Guid, CanvasRenderState>(_canvases.Count);
        foreach (var state in _canvases.Values)
        {
            if (state.ConfigStoreId is { } id)
            {
                map[id] = state;
            }
        }

        return map;
    }

    /// <summary>
    /// Builds the name-to-knob map once per scene; names compare ordinally, so "Speed" and "speed"
    /// differ, and a repeated name keeps the last knob enumerated.
    /// </summary>
    private Dictionary<string, SceneKnob> GetSceneKnobLookup(IRhiScene scene)
        => _sceneKnobCache.GetValue(scene, static s =>
        {
            var map = new Dictionary<string, SceneKnob>(StringComparer.Ordinal);
            foreach (var knob in SceneKnobReflector.Enumerate(s))
            {
                map[knob.Name] = knob;
            }

            return map;
        });

    #region IDisposable

    /// <summary>
    /// Runs once. Order matters: the flag and the cancelled signal stop new work and release
    /// waiters, the loop is stopped before outputs are disposed, and the GPU engine goes last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Waiters blocked on initialization get a cancellation; if initialization already
        // completed this has no effect.
        _initialized.TrySetCanceled();

        _logger.LogInformation("Disposing.");

        _engine.Stop();

        if (_previewOutput is not null)
        {
            // Only the reference is dropped here; no dispose call is made on the preview output.
            _previewOutput = null;
        }

        // Cleanup LED mapping outputs
        foreach (var ledOutput in _ledOutputs.Values)
        {
            // Disposed on the calling thread after the loop has stopped, not queued to the render
            // thread.
            ledOutput.Dispose();
        }

        _ledOutputs.Clear();

        _canvases.Clear();

        _engine.Dispose();
        // A failing GPU dispose is logged so the final log line is still written.
        try
        {
            _rhiEngine.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RHI dispose failed");
        }

        _logger.LogInformation("Disposed.");
    }

    #endregion

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MultiCanvasRenderService));
        }
    }

    /// <summary>
    /// Set only by a successful InitializeCoreAsync; disposal does not reset it.
    /// </summary>
    private void ThrowIfNotInitialized()
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("MultiCanvasRenderService is not initialized.");
        }
    }
}
