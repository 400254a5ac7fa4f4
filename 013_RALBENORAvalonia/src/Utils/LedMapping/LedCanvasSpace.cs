using System;
using System.Runtime.CompilerServices;
using Avalonia;

namespace RALBENOR.Avalonia.Utils.LedMapping;

/// <summary>
/// Shared pixel-space math for rendering LEDs on the canvas and for
/// drawing/hit-testing the selection rectangle around them.
///
/// Everything here is in *pixel* coordinates of the canvas control, with the
/// origin at the control's top-left corner.
/// </summary>
internal static class LedCanvasSpace
{
    /// <summary>
    /// Inset between the canvas *edge* and the control's edge so that an LED
    /// sitting exactly on the edge (<c>relativePosition</c> = 1) is rendered
    /// inside the visible canvas.
    /// </summary>
    internal const double EdgePadding = 8.0;

    /// <summary>
    /// Border thickness drawn around the canvas.
    /// </summary>
    internal const int BorderThickness = 1;

    /// <summary>
    /// Border thickness drawn around the selected and hovered canvas/group.
    /// </summary>
    internal const int HoverBorderThickness = 4;

    /// <summary>
    /// Size of the canvas inside a control of <paramref name="controlSize"/>:
    /// the control size reduced by <see cref="EdgePadding"/> on each axis,
    /// never below zero.
    /// </summary>
    internal static Size GetCanvasSize(Size controlSize)
    {
        // With an 8-pixel padding a 100x50 control gives a 92x42 canvas; a control smaller than
        // the padding gives zero, not a negative size.
        return new Size(
            Math.Max(0, controlSize.Width - EdgePadding),
            Math.Max(0, controlSize.Height - EdgePadding));
    }

    /// <summary>
    /// Width in pixels of one LED square: truncated, and at least one pixel.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int GetLedSize(double ledWidth) =>
        (int)Math.Max(1, ledWidth);

    /// <summary>
    /// Top-left pixel of the LED whose center sits at the relative position
    /// (<c>relX</c>, <c>relY</c>), truncated and clamped at zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static (int X, int Y) GetLedOrigin(
        double relX, double relY, Size canvasSize, int ledSize)
    {
        // Integer halving: a 5-pixel LED has halfLed 2, so its origin sits 2 pixels before the
        // center.
        var halfLed = ledSize / 2;
        // Casting truncates toward zero, so 92 * 0.5 = 46 and 92 * 0.333 = 30.636 becomes 30.
        var x = (int)(canvasSize.Width * relX);
        var y = (int)(canvasSize.Height * relY);
        // An LED whose center is within half an LED of the edge is pinned to zero rather than
        // drawn at a negative origin.
        return (
            x > halfLed ? x - halfLed : 0,
            y > halfLed ? y - halfLed : 0);
    }

    /// <summary>
    /// Center in pixel space of the LED whose center sits at the relative
    /// position (<c>relX</c>, <c>relY</c>).
    /// </summary>
    internal static Point GetLedCenter(
        double relX, double relY, Size canvasSize, int ledSize)
    {
        var (x, y) = GetLedOrigin(relX, relY, canvasSize, ledSize);
        // Uses the clamped origin, so near the left or top edge the center can sit right of or
        // below the relative position.
        return new Point(x + (ledSize / 2.0), y + (ledSize / 2.0));
    }

    /// <summary>
    /// Selection-outline rectangle in pixel space for LEDs whose centers span
    /// <paramref name="relativeCenterBounds"/> (relative coordinates).
    ///
    /// The relative bounds mark the *centers* of the LEDs on the ends of the
    /// selection, so a hugging outline needs one extra LED cell past the far
    /// end — plus one pixel of headroom on each side. The outline is clamped
    /// to zero and to the canvas size plus <see cref="EdgePadding"/>.
    /// </summary>
    internal static Rect GetSelectionBox(
        Rect relativeCenterBounds, Size canvasSize, int ledSize)
    {
        // Both ends go through the same origin math so the outline lines up with the LEDs as
        // drawn.
        var (left, top) = GetLedOrigin(
            relativeCenterBounds.Left, relativeCenterBounds.Top, canvasSize, ledSize);

        // Right and Bottom give the origin of the far LED; its full width is added below.
        var (right, bottom) = GetLedOrigin(
            relativeCenterBounds.Right, relativeCenterBounds.Bottom, canvasSize, ledSize);

        // Keep the outline within the canvas plus its edge padding.
        var maxX = Math.Ceiling(canvasSize.Width + EdgePadding);
        var maxY = Math.Ceiling(canvasSize.Height + EdgePadding);

        // One pixel of headroom before the first LED, never below zero.
        var minX = Math.Max(0.0, left - 1.0);
        var minY = Math.Max(0.0, top - 1.0);
        // The far LED's origin plus its width plus one pixel: origin 80 and ledSize 10 give 91,
        // capped at the canvas width plus padding.
        var maxRight = Math.Min(maxX, right + ledSize + 1.0);
        var maxBottom = Math.Min(maxY, bottom + ledSize + 1.0);

        // Width and height stay non-negative even when the caps cross the minimum.
        return new Rect(
            minX,
            minY,
            Math.Max(0.0, maxRight - minX),
            Math.Max(0.0, maxBottom - minY));
    }
}
