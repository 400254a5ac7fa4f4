using System.Diagnostics;
using RALBENOR.Rendering.Core;

namespace RALBENOR.Rendering.Rhi;

/// <summary>
/// A headful render surface that presents via <see cref="RALBENOR.Rendering.Rhi.IRhi"/>:
/// per frame it asks the <see cref="Renderer"/> to render into the back buffer,
/// then presents with the configured <see cref="PresentMode"/>.
/// </summary>
/// <remarks>
/// <para>
/// This is the swap-chain counterpart of <see cref="RhiCanvas"/> (which is
/// headless / draw-and-read). The caller owns the window/host and activates
/// the renderer's scene before presenting.
/// </para>
/// <para>
/// Typical use from a render loop:
/// <code>
/// using var presenter = new RhiSwapChainPresenter(rhi, renderer, scDesc);
/// while (appRunning)
/// {
///     presenter.PresentFrame(PresentMode.VSync);
/// }
/// </code>
/// </para>
/// </remarks>
public sealed partial class RhiSwapChainPresenter : IDisposable
{
    private readonly IRhi _rhi;
    private readonly Renderer _renderer;
    private readonly SwapChainHandle _scHandle;
    private readonly Stopwatch _stopwatch;

    private long _frameIndex;
    private double _lastTime;
    private bool _disposed;

    private readonly object _frameGate = new();

    /// <summary>
    /// Initializes a new instance bound to a (already created) RHI device,
    /// the renderer that produces scene output, and a swap-chain description.
    /// </summary>
    public RhiSwapChainPresenter(IRhi rhi, Renderer renderer, in SwapChainDesc scDesc)
    {
        _rhi = rhi ?? throw new ArgumentNullException(nameof(rhi));
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));

        _scHandle = rhi.CreateSwapChain(scDesc);
        _stopwatch = Stopwatch.StartNew();
    }

    /// <summary>Gets the swap chain handle owned by this presenter.</summary>
    public SwapChainHandle SwapChain => _scHandle;

    /// <summary>Gets the current frame index (monotonically increasing).</summary>
    public long FrameIndex => _frameIndex;

    // ---------------------------------------------------------------
    //  Per-frame entry point
    // ---------------------------------------------------------------

    /// <summary>
    /// Acquires the back buffer, runs the scene through <see cref="Renderer"/>,
    /// and presents it.
    /// </summary>
    /// <param name="mode">Present mode.</param>
    /// <returns>The <see cref="FrameContext"/> for this frame (timing, frame index).</returns>
    public FrameContext PresentFrame(PresentMode mode = PresentMode.VSync)
    {
        // Serializes frames with Dispose, so a swap chain is never destroyed while a frame is
        // being rendered or presented.
        lock (_frameGate)
        {
            return PresentFrameCore(mode);
        }
    }

    private FrameContext PresentFrameCore(PresentMode mode)
    {
        ThrowIfDisposed();

        // 1. Acquire back buffer
        TextureHandle backBuffer = _rhi.GetBackBuffer(_scHandle);

        // 2. Query back-buffer dimensions
        (int width, int height) = _rhi.GetTexture2DSize(backBuffer);

        // 3. Build frame context
        double now = _stopwatch.Elapsed.TotalSeconds;
        // The first frame's delta is the time since construction, because _lastTime starts at zero
        // when the stopwatch starts.
        double deltaTime = now - _lastTime;
        _lastTime = now;

        // The frame index is narrowed to int here; after int.MaxValue frames the value passed to
        // the context wraps negative while FrameIndex keeps counting.
        FrameContext frameCtx = new(now, deltaTime, (int)_frameIndex, backBuffer, width, height);

        // 4. Let Renderer draw scene → back buffer
        _renderer.RenderFrame(in frameCtx);

        // 5. Present
        _rhi.Present(_scHandle, mode);

        // Incremented only after a successful present, so a throw from rendering or presenting
        // leaves the index unchanged and the next frame reuses it.
        _frameIndex++;
        return frameCtx;
    }

    /// <summary>
    /// Presents the canvas texture to the swap chain.
    /// </summary>
    public void PresentCanvas(TextureHandle canvasRt, PresentMode mode = PresentMode.VSync)
    {
        lock (_frameGate)
        {
            PresentCanvasCore(canvasRt, mode);
        }
    }

    private PipelineHandle GetBlitPipeline()
    {
        // The blit pipeline exists only on the Direct3D 11 backend under Windows 10 or later; any
        // other backend gets the default handle.
        if (OperatingSystem.IsWindowsVersionAtLeast(10) && _rhi is RALBENOR.Rendering.Rhi.D3D11.D3D11Backend d3d)
            return d3d.BlitPipeline;
        return default;
    }

    private (PipelineHandle Pipeline, SamplerHandle Sampler) GetScaledBlitPipeline()
        => _rhi.GetBuiltInScaledBlitPipeline(TextureFormat.RGBA8);

    /// <summary>Releases the swap chain owned by this presenter.</summary>
    public void Dispose()
    {
        lock (_frameGate)
        {
            // Repeat calls return early, so the swap chain is destroyed once.
            if (_disposed)
                return;
            _disposed = true;
            // Destroyed under the frame lock, after which any later present call throws
            // ObjectDisposedException.
            _rhi.Destroy(_scHandle);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(RhiSwapChainPresenter));
        }
    }
}
