using global::Avalonia.Media.Imaging;
using global::Avalonia.OpenGL;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Services;

/// <summary>
/// Service interface for capturing thumbnail images from OpenGL scenes
/// </summary>
public interface IThumbnailCaptureService
{
    /// <summary>
    /// Captures a thumbnail image from the specified scene
    /// </summary>
    /// <param name="sceneDescription">Description of the scene to render</param>
    /// <param name="width">Thumbnail width (default: 120)</param>
    /// <param name="height">Thumbnail height (default: 90)</param>
    /// <returns>Rendered bitmap thumbnail</returns>
    Task<Bitmap> CaptureSceneThumbnailAsync(
        ISceneDescription sceneDescription, 
        int width = 120, 
        int height = 90);
        
    /// <summary>
    /// Checks whether capturing is available (requires OpenGL context)
    /// </summary>
    bool IsCapturingAvailable { get; }
    
    /// <summary>
    /// Initializes the capturing service with an OpenGL context
    /// </summary>
    /// <param name="gl">OpenGL interface</param>
    void InitializeWithGlContext(GlInterface gl);
}
