using System;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Abstractions;

/// <summary>
/// A content source declaring <see cref="PipelineType.PixelFrame"/>: a live raster
/// <see cref="PixelFrame"/> per call, plus a one-time <see cref="Initialize"/> hook for
/// backing-resource setup.
/// </summary>
public interface IPixelContentSource : IContentSource, IDisposable
{
    /// <summary>
    /// One-time setup of this source's backing resources.
    /// </summary>
    void Initialize();

    /// <summary>
    /// The current raster frame, or <c>null</c> when no frame is ready yet this call.
    /// </summary>
    PixelFrame GetCurrentFrame();

    /// <summary>
    /// This default implementation fixes the pipeline type for every implementer. Because it is
    /// explicit, it is visible only through IContentSource.
    /// </summary>
    PipelineType IContentSource.PipelineType => PipelineType.PixelFrame;
}
