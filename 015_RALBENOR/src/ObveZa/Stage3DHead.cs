using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Rendering;

namespace RALBENOR.ObveZa;

/// <summary>
/// Non-focusable button with a hand cursor. Hit testing is limited to the control's
/// bounds and, when <see cref="Hits"/> is set, further narrowed by that predicate.
/// </summary>
public sealed class Stage3DHead : Button, ICustomHitTest
{
    /// <summary>
    /// Receives points in the control's own coordinates, already checked against its bounds. Null
    /// means the whole bounds are clickable.
    /// </summary>
    public Func<Point, bool>? Hits { get; set; }

    public Stage3DHead()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
        // Clicking never moves keyboard focus away from the stage view.
        Focusable = false;
    }

    /// <summary>
    /// The Rect starts at the origin because the point is local to the control. The predicate only
    /// runs for points inside the bounds.
    /// </summary>
    public bool HitTest(Point point) =>
        new Rect(Bounds.Size).Contains(point) && (Hits?.Invoke(point) ?? true);
}
