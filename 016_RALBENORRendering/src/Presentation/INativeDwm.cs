namespace RALBENOR.Rendering.Presentation;

/// <summary>
/// Access to desktop window composition for pacing presentation.
/// </summary>
public interface INativeDwm
{
    /// <summary>Pumps pending frame presentations. Returns 0 on success.</summary>
    int Flush();
    /// <summary>
    /// Checked before flushing, since Flush is only useful while composition is enabled.
    /// </summary>
    bool IsCompositionEnabled();
}
