using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Abstractions;

/// <summary>
/// Represents an output target that can consume rendered canvas surfaces.
/// Output targets can be LED mapping, display outputs, NDI streams, recording, etc.
/// Multiple output targets per canvas are supported.
/// </summary>
public interface IOutputTarget : IDisposable
{
    /// <summary>
    /// Unique identifier for this output target.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Type of output (LED mapping, Display, NDI, Recording, etc.).
    /// </summary>
    OutputType Type { get; }

    /// <summary>
    /// Whether this output is actively rendering frames.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// Whether this output should present the canvas it subscribes to.
    /// </summary>
    bool IsVisible { get; }

    /// <summary>
    /// Dispatch order within a canvas's output list. Lower values run earlier, 
    /// higher values run later.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Width this output asks to be rendered at.
    /// </summary>
    int RequestedWidth { get; }

    /// <summary>
    /// Height this output asks to be rendered at.
    /// </summary>
    int RequestedHeight { get; }

    /// <summary>
    /// Whether this output shows all canvases merged instead of a single canvas.
    /// </summary>
    bool MergeAllCanvases { get; }

    /// <summary>
    /// Minimum render size used when canvases are merged.
    /// </summary>
    (int Width, int Height) MergedCanvasRenderFloor { get; }

    /// <summary>
    /// Initialize the output target (called before first use).
    /// </summary>
    void Initialize();

    /// <summary>
    /// Consume a canvas surface.
    /// </summary>
    void ConsumeSurface(ICanvasSurface surface);
}
