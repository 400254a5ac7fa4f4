using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace RALBENOR.Avalonia.Automation;

/// <summary>A pinch on a trackpad: two fingers drawn together or spread, raised as magnify gestures on the
/// control under the point.</summary>
public static class TouchpadPinch
{
    /// <summary>How many gestures a pinch is spread over.</summary>
    public const int Steps = 10;

    /// <summary>Spreads (more than 1) or closes (less than 1) the fingers by the factor over <see cref="Steps"/>
    /// gestures, each carrying the same share of it; <paramref name="afterEachStep"/> runs after each one.</summary>
    public static void Pinch(
        TopLevel top, Point point, double scale, Action? afterEachStep = null)
    {
        // Written so NaN fails too; a factor of 1 would be a pinch that does nothing.
        if (!(scale > 0) || !double.IsFinite(scale) || scale == 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(scale), scale, "A pinch spreads (more than 1, zoom in) or closes (less than 1, zoom out) the fingers by a positive factor.");
        }

        // Each gesture carries the Steps-th root of the factor minus one: a scale of 2 over 10
        // steps gives about 0.0718 each.
        var step = Math.Pow(scale, 1.0 / Steps) - 1;
        var fingers = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        for (var i = 0; i < Steps; i++)
        {
            // Hit-tested again at every step, since a gesture may change what sits under the
            // point; falls back to the window.
            var target = top.InputHitTest(point) as Interactive ?? top;
            target.RaiseEvent(new PointerDeltaEventArgs(
                Gestures.PointerTouchPadGestureMagnifyEvent,
                target,
                fingers,
                top,
                point,
                0,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.Other),
                KeyModifiers.None,
                new Vector(step, 0)));
            afterEachStep?.Invoke();
        }
    }
}
