namespace RALBENOR.Rendering.Models;

/// <summary>
/// What kind of RHI-facing surface a content source exposes, if any.
/// </summary>
public enum PipelineType
{
    /// <summary>
    /// No RHI surface.
    /// </summary>
    None = 0,

    /// <summary>Pixel-based source.</summary>
    Pixel = 2,

    /// <summary>Backend-generic RHI scene source.</summary>
    Rhi = 3,
    /// <summary>Raster frames from an <see cref="Abstractions.IPixelContentSource"/>.</summary>
    PixelFrame = 1,
}
