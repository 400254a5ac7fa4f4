using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Animation;
using RALBENOR.Rendering.Models;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Core;

/// <summary>
/// One canvas as the <see cref="CanvasRenderEngine"/> renders it: its content source, alpha,
/// playback state, colour grade, render target and the outputs fed from it. Outputs are
/// changed on the render thread.
/// </summary>
public sealed class CanvasRenderState
{
    private readonly List<IOutputTarget> _outputs = new();
    private volatile bool _resolutionDirty = true;

    internal CanvasRenderState(string canvasId, string name, RenderConfiguration config)
    {
        CanvasId = canvasId;
        Name = name;
        Config = config;
    }

    public string CanvasId { get; }

    public string Name { get; }

    /// <summary>The canvas's configured (largest) render size and frame rate.</summary>
    public RenderConfiguration Config { get; internal set; }

    /// <summary>The show canvas this render canvas belongs to, once known.</summary>
    public Guid? ConfigStoreId { get; set; }

    public IContentSource? Source { get; set; }

    /// <summary>Output brightness of the canvas, 0 to 1.</summary>
    public double Alpha { get; set; } = 1.0;

    public bool IsPlaying { get; private set; } = true;

    public PlaybackMode PlaybackMode { get; private set; } = PlaybackMode.StandardSpeed;

    public CanvasColorGrade ColorGrade { get; } = new();

    /// <summary>
    /// Knob target for sources that are not scenes: the canvas's colour grade.
    /// </summary>
    public object? GenericParameterTarget => ColorGrade;

    public IReadOnlyList<IOutputTarget> Outputs => _outputs;

    /// <summary>The current render target and its size; invalid until the first frame.</summary>
    public TextureHandle RenderTarget { get; internal set; }

    public int RenderWidth { get; internal set; }

    public int RenderHeight { get; internal set; }

    internal TransitionRunner Transitions { get; } = new();

    internal Guid SurfaceId { get; } = Guid.NewGuid();

    public void SetIsPlaying(bool isPlaying) => IsPlaying = isPlaying;

    public void SetPlaybackMode(PlaybackMode mode) => PlaybackMode = mode;

    public void AddOutput(IOutputTarget output)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (!_outputs.Contains(output))
            _outputs.Add(output);
    }

    public bool RemoveOutput(IOutputTarget output) => _outputs.Remove(output);

    public bool RemoveOutputById(string outputId) => _outputs.RemoveAll(o => o.Id == outputId) > 0;

    /// <summary>
    /// Asks the engine to size the render target again from the outputs' requested sizes
    /// before the next frame.
    /// </summary>
    public void RequestResolutionOptimization() => _resolutionDirty = true;

    /// <summary>
    /// The size the canvas should render at: the largest size any of its outputs asks for, no
    /// larger than the configured size; the configured size when no output asks.
    /// </summary>
    internal (int Width, int Height) ComputeRenderSize()
    {
        int width = 0, height = 0;
        foreach (IOutputTarget output in _outputs)
        {
            if (!output.IsActive)
                continue;
            width = Math.Max(width, output.RequestedWidth);
            height = Math.Max(height, output.RequestedHeight);
        }

        if (width <= 0 || height <= 0)
            return (Config.Width, Config.Height);
        return (Math.Min(width, Config.Width), Math.Min(height, Config.Height));
    }

    internal bool TakeResolutionRequest()
    {
        bool dirty = _resolutionDirty;
        _resolutionDirty = false;
        return dirty;
    }
}
