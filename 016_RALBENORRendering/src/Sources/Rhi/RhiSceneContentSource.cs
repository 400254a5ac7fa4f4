using System.Threading.Channels;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.Rendering.Core;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Sources.Rhi;

/// <summary>
/// Content source that draws a canvas with an <see cref="IRhiScene"/> in a render pass. The
/// source owns the scene and disposes it with itself.
/// </summary>
public sealed class RhiSceneContentSource : IContentSource, ITimeTrackingContentSource
{
    private readonly Channel<IContentSource> _stateChanged = Channel.CreateUnbounded<IContentSource>();
    private bool _disposed;

    public RhiSceneContentSource(string id, IRhiScene scene)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        Id = id;
        Scene = scene ?? throw new ArgumentNullException(nameof(scene));
    }

    public string Id { get; }

    /// <summary>The scene drawn into the canvas.</summary>
    public IRhiScene Scene { get; }

    public string Name => Scene.Name;

    public SourceType Type => SourceType.Shader;

    public PipelineType PipelineType => PipelineType.Rhi;

    /// <summary>Seconds of scene time played so far; the scene is drawn at this time.</summary>
    public double ElapsedTime { get; set; }

    public ChannelReader<IContentSource> StateChanged => _stateChanged.Reader;

    public void Update(double deltaTime)
    {
        if (_disposed)
            return;
        ElapsedTime += deltaTime;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _stateChanged.Writer.TryComplete();
        Scene.Dispose();
    }
}
