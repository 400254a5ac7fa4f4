using Avalonia;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// A widget that can be drag-selected / moved with synthesized input.
/// </summary>
public interface IDragSurface
{
    /// <summary>
    /// The rectangle, in screen coordinates, to drag inside.
    /// </summary>
    Rect DragArea { get; }

    /// <summary>
    /// Where to start a selection marquee: somewhere inside the widget but not on
    /// anything that should not start a marquee. Null if a marquee cannot be started.
    /// </summary>
    Point? SelectionGrabPoint { get; }

    /// <summary>
    /// Where a drag that grabs the existing selection would start, or null if there is
    /// no reachable part of the selection to grab.
    /// </summary>
    Point? SelectionCentre { get; }

    /// <summary>
    /// Performs a left-button drag from one screen point to another, flushing the UI
    /// queue as it goes. Blocks until the drag is complete.
    /// </summary>
    void Drag(Point from, Point to, int moves);
}
