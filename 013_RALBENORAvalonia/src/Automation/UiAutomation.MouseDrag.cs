using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using RALBENOR.Data.Services;

namespace RALBENOR.Avalonia.Automation;

public sealed partial class UiAutomation
{
    /// <summary>
    /// A press at <paramref name="from"/>, <paramref name="moves"/> moves with the button held and
    /// a release at <paramref name="to"/> (all in the window's coordinates), through the window's
    /// own pointer events. Reports what was pressed on, what the release was over, and the tip the
    /// pressed thing showed at the pointer before it was let go.
    /// </summary>
    private static (UiElement Element, Visual EndedOver, string? Hint) MouseDrag(
        TopLevel top, Point from, Point to, int moves, Func<Visual, UiElement> describePressedOn,
        MouseButton button, KeyModifiers keys)
    {
        var mouse = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        var (buttons, pressed, released) = ButtonKinds(button);
        var raw = (RawInputModifiers)keys;

        var pressedOn = top.InputHitTest(from) as Interactive ?? top;
        var element = describePressedOn(pressedOn);
        // Capture before the press, so the press handler already sees the pointer as held.
        mouse.Capture(pressedOn as IInputElement);
        try
        {
            pressedOn.RaiseEvent(new PointerPressedEventArgs(
                pressedOn, mouse, top, from, 0, new PointerPointProperties(raw | buttons, pressed), keys, 1));

            var held = new PointerPointProperties(raw | buttons, PointerUpdateKind.Other);
            for (var step = 1; step <= moves; step++)
            {
                // The last step lands exactly on the release point.
                var point = from + ((to - from) * (step / (double)moves));
                var over = Holder(top, mouse, point);
                over.RaiseEvent(new PointerEventArgs(
                    InputElement.PointerMovedEvent, over, mouse, top, point, 0, held, keys));
            }

            var hint = pressedOn.GetSelfAndVisualAncestors().OfType<Control>()
                .Select(UiReach.HintShownAtPointer).FirstOrDefault(h => h is not null);
            var endedOver = (top.InputHitTest(to) as Visual) ?? top;
            var letGo = Holder(top, mouse, to);
            letGo.RaiseEvent(new PointerReleasedEventArgs(
                letGo, mouse, top, to, 0, new PointerPointProperties(raw, released), keys, button));
            return (element, endedOver, hint);
        }
        finally
        {
            mouse.Capture(null);
        }
    }
}
