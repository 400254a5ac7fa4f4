using Avalonia.Controls;

namespace RALBENOR.Rendering.Presentation;

/// <summary>
/// Pacers are per display, so a top level gets the pacer for the screen it sits on.
/// </summary>
public interface IPresentationPacers
{
    /// <summary>A pacer for the display that shows this top level.</summary>
    IPresentationPacer For(TopLevel topLevel);
}
