using Avalonia.Media.Imaging;
using RALBENOR.Services;
using RALBENOR.Rendering.Services;
using SkiaSharp;

namespace RALBENOR.Avalonia.Rendering;

/// <summary>
/// Avalonia implementation of IPreviewCaptureService.
/// Captures the current frame from the preview render target.
/// </summary>
internal sealed class PreviewCaptureService(IMultiCanvasRenderService renderService) : IPreviewCaptureService
{
    /// <inheritdoc />
    public Task<WriteableBitmap?> CaptureCurrentFrameAsync()
    {
        // Delegate to the preview output's frame capture
        var previewOutput = renderService.PreviewOutput;

        // With no preview output attached the result is a completed null, never an exception.
        if (previewOutput != null)
        {
            // The 500 is passed straight to the output's capture call.
            return previewOutput.CaptureCurrentFrameAsync(500);
        }

        return Task.FromResult<WriteableBitmap?>(null);
    }
}
