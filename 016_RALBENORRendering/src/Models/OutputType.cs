namespace RALBENOR.Rendering.Models;

/// <summary>
/// Types of output targets for canvas rendering.
/// </summary>
public enum OutputType
{
    /// <summary>LED mapping output - downsamples to LED pixels.</summary>
    LedMapping,
    
    /// <summary>Preview panel in Avalonia window.</summary>
    AvaloniaPreview,
    
    /// <summary>External display output (fullscreen/windowed).</summary>
    ExternalDisplay,
    
    /// <summary>NDI network output stream.</summary>
    NdiOutput,
    
    /// <summary>Recording/export to file.</summary>
    Recording,
    /// <summary>A CPU-side consumer of sampled pixels.</summary>
    SoftwareBuffer,
    /// <summary>Shown inside the application window.</summary>
    Internal,
}
