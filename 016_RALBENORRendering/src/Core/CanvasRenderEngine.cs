/*
 * Every canvas, output and upload texture is touched only while _renderLock is held, either inside
 * a frame or by queued work. The public mutators therefore return tasks that the queued work
 * completes. Initialize must come before Start. Stop ends the loop and drains the queue one last
 * time. Dispose stops the loop and then releases each canvas's render target, upload texture and
 * source, along with the merged target. Each canvas owns a target sized from its outputs and, for
 * pixel sources, an upload texture; one merged target serves every merged output.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Animation;
using RALBENOR.Rendering.Core.Transitions;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Rhi;
using RALBENOR.Rendering.Sources.Rhi;
using RALBENOR.Rendering.Timing;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace RALBENOR.Rendering.Core;

/// <summary>
/// The render loop of the LED-mapping canvases. Every frame it runs the work queued for the
/// render thread, advances transitions and content sources, draws each canvas into its render
/// target, hands the canvas surface to the canvas's outputs (LED sampling, preview, displays),
/// composes all canvases for the merged outputs and commits the LED merge.
/// The loop runs on its own thread paced by an <see cref="IFrameTimer"/>, or is stepped by an
/// <see cref="IRenderLoopDriver"/> when one is given. Work queued while the loop is not running
/// runs at once on the calling thread.
/// </summary>
public sealed class CanvasRenderEngine : IDisposable
{
    /// <summary>
    /// All targets and both blit pipelines use this one format.
    /// </summary>
    private const TextureFormat CanvasFormat = Renderer.ScratchFormat;
    private const int DefaultFps = 60;

    private readonly RhiEngine _rhiEngine;
    private readonly ILogger _logger;
    private readonly IRenderLoopDriver? _driver;
    private readonly object _renderLock = new();
    /// <summary>
    /// Holds work waiting for the next frame. QueueRenderThread fills it only while running, and it
    /// is drained at the start of each frame and once more by Stop.
    /// </summary>
    private readonly ConcurrentQueue<Action> _queue = new();
    private readonly Dictionary<string, CanvasRenderState> _canvases = new(StringComparer.Ordinal);
    private readonly List<IOutputTarget> _mergedOutputs = new();
    /// <summary>
    /// Remembers the size and format each pixel source's upload texture was created at, so a frame
    /// that differs forces recreation.
    /// </summary>
    private readonly Dictionary<CanvasRenderState, (TextureHandle Texture, int Width, int Height, TextureFormat Format)> _uploads = new();
    /// <summary>
    /// Compares by reference, so each source instance is initialized once even if its type
    /// overrides Equals.
    /// </summary>
    private readonly HashSet<IContentSource> _initializedSources = new(ReferenceEqualityComparer.Instance);
    private readonly LedMergeEngine _mergeEngine = new();

    private Thread? _thread;
    /// <summary>
    /// Marked volatile because the render loop polls it while Stop clears it from another thread.
    /// </summary>
    private volatile bool _running;
    private bool _initialized;
    private bool _disposed;
    private double _elapsed;
    private int _frameIndex;

    private LedPixelStore? _pixelIndex;
    /// <summary>
    /// Bumped by every SetPixelIndex, so the merge engine can tell a new store from the old one.
    /// </summary>
    private long _pixelIndexVersion;

    private TextureHandle _mergedTarget;
    private int _mergedWidth;
    private int _mergedHeight;
    /// <summary>
    /// Stays fixed for the engine's lifetime, so outputs see the merged surface under one id across
    /// frames.
    /// </summary>
    private readonly Guid _mergedSurfaceId = Guid.NewGuid();

    public CanvasRenderEngine(RhiEngine rhiEngine, ILogger logger, IRenderLoopDriver? renderLoopDriver = null)
    {
        _rhiEngine = rhiEngine ?? throw new ArgumentNullException(nameof(rhiEngine));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _driver = renderLoopDriver;
    }

    /// <summary>Runs on the render thread at the start of every frame.</summary>
    public Action? OnFrameCallback { get; set; }

    /// <summary>The merge of every canvas's LED samples, committed once a frame.</summary>
    public LedMergeEngine MergeEngine => _mergeEngine;

    public bool IsRunning => _running;

    /// <summary>Frames rendered so far.</summary>
    public int FrameCount => Volatile.Read(ref _frameIndex);

    /// <summary>
    /// Calling this again does nothing; Start throws until it has run.
    /// </summary>
    public void Initialize()
    {
        ThrowIfDisposed();
        if (_initialized)
            return;
        // The backend must exist before any canvas gets a render target.
        _rhiEngine.Initialize();
        _initialized = true;
    }

    public void Start()
    {
        ThrowIfDisposed();
        if (!_initialized)
            throw new InvalidOperationException("CanvasRenderEngine.Initialize() has not been called.");
        if (_running)
            return;

        // Set before the driver attaches or the thread starts, so work queued from here on is
        // deferred to a frame instead of running inline.
        _running = true;
        if (_driver != null)
        {
            // With a driver no thread is created; the driver calls RunFrame and supplies the delta
            // itself.
            _driver.Attach(RunFrame);
            return;
        }

        _thread = new Thread(RenderLoop) { Name = "CanvasRenderEngine", IsBackground = true };
        _thread.Start();
    }

    public void Stop()
    {
        if (!_running)
            return;
        // Clearing the flag ends the render loop after its current frame. Join is skipped on the
        // render thread itself, for example when Stop is called from OnFrameCallback, because a
        // thread joining itself would wait forever.
        _running = false;

        if (_driver != null)
        {
            _driver.Detach();
        }
        else if (_thread != null && _thread != Thread.CurrentThread)
        {
            _thread.Join();
        }

        _thread = null;
        // Work queued after the last frame still runs.
        lock (_renderLock)
            DrainQueue();
    }

    public void SetPixelIndex(LedPixelStore pixelIndex)
    {
        ArgumentNullException.ThrowIfNull(pixelIndex);
        // Runs as queued work, so the store and its version change together between frames and
        // never mid-frame.
        QueueRenderThread(() =>
        {
            _pixelIndex = pixelIndex;
            _pixelIndexVersion++;
        });
    }

    public void QueueRenderThread(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Because the running check and the enqueue share one lock with Stop's final drain, every
        // item either lands in the queue before that drain or runs inline once _running is false.
        lock (_renderLock)
        {
            if (_running)
            {
                _queue.Enqueue(work);
                return;
            }

            // Inline work runs under the lock, so it cannot overlap a frame or a driver call. An
            // exception from it reaches the caller, whereas exceptions from queued work are only
            // logged by DrainQueue.
            work();
        }
    }

    public Task QueueRenderThreadAsync(Action work, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the render
        // thread while the lock is held.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation completes the task at once; when the queued wrapper's turn comes, it finds
        // the task already completed and skips the work.
        CancellationTokenRegistration registration = ct.Register(() => done.TrySetCanceled(ct));
        QueueRenderThread(() =>
        {
            // Once the registration is disposed, a later cancellation can no longer complete the
            // task, so the result or exception set below stands.
            registration.Dispose();
            if (done.Task.IsCompleted)
                return;
            try
            {
                work();
                done.TrySetResult();
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
        });
        return done.Task;
    }

    private Task<T> QueueRenderThreadAsync<T>(Func<T> work)
    {
        // Unlike the public overload this takes no token and always runs the work; an exception
        // faults the returned task instead of being logged by DrainQueue.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        QueueRenderThread(() =>
        {
            try
            {
                done.TrySetResult(work());
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
        });
        return done.Task;
    }

    public Task<CanvasRenderState> AddCanvasAsync(
        string canvasId,
        string canvasName,
        RenderConfiguration config,
        IContentSource? initialSource = null,
        IReadOnlyDictionary<string, byte>? initialParameters = null,
        double? initialAlpha = null)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrEmpty(canvasId);
        ArgumentNullException.ThrowIfNull(config);

        return QueueRenderThreadAsync(() =>
        {
            // Adds run one after another under the render lock, so this check and the insert below
            // cannot interleave with another add of the same id.
            if (_canvases.ContainsKey(canvasId))
                throw new InvalidOperationException($"Canvas already exists: {canvasId}");

            var state = new CanvasRenderState(canvasId, canvasName, config.Validate())
            {
                Source = initialSource,
                Alpha = initialAlpha ?? 1.0,
            };
            if (initialParameters != null)
                ParameterApplier.ApplyParameters(state, initialParameters);

            // The target is created before the canvas joins _canvases, so no frame ever sees a
            // canvas without one.
            EnsureRenderTarget(state);
            _canvases[canvasId] = state;
            _logger.LogDebug("Canvas added: {CanvasId} {Width}x{Height}", canvasId, state.RenderWidth, state.RenderHeight);
            return state;
        });
    }

    public Task RemoveCanvasAsync(CanvasRenderState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return QueueRenderThreadAsync(() =>
        {
            // An unknown or already removed canvas is ignored, so removing one twice does nothing
            // the second time.
            if (!_canvases.Remove(state.CanvasId))
                return;

            ReleaseCanvas(state);
        });
    }

    public Task ResizeCanvasAsync(CanvasRenderState state, RenderConfiguration newConfig)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(newConfig);
        return QueueRenderThreadAsync(() =>
        {
            state.Config = newConfig.Validate();
            // Only a request is recorded here; RenderCanvas recreates the target on the next frame
            // when it takes the request.
            state.RequestResolutionOptimization();
        });
    }

    /// <summary>
    /// Swaps the canvas's source on the render thread, between frames. The previous source is
    /// disposed when it is replaced by another one.
    /// </summary>
    public Task QueueSourceChangeAsync(CanvasRenderState state, IContentSource? source)
    {
        ArgumentNullException.ThrowIfNull(state);
        return QueueRenderThreadAsync(() =>
        {
            IContentSource? previous = state.Source;
            state.Source = source;
            // Setting the same instance again keeps it alive. Only a different previous source is
            // dropped from _initializedSources and disposed.
            if (previous != null && !ReferenceEquals(previous, source))
            {
                _initializedSources.Remove(previous);
                previous.Dispose();
            }
        });
    }

    public Task RegisterMergedOutputAsync(IOutputTarget output)
    {
        ArgumentNullException.ThrowIfNull(output);
        return QueueRenderThreadAsync(() =>
        {
            // Duplicates are ignored, so an output registered twice still receives one merged
            // surface per frame.
            if (!_mergedOutputs.Contains(output))
                _mergedOutputs.Add(output);
        });
    }

    public Task UnregisterMergedOutputAsync(IOutputTarget output)
    {
        ArgumentNullException.ThrowIfNull(output);
        return QueueRenderThreadAsync(() => { _mergedOutputs.Remove(output); });
    }

    public Task<CanvasRenderState?> GetCanvasRenderStateAsync(string canvasId)
    {
        return QueueRenderThreadAsync(() => _canvases.TryGetValue(canvasId, out var state) ? state : null);
    }

    /// <summary>
    /// Installs the plan on the canvas's transition runner; it is ticked once a frame until it
    /// completes. A plan still running is superseded.
    /// </summary>
    public Task ApplyTransitionPlanAsync(string canvasId, TransitionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return QueueRenderThreadAsync(() =>
        {
            if (!_canvases.TryGetValue(canvasId, out var state))
                throw new InvalidOperationException($"Canvas not found: {canvasId}");
            state.Transitions.Install(plan);
        });
    }

    public bool IsTransitionInFlight(string canvasId)
    {
        // Reads under the lock instead of queuing, so it answers at once but waits for any frame
        // already in progress.
        lock (_renderLock)
            return _canvases.TryGetValue(canvasId, out var state) && state.Transitions.IsActive;
    }

    private void RenderLoop()
    {
        using IFrameTimer timer = FrameTimer.Create();
        timer.SetTargetFps(DefaultFps);
        // The delta is measured with the stopwatch rather than assumed to be 1/60, so a slow frame
        // advances time by what really elapsed.
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (_running)
        {
            timer.BeginFrame();
            double now = clock.Elapsed.TotalSeconds;
            try
            {
                RunFrame(now - last);
            }
            catch (Exception ex)
            {
                // A failing frame is logged and the loop continues with the next one.
                _logger.LogError(ex, "Render frame failed.");
            }

            last = now;
            timer.WaitForNextFrame();
        }
    }

    /// <summary>
    /// One frame: queued work, then every canvas. Returns how many queued work items ran.
    /// </summary>
    private int RunFrame(double deltaSeconds)
    {
        lock (_renderLock)
        {
            // Queued work runs before the disposed check, so frames that arrive after Dispose
            // still drain the queue but draw nothing.
            int commands = DrainQueue();
            if (_disposed || !_initialized)
                return commands;

            _elapsed += deltaSeconds;
            OnFrameCallback?.Invoke();

            IRhi rhi = _rhiEngine.Rhi;
            rhi.BeginFrame();

            LedPixelStore? pixelIndex = _pixelIndex;
            if (pixelIndex != null)
            {
                // With a pixel store set, the merge engine is rebuilt when the version or pixel
                // count changed, reset before any canvas draws, and committed only after every
                // canvas and the merged pass; without a store it is left untouched.
                _mergeEngine.RebuildIfNeeded(_pixelIndexVersion, pixelIndex.Count);
                _mergeEngine.BatchReset();
            }

            foreach (CanvasRenderState state in _canvases.Values)
            {
                // Transitions tick before drawing, so each canvas renders the state its transition
                // reached in this frame.
                state.Transitions.Tick(deltaSeconds);
                RenderCanvas(rhi, state, deltaSeconds);

                var surface = new CanvasSurface(state.SurfaceId, state.RenderTarget, state.RenderWidth, state.RenderHeight, state.Alpha);
                // ToArray takes a snapshot, so an output that changes the list while consuming
                // does not break the enumeration.
                foreach (IOutputTarget output in state.Outputs.ToArray())
                    Deliver(output, surface);
            }

            // The merged pass reads every canvas's render target, so it has to come after the loop
            // that draws them.
            RenderMerged(rhi);

            if (pixelIndex != null)
                _mergeEngine.BatchCommit();

            rhi.FlushCommandQueue();
            // Interlocked pairs with the Volatile.Read in FrameCount, which other threads call
            // without the lock.
            Interlocked.Increment(ref _frameIndex);
            return commands;
        }
    }

    private int DrainQueue()
    {
        int count = 0;
        while (_queue.TryDequeue(out Action? work))
        {
            count++;
            try
            {
                work();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Render thread work failed.");
            }
        }

        return count;
    }

    private void RenderCanvas(IRhi rhi, CanvasRenderState state, double deltaSeconds)
    {
        // Applies a resolution request, such as one from ResizeCanvasAsync, before anything is
        // drawn.
        if (state.TakeResolutionRequest())
            EnsureRenderTarget(state);

        IContentSource? source = state.Source;
        // With no source the target is still cleared, so outputs see black instead of the previous
        // frame.
        if (source == null)
        {
            Clear(rhi, state.RenderTarget);
            return;
        }

        // A paused source is not advanced but is still drawn, so its canvas keeps showing a frozen
        // frame.
        if (state.IsPlaying && state.PlaybackMode != PlaybackMode.ManualPause)
            source.Update(deltaSeconds);

        if (source is RhiSceneContentSource sceneSource)
        {
            // Scene time is the source's own ElapsedTime, not the engine's _elapsed.
            var context = new FrameContext(sceneSource.ElapsedTime, deltaSeconds, _frameIndex,
                state.RenderTarget, state.RenderWidth, state.RenderHeight);
            Clear(rhi, state.RenderTarget);
            _rhiEngine.Renderer.RenderFrame(sceneSource.Scene, context);
        }
        else if (source is IPixelContentSource pixelSource)
        {
            // A source of any other kind leaves the target unchanged this frame.
            RenderPixels(rhi, state, pixelSource);
        }
    }

    /// <summary>
    /// Uploads the source's current raster into a texture of its own size and blits it, scaled,
    /// into the canvas's render target.
    /// </summary>
    private void RenderPixels(IRhi rhi, CanvasRenderState state, IPixelContentSource source)
    {
        // HashSet.Add returns true only for an instance not yet seen, so Initialize runs once per
        // source until it is removed or replaced.
        if (_initializedSources.Add(source))
            source.Initialize();

        PixelFrame frame = source.GetCurrentFrame();
        // Both spellings of each byte order map to one texture format. Any other format, like an
        // empty frame, skips the draw and leaves the target as it was.
        TextureFormat format = frame.Format switch
        {
            PixelFormat.BGRA or PixelFormat.Bgra8 => TextureFormat.Bgra8Unorm,
            PixelFormat.RGBA or PixelFormat.Rgba8 => TextureFormat.Rgba8Unorm,
            _ => TextureFormat.Unknown,
        };
        if (frame.IsEmpty || format == TextureFormat.Unknown)
            return;

        // A missing entry gives the default tuple, whose handle is invalid, so nothing is
        // destroyed before the first texture is created.
        if (!_uploads.TryGetValue(state, out var upload)
            || upload.Width != frame.Width || upload.Height != frame.Height || upload.Format != format)
        {
            if (upload.Texture.IsValid)
                rhi.Destroy(upload.Texture);
            upload = (rhi.CreateTexture2D(new TextureDesc(frame.Width, frame.Height, format, TextureUsage.ShaderResource)),
                frame.Width, frame.Height, format);
            _uploads[state] = upload;
        }

        // Exactly width × height × 4 bytes are uploaded, four per pixel in both formats; for
        // example, a 320×240 frame sends 307,200 bytes even if Pixels is longer.
        rhi.UploadTexture2D(upload.Texture, frame.Pixels.Slice(0, frame.Width * frame.Height * 4));
        var (pipeline, sampler) = rhi.GetBuiltInScaledBlitPipeline(CanvasFormat);
        // The scaled blit with a Clear load covers the whole canvas target, whatever the sizes of
        // the frame and the target.
        Blit(rhi, pipeline, sampler, upload.Texture, state.RenderTarget, LoadAction.Clear);
    }

    /// <summary>
    /// Draws every canvas, weighted by its alpha, additively into one target sized for the
    /// merged outputs, and hands that to each of them.
    /// </summary>
    private void RenderMerged(IRhi rhi)
    {
        IOutputTarget[] outputs = _mergedOutputs.Where(o => o.IsActive).ToArray();
        if (outputs.Length == 0)
            return;

        // Each axis takes the largest requested size or render floor among the active merged
        // outputs; for example, outputs asking for 1920×1080 and 1280×1440 give 1920×1440.
        int width = 0, height = 0;
        foreach (IOutputTarget output in outputs)
        {
            width = Math.Max(width, Math.Max(output.RequestedWidth, output.MergedCanvasRenderFloor.Width));
            height = Math.Max(height, Math.Max(output.RequestedHeight, output.MergedCanvasRenderFloor.Height));
        }

        // If either axis ends at zero or below, both fall back to the configuration minimums.
        if (width <= 0 || height <= 0)
        {
            width = RenderConfiguration.MinWidth;
            height = RenderConfiguration.MinHeight;
        }

        // The merged target is rebuilt only when the size changes, not every frame.
        if (!_mergedTarget.IsValid || _mergedWidth != width || _mergedHeight != height)
        {
            if (_mergedTarget.IsValid)
                rhi.Destroy(_mergedTarget);
            _mergedTarget = rhi.CreateTexture2D(new TextureDesc(width, height, CanvasFormat,
                TextureUsage.RenderTarget | TextureUsage.ShaderResource));
            _mergedWidth = width;
            _mergedHeight = height;
        }

        Clear(rhi, _mergedTarget);
        var (pipeline, sampler) = rhi.GetBuiltInAdditiveScaledBlitPipeline(CanvasFormat);
        // The Load action keeps what earlier canvases added. Each canvas's alpha goes to the
        // additive blit as its weight, and canvases at zero alpha are skipped.
        foreach (CanvasRenderState state in _canvases.Values)
        {
            if (state.Alpha > 0)
                Blit(rhi, pipeline, sampler, state.RenderTarget, _mergedTarget, LoadAction.Load, (float)state.Alpha);
        }

        // Alpha is 1.0 here because every canvas's alpha was already applied as its blit weight.
        var surface = new CanvasSurface(_mergedSurfaceId, _mergedTarget, width, height, 1.0);
        foreach (IOutputTarget output in outputs)
            Deliver(output, surface);
    }

    private void Deliver(IOutputTarget output, ICanvasSurface surface)
    {
        // Canvas outputs are filtered only here; merged outputs are checked a second time here
        // after RenderMerged's filter.
        if (!output.IsActive)
            return;
        try
        {
            output.ConsumeSurface(surface);
        }
        catch (Exception ex)
        {
            // One failing output must not stop the others or the frame.
            _logger.LogError(ex, "Output {OutputId} failed to consume a frame.", output.Id);
        }
    }

    private static void Clear(IRhi rhi, TextureHandle target)
    {
        using ICommandEncoder encoder = rhi.BeginRenderPass(new RenderPassDesc(
            new RenderPassColorAttachment(target, LoadAction.Clear, StoreAction.Store, 0f, 0f, 0f, 1f)));
        encoder.End();
    }

    private static void Blit(IRhi rhi, PipelineHandle pipeline, SamplerHandle sampler, TextureHandle source,
        TextureHandle target, LoadAction load, float weight = 1f)
    {
        using ICommandEncoder encoder = rhi.BeginRenderPass(new RenderPassDesc(
            new RenderPassColorAttachment(target, load, StoreAction.Store)));
        encoder.SetPipeline(pipeline);
        encoder.SetFragmentTexture(0, source, sampler);
        // The weight reaches the shader as the four bytes of a float in constant slot 0.
        encoder.SetConstants(0, BitConverter.GetBytes(weight));
        // A fullscreen triangle.
        encoder.Draw(3, 1, 0);
        encoder.End();
    }

    /// <summary>(Re)creates the canvas's render target at the size its outputs ask for.</summary>
    private void EnsureRenderTarget(CanvasRenderState state)
    {
        // An existing target of exactly the computed size is kept, so calling this when nothing
        // changed creates no texture.
        var (width, height) = state.ComputeRenderSize();
        if (state.RenderTarget.IsValid && state.RenderWidth == width && state.RenderHeight == height)
            return;

        IRhi rhi = _rhiEngine.Rhi;
        if (state.RenderTarget.IsValid)
            rhi.Destroy(state.RenderTarget);
        state.RenderTarget = rhi.CreateTexture2D(new TextureDesc(width, height, CanvasFormat,
            TextureUsage.RenderTarget | TextureUsage.ShaderResource));
        state.RenderWidth = width;
        state.RenderHeight = height;
    }

    private void ReleaseCanvas(CanvasRenderState state)
    {
        IRhi rhi = _rhiEngine.Rhi;
        if (state.RenderTarget.IsValid)
            rhi.Destroy(state.RenderTarget);
        // Reset to default, so the state no longer holds the destroyed texture's handle.
        state.RenderTarget = default;
        if (_uploads.Remove(state, out var upload) && upload.Texture.IsValid)
            rhi.Destroy(upload.Texture);

        if (state.Source is { } source)
        {
            _initializedSources.Remove(source);
            // A source that throws while disposing is only logged, so Dispose's loop still
            // releases the remaining canvases.
            try
            {
                source.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Disposing the source of canvas {CanvasId} failed.", state.CanvasId);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Stop runs outside the lock, so the render thread can finish its frame and be joined
        // before anything is released.
        Stop();
        lock (_renderLock)
        {
            // Set under the lock, so a driver frame that runs later only drains the queue and
            // returns.
            _disposed = true;
            // GPU objects are destroyed only while the backend is still initialized; otherwise
            // only the bookkeeping is cleared.
            if (_rhiEngine.IsInitialized)
            {
                foreach (CanvasRenderState state in _canvases.Values)
                    ReleaseCanvas(state);
                if (_mergedTarget.IsValid)
                    _rhiEngine.Rhi.Destroy(_mergedTarget);
            }

            _canvases.Clear();
            _mergedOutputs.Clear();
            _mergeEngine.Dispose();
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(CanvasRenderEngine));
    }

    /// <summary>The view of one rendered canvas that outputs receive each frame.</summary>
    private sealed class CanvasSurface : ICanvasSurface
    {
        public CanvasSurface(Guid id, TextureHandle target, int width, int height, double alpha)
        {
            Id = id;
            RhiRt = target;
            Width = width;
            Height = height;
            Alpha = alpha;
        }

        public Guid Id { get; }

        public int Width { get; }

        public int Height { get; }

        public TextureHandle RhiRt { get; }

        public double Alpha { get; set; }

        /// <summary>
        /// Does nothing, because the texture stays owned by the engine, which destroys it with the
        /// canvas or the merged target.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
