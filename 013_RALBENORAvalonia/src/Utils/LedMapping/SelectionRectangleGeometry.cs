using System;
using Avalonia;
using RALBENOR.Avalonia.Models;

namespace RALBENOR.Avalonia.Utils.LedMapping;

/// <summary>
/// Pixel-space geometry for the selection rectangle — the outline around the
/// selection plus its corner and rotate handles — and its pointer
/// hit-testing.
///
/// Coordinates match <see cref="LedCanvasSpace"/>: the origin is the canvas
/// control's top-left corner and <c>canvasSize</c> is the canvas size. The
/// pointer is first rotated back by <see cref="RotationDegrees"/> about
/// <see cref="Pivot"/> and everything is hit-tested there, unrotated.
/// </summary>
internal readonly struct SelectionRectangleGeometry
{
    /// <summary>
    /// Half-size of the square around a corner handle within which a press
    /// counts as a resize.
    /// </summary>
    internal const double CornerHitRadius = 8;

    /// <summary>
    /// Minimum half-size of the square around the rotate icon in which a press
    /// counts as a rotation (the actual value is the larger of this and half
    /// the icon's size).
    /// </summary>
    internal const double MinRotateHitRadius = 8;

    // Tried in this order, so where corner handles overlap the earlier one wins.
    private static readonly ResizeMode[] s_cornersInHitOrder =
    [
        ResizeMode.BottomLeft,
        ResizeMode.TopLeft,
        ResizeMode.TopRight,
        ResizeMode.BottomRight,
    ];

    private SelectionRectangleGeometry(
        Rect outline,
        Point pivot,
        double rotationDegrees,
        Point rotateHandleCenter,
        double rotateIconSize)
    {
        Outline = outline;
        Pivot = pivot;
        RotationDegrees = rotationDegrees;
        RotateHandleCenter = rotateHandleCenter;
        RotateIconSize = rotateIconSize;
    }

    /// <summary>
    /// The selection rectangle itself: the LED bounds grown outwards so the
    /// outermost LEDs don't touch it.
    /// </summary>
    internal Rect Outline { get; }

    /// <summary>
    /// <see cref="Outline"/> grown outwards by half a pixel.
    /// </summary>
    internal Rect Box => Outline.Inflate(0.5);

    /// <summary>
    /// Point the whole selection rotates around.
    /// </summary>
    internal Point Pivot { get; }

    /// <summary>
    /// Visual rotation of the selection, in degrees. The geometry above is
    /// expressed unrotated.
    /// </summary>
    internal double RotationDegrees { get; }

    /// <summary>
    /// Center of the rotate handle.
    /// </summary>
    internal Point RotateHandleCenter { get; }

    /// <summary>
    /// Side of the rotate icon.
    /// </summary>
    internal double RotateIconSize { get; }

    /// <summary>
    /// Where the tether line between the outline's top edge and the rotate
    /// handle starts.
    /// </summary>
    internal Point RotateTetherStart => new(Outline.Center.X, Outline.Top);

    /// <summary>
    /// Corner of <see cref="Outline"/> for
    /// <see cref="ResizeMode.TopLeft"/>/<see cref="ResizeMode.TopRight"/>/
    /// <see cref="ResizeMode.BottomLeft"/>/<see cref="ResizeMode.BottomRight"/>.
    /// </summary>
    internal Point GetCorner(ResizeMode corner) => corner switch
    {
        ResizeMode.TopLeft => Outline.TopLeft,
        ResizeMode.TopRight => Outline.TopRight,
        ResizeMode.BottomLeft => Outline.BottomLeft,
        ResizeMode.BottomRight => Outline.BottomRight,
        _ => throw new ArgumentOutOfRangeException(nameof(corner), corner, "Not a corner.")
    };

    /// <summary>
    /// Geometry for the selection bounds: <paramref name="relativeCenterBounds"/>
    /// marks the relative *centers* of the LEDs on the ends of the selection,
    /// so the outline wraps them one cell further out.
    /// </summary>
    /// <returns>Whether there is anything to draw and hit-test.</returns>
    internal static bool TryCreate(
        Rect? relativeCenterBounds,
        double rotationDegrees,
        Size canvasSize,
        int ledSize,
        out SelectionRectangleGeometry geometry)
    {
        geometry = default;

        // Nothing to draw without bounds or with an empty canvas; geometry stays default.
        if (relativeCenterBounds is not { } bounds ||
            canvasSize.Width <= 0 || canvasSize.Height <= 0)
        {
            return false;
        }

        // The outline and the rotate handle's placement assume a rect with
        // non-negative width and height.
        bounds = NormalizeRect(bounds);
        // Deflating by half a pixel puts a one-pixel stroke on pixel boundaries; Box inflates it
        // back for hit-testing.
        var outline = LedCanvasSpace.GetSelectionBox(
            bounds, canvasSize, ledSize).Deflate(0.5);

        // Pivot at the center of the selected LEDs' centers, in pixels.
        var centroid = new Point(
            bounds.Center.X * canvasSize.Width,
            bounds.Center.Y * canvasSize.Height);

        var lineWidth = ledSize;

        // Horizontally centered above the outline; below its top edge when
        // there is not enough room above.
        var rotateIconCenterX = outline.Center.X;

        // One LED size above the top edge, so the tether is as long as an LED is wide.
        var rotateIconCenterY = outline.Top - lineWidth;

        // If the icon would poke above the control, it is placed below the top edge instead.
        if (rotateIconCenterY - lineWidth / 2.0 < 0.0)
        {
            rotateIconCenterY = outline.Top + lineWidth;
        }

        geometry = new SelectionRectangleGeometry(
            outline,
            centroid,
            rotationDegrees,
            new Point(rotateIconCenterX, rotateIconCenterY),
            lineWidth);

        return true;
    }

    /// <summary>
    /// What a pointer press at <paramref name="pointer"/> means; the pointer
    /// is first rotated back about <see cref="Pivot"/> by
    /// <see cref="RotationDegrees"/>.
    /// </summary>
    /// <param name="includeBody">
    /// Whether a press inside the rectangle, away from the handles and the
    /// rotate icon, counts as <see cref="ResizeMode.Move"/>.
    /// </param>
    internal ResizeMode HitTest(Point pointer, bool includeBody)
    {
        // Skipping the rotation at zero avoids floating-point drift in the common case.
        var unrotated = RotationDegrees == 0
            ? pointer
            : RotateAround(pointer, Pivot, -RotationDegrees);

        // Corners are tested before the rotate handle and body, so a press on a handle near a
        // corner resizes.
        foreach (var corner in s_cornersInHitOrder)
        {
            if (IsWithin(unrotated, GetCorner(corner), CornerHitRadius))
            {
                return corner;
            }
        }

        // Hit area is at least 8 pixels each way even when LEDs, and so the icon, are tiny.
        if (IsWithin(unrotated,
            RotateHandleCenter,
            Math.Max(RotateIconSize / 2.0, MinRotateHitRadius)))
        {
            return ResizeMode.Rotate;
        }

        // Uses Box, half a pixel larger than Outline, so a press on the stroke counts as a move.
        if (includeBody && Box.Contains(unrotated))
        {
            return ResizeMode.Move;
        }

        return ResizeMode.None;
    }

    /// <summary>
    /// Normalized rectangle (positive width and height) covering the same
    /// area as <paramref name="rect"/>.
    /// </summary>
    internal static Rect NormalizeRect(Rect rect)
    {
        var x = rect.X;
        var y = rect.Y;
        var width = rect.Width;
        var height = rect.Height;

        if (width < 0)
        {
            // A negative width means X is the right edge; shift it so X is the left edge.
            x += width;
            width = -width;
        }

        if (height < 0)
        {
            y += height;
            height = -height;
        }

        return new Rect(x, y, width, height);
    }

    // A square (Chebyshev) test rather than a circle.
    private static bool IsWithin(Point point, Point center, double radius)
    {
        // Points at the square's corners, further than radius in a straight line, still count.
        return Math.Abs(point.X - center.X) <= radius &&
               Math.Abs(point.Y - center.Y) <= radius;
    }

    private static Point RotateAround(Point point, Point pivot, double degrees)
    {
        var angleInRadians = degrees * (Math.PI / 180);

        var cos = Math.Cos(angleInRadians);
        var sin = Math.Sin(angleInRadians);

        var dx = point.X - pivot.X;
        var dy = point.Y - pivot.Y;

        // With degrees 90, a point 10 right of the pivot moves to 10 below it, since Y grows
        // downwards.
        return new Point(pivot.X + (dx * cos) - (dy * sin), pivot.Y + (dx * sin) + (dy * cos));
    }
}
