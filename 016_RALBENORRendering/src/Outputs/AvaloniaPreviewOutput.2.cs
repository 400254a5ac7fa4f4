using RALBENOR.Rendering.Abstractions;

namespace RALBENOR.Rendering.Outputs;

public sealed partial class AvaloniaPreviewOutput
{
    /// <summary>
    /// Offers a frame like <see cref="TryConsumeSurface(ICanvasSurface)"/>; the out flag reports
    /// that the frame was deferred and <see cref="ReadyAfterDrop"/> will follow.
    /// </summary>
    public bool TryConsumeSurface(ICanvasSurface surface, out bool readyAfterDropFollows)
    {
        bool taken = TryConsumeSurface(surface);
        readyAfterDropFollows = _lastFrameDeferred;
        return taken;
    }
}
