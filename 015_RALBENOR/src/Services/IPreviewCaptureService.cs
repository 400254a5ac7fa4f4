/*
 * Asynchronously captures the current preview frame as a writeable bitmap, or null.
 */
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace RALBENOR.Services;

public interface IPreviewCaptureService
{
    Task<WriteableBitmap?> CaptureCurrentFrameAsync();
}
