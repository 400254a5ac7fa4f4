/*
 * Outline that a spotlight cut-out can take: plain rectangle, rounded rectangle, or ellipse.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using System.Reactive.Disposables;

namespace RALBENOR.Avalonia.Tutorial;

public enum SpotlightShape
{
    Rectangle,
    RoundedRect,
    Ellipse
}
