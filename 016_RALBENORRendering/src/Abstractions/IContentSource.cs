using System.Threading.Channels;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Abstractions;

/// <summary>
/// Interface for content sources that provide previewable content (shaders, media, NDI, etc.)
/// </summary>
public interface IContentSource : IDisposable
{
    /// <summary>
    /// Unique identifier for this content source
    /// </summary>
    string Id { get; }
    
    /// <summary>
    /// Display name for UI
    /// </summary>
    string Name { get; }
    
    /// <summary>
    /// Type of content source
    /// </summary>
    SourceType Type { get; }

    /// <summary>
    /// Tells the engine which RHI-facing surface this source exposes; None means the source has no
    /// RHI surface at all.
    /// </summary>
    PipelineType PipelineType { get; }
    
    /// <summary>
    /// Advances the source by deltaTime; state that settles asynchronously is reported through
    /// StateChanged rather than by this call.
    /// </summary>
    void Update(double deltaTime);

    /// <summary>
    /// Channel reader that signals when the source's internal state changes asynchronously
    /// (e.g., video loaded, decoding completed, shader compilation finished).
    /// </summary>
    ChannelReader<IContentSource> StateChanged { get; }
}
