using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Abstractions;

/// <summary>
/// Represents a rendered canvas surface ready for output.
/// Holds the render texture containing rendered content.
/// </summary>
public interface ICanvasSurface : IDisposable
{
    /// <summary>
    /// Unique identifier for this canvas instance.
    /// </summary>
    Guid Id { get; }

    /// <summary>
    /// Width of the rendered surface in pixels.
    /// </summary>
    int Width { get; }

    /// <summary>
    /// Height of the rendered surface in pixels.
    /// </summary>
    int Height { get; }

    /// <summary>
    /// Render target texture holding the canvas's rendered content; outputs read from it when the
    /// surface is handed to ConsumeSurface.
    /// </summary>
    TextureHandle RhiRt { get; }
    
    /// <summary>
    /// Overall alpha/opacity of the canvas composite output.
    /// </summary>
    double Alpha { get; set; }
}
