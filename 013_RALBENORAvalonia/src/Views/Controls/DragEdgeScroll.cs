using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Edge auto-scroll of a ScrollViewer while a pointer drags over it.
/// </summary>
public static class DragEdgeScroll
{
    /// <summary>Edge band height, in px (capped at a third of the viewer's height).</summary>
    public const double ZonePx = 48;
    /// <summary>Max scroll step per move, in px.</summary>
    public const double MaxStepPx = 24;

    /// <summary>
    /// Scroll `scroll` if the pointer is inside a top/bottom edge band; the step grows with how
    /// deep the pointer is in the band, up to `MaxStepPx`. Returns true when the offset actually
    /// changed, so the caller knows to re-resolve its drop target — the list shifted under a
    /// now-stationary pointer.
    /// </summary>
    public static bool Step(ScrollViewer scroll, PointerEventArgs e)
    {
        double y = e.GetPosition(scroll).Y;
        double height = scroll.Bounds.Height;
        // A 120px viewer gets a 40px band instead of 48, so the two bands never cover more than
        // two thirds.
        double zone = Math.Min(ZonePx, height / 3);
        // A zero-height viewer yields a zero band, which would divide by zero below.
        if (zone <= 0) return false;

        double dy = 0;
        // Step scales linearly with depth: with a 48px band, a pointer at y=12 gives -24*(36/48) =
        // -18px.
        if (y < zone) dy = -MaxStepPx * Math.Min(1, (zone - y) / zone);
        else if (y > height - zone) dy = MaxStepPx * Math.Min(1, (y - (height - zone)) / zone);
        if (dy == 0) return false;

        // When content is shorter than the viewport the range collapses to zero, so no scroll
        // happens.
        double maxOffset = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
        double newOffset = Math.Clamp(scroll.Offset.Y + dy, 0, maxOffset);
        // Already at the limit: report false so the caller does not re-resolve a target that did
        // not move.
        if (newOffset == scroll.Offset.Y) return false;
        scroll.Offset = new Vector(scroll.Offset.X, newOffset);
        return true;
    }
}
