namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Marks a control whose picture comes from the renderer rather than from Avalonia's own drawing:
/// automation waits for a freshly drawn frame before reading or operating it.
/// </summary>
public interface IRendererDrawn
{
}
