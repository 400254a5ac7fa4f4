namespace RALBENOR.Rendering.Services;

public sealed partial class MultiCanvasRenderService
{
    /// <summary>Id of the preview output the service creates at initialization.</summary>
    public const string PreviewOutputId = "preview";

    /// <summary>
    /// Records the show canvas a render canvas belongs to, so held automation values of that
    /// show canvas reach it. Unknown canvases are ignored.
    /// </summary>
    public void SetCanvasConfigStoreId(string canvasId, Guid configStoreId)
    {
        if (_disposed)
            return;

        if (_canvases.TryGetValue(canvasId, out var state))
        {
            state.ConfigStoreId = configStoreId;
        }
    }

    /// <summary>Drops the pixel layout of a show canvas. Callers hold _pixelGate.</summary>
    private void RemovePixelLayout(Guid? showCanvasId)
    {
        if (showCanvasId is { } id)
        {
            _pixelLayouts.Remove(id);
        }
    }
}
