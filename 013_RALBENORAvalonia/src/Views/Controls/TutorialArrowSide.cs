using Avalonia;
using Avalonia.Controls;
using Avalonia.Rendering.SceneGraph;

using Avalonia.Media;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Which edge of the window the tip of the arrow points towards.
/// </summary>
public enum TutorialArrowSide
{
    /// <summary>
    /// None hides the arrow.
    /// </summary>
    None,
    Left,
    Right,
    Bottom,
}
