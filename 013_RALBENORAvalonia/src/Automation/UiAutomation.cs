using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RALBENOR.Data.Services;

namespace RALBENOR.Avalonia.Automation;

/// <summary>
/// Drives RALBENOR's UI from the running process — the adapter behind <see cref="IUiAutomation"/>.
/// One instance serves every automation query; they all run on the UI thread.
/// </summary>
public sealed partial class UiAutomation : IUiAutomation
{
    private readonly Func<Window> _mainWindow;

    // Catches the screen up with what was just done: gated on the visualiser having drawn a fresh
    // picture, never on the clock — so it takes no time when nothing has changed.
    private readonly IScreenCatchUp? _screen;

    /// <summary>How many points a drag is spread over, so a canvas sees a drag and not a jump.</summary>
    private const int DragMoves = 10;

    /// <summary>
    /// How far a press on a drawn thing pulls before the drag goes on: it must be more than the drag
    /// threshold, or the release is taken for the end of a click.
    /// </summary>
    private const double DrawnDragStart = 12;

    /// <summary>How many points a move with a held button is spread over.</summary>
    private const int HeldMoveSteps = 6;

    public UiAutomation(Func<Window> mainWindow, IScreenCatchUp? screen = null)
    {
        _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        _screen = screen;
    }

    public async Task<IReadOnlyList<UiElement>> ListAsync(string? within, string? withinName, int limit)
    {
        // A row bound after the first render is only there on a later frame, so the list waits
        // for one to be drawn.
        await NextDrawnFrameAsync();

        return await OnUi(() =>
        {
            var surfaces = Surfaces();
            var controls = within is null
                ? UiTree.VisibleControls(surfaces).Where(c => UiTree.IdOf(c) is not null)
                : UiTree.VisibleControls(UiTree.Scope(Container(surfaces, within, withinName)))
                    .Skip(1)                                          // the container itself
                    .Where(c => UiTree.IdOf(c) is not null || IsUsable(c));

            // Limit is raised to at least 1, so zero or a negative value still returns one element
            // when any match.
            return (IReadOnlyList<UiElement>)controls.Take(Math.Max(1, limit)).Select(Describe).ToList();
        });
    }

    public async Task<UiElement> ReadAsync(UiTarget target)
    {
        // A picture is read fresh: one already drawn would register as steady and hand the test a
        // picture nothing has done to yet.
        await await OnUi(() => _screen is not null && Resolve(target) is IRendererDrawn
            ? _screen.NextFrameAsync()
            : Task.CompletedTask);
        return await OnUi(() => Describe(Resolve(target)));
    }

    // ===== activation ===================================================================

    public Task<UiElement> InvokeAsync(UiTarget target, string? modifiers = null)
    {
        var (keys, wrong) = ParseKeys(modifiers);
        if (wrong is not null) return Task.FromException<UiElement>(new UiAutomationException(wrong));

        return ActAsync(target, control => Holding(
            TopLevel.GetTopLevel(control)
            ?? throw new UiAutomationException($"'{Label(control)}' is not in a window."), keys, () =>
        {
            // A control with its own notion of a click gets it with the modifiers held; a menu
            // item and a list row are clicked the way a mouse would; a selectable item is
            // selected; anything else is invoked through its peer.
            if (control is IKeyedClick clicked) Click(control, clicked, keys);
            else if (control is MenuItem item) ClickMenuItem(item);
            else if (control is ListBoxItem row) ClickRow(row, keys);
            else if (UiSelection.GetItem(control) is { IsSelectable: true } selectable) selectable.Select();
            else Provider<IInvokeProvider>(control, "pressed (invoke)").Invoke();
        }));
    }

    public async Task<UiElement> DoubleClickAtAsync(UiTarget target, UiPoint at)
    {
        await ActAsync(target, control =>
        {
            var (top, point) = PointerAt(control, at);
            // A double click is two presses: the first with a count of 1 and the second with a
            // count of 2, as hardware reports them.
            MouseClick(top, point, KeyModifiers.None, 1);
            MouseClick(top, point, KeyModifiers.None, 2);
        });

        // Double-click handlers often change the drawn picture. The read waits for a frame and
        // then for Background work.
        await NextDrawnFrameAsync();
        return await OnUi(() => Describe(Resolve(target)), priority: DispatcherPriority.Background);
    }

    public Task<UiElement> ClickAtAsync(UiTarget target, UiPoint at, string? modifiers = null)
    {
        var (keys, wrong) = ParseKeys(modifiers);
        if (wrong is not null) return Task.FromException<UiElement>(new UiAutomationException(wrong));

        return ActAsync(target, control =>
        {
            var (top, point) = PointerAt(control, at);
            Holding(top, keys, () => MouseClick(top, point, keys, 1));
        });
    }

    public Task<UiElement> WheelAsync(UiTarget target, UiPoint at, int notches, bool sideways = false, string? modifiers = null)
    {
        var (keys, wrong) = ParseKeys(modifiers);
        if (wrong is not null) return Task.FromException<UiElement>(new UiAutomationException(wrong));
        if (notches == 0)
            return Task.FromException<UiElement>(new UiAutomationException(sideways
                ? "Turn the wheel sideways at least one notch: positive scrolls right, negative left."
                : "Turn the wheel at least one notch: positive away from you (scroll up, zoom in), negative toward you."));

        return ActAsync(target, control =>
        {
            var (top, point) = PointerAt(control, at, true);
            var mouse = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
            // One notch at a time; sideways, a positive turn is a negative horizontal delta.
            var notch = sideways ? new Vector(-Math.Sign(notches), 0) : new Vector(0, Math.Sign(notches));
            Holding(top, keys, () =>
            {
                for (var turned = 0; turned < Math.Abs(notches); turned++)
                {
                    // The hit test is repeated for each notch, because a scroll can move a
                    // different control under the point.
                    var over = Holder(top, mouse, point);
                    over.RaiseEvent(new PointerWheelEventArgs(
                        over, mouse, top, point, 0,
                        new PointerPointProperties((RawInputModifiers)keys, PointerUpdateKind.Other), keys, notch));
                }
            });
        });
    }

    public Task<UiElement> PinchAsync(UiTarget target, UiPoint at, double scale)
    {
        // The negated comparison also turns NaN away, since NaN > 0 is false. 1 is refused because
        // it would pinch nothing.
        if (!(scale > 0) || !double.IsFinite(scale) || scale == 1)
            return Task.FromException<UiElement>(new UiAutomationException(
                "Pinch by a positive factor other than 1: more than 1 spreads the fingers (zoom in), less than 1 closes them (zoom out)."));

        return ActAsync(target, control =>
        {
            var (top, point) = PointerAt(control, at, true);
            TouchpadPinch.Pinch(top, point, scale, null);
        });
    }

    /// <summary>
    /// Reads modifier names the way <see cref="KeyChord"/> does and reports a wrong one as a
    /// message, which the caller turns into a result that says what is wrong.
    /// </summary>
    private static (KeyModifiers Keys, string? Error) ParseKeys(string? modifiers)
    {
        try
        {
            // Blank or whitespace means no modifiers. Only a non-blank string is parsed.
            return (string.IsNullOrWhiteSpace(modifiers) ? KeyModifiers.None : KeyChord.ParseModifiers(modifiers), null);
        }
        catch (ArgumentException e)
        {
            return (KeyModifiers.None, e.Message);
        }
    }

    /// <summary>
    /// Holds the named modifiers down for as long as <paramref name="act"/> runs, the way someone
    /// holds shift down while they click.
    /// </summary>
    private static void Holding(TopLevel window, KeyModifiers keys, Action act)
    {
        var (presses, releases) = KeyChord.Holding((RawInputModifiers)keys);
        foreach (var (physical, raw, isDown) in presses)
            Stroke(window, physical, raw, isDown);
        // The releases run in the finally, so a throw from the action never leaves a modifier held
        // down for later input.
        try { act(); }
        finally
        {
            foreach (var (physical, raw, isDown) in releases)
                Stroke(window, physical, raw, isDown);
        }
    }

    /// <summary>
    /// Where a spot, given as fractions of the control, lands in its window — refused when a person
    /// could not put the pointer there.
    /// </summary>
    private static (TopLevel Top, Point Point) PointerAt(Control control, UiPoint at, bool whatIsOnTopTakesIt = false)
    {
        // Written negated so that NaN fails, as does anything outside 0 to 1. Both ends are
        // inclusive.
        if (!(at.X >= 0 && at.X <= 1) || !(at.Y >= 0 && at.Y <= 1))
            throw new UiAutomationException($"({at.X}, {at.Y}) is not on '{Label(control)}': give the spot as fractions of it, 0-1.");

        var wrong = UiReach.WhyNotReachable(control, At(control, at), out var top, out var point, null, whatIsOnTopTakesIt);
        if (wrong is not null) throw new UiAutomationException(wrong);
        return (top, point);
    }

    // ===== dragging ====================================================================

    /// <summary>
    /// Where a pointer has been pressed and is not yet let go of: the press, and every move since,
    /// belong together, like a finger on a fader.
    /// </summary>
    private HeldPointer? _held;

    public async Task<UiDrag> DragAsync(
        UiTarget target, UiPoint by, UiPoint? from, string? button = null, string? modifiers = null)
    {
        // A wrong modifier or button is reported before a single event is sent.
        var (keys, wrong) = ParseKeys(modifiers);
        if (wrong is not null) throw new UiAutomationException(wrong);
        var heldButton = ParseButton(button);
        // The outer await gets the task that NextFrameAsync returns, on the UI thread; the inner
        // await waits for the frame itself. Only a drawn control waits, so a plain control takes
        // no time here.
        await (await OnUi(() => _screen is not null && Resolve(target) is IRendererDrawn
            ? _screen.NextFrameAsync()
            : Task.CompletedTask).ConfigureAwait(true)).ConfigureAwait(true);

        var (dragged, draggedOn, grabbedAt, letGoneAt, centreBefore) = await OnUi(() =>
        {
            var control = Resolve(target);
            var surface = control as IDragSurface
                ?? throw new UiAutomationException(
                    $"'{Label(control)}' ({control.GetType().Name}) is not operated by dragging.");
            if (!control.IsEffectivelyEnabled)
                throw new UiAutomationException($"'{Label(control)}' is disabled — a person could not use it now.");

            var area = surface.DragArea;
            // An area that has not been laid out would make Fraction divide by zero when the
            // result is reported.
            if (area.Width <= 0 || area.Height <= 0)
                throw new UiAutomationException($"'{Label(control)}' has no area to drag in yet — it is not laid out.");

            // From is read in fractions of DragArea, not of the control's bounds. For example,
            // (0.25, 0.5) in an area at (10, 20) sized 400×200 gives (110, 120).
            var grab = from is { } g
                ? new Point(area.X + g.X * area.Width, area.Y + g.Y * area.Height)
                : surface.SelectionGrabPoint
                  ?? throw new UiAutomationException(
                      $"Nothing selected is visible on '{Label(control)}' to grab: select something first "
                      + "(e.g. ui_select a fixture card, or ui_invoke a fixture's head in the visualiser), or pass 'from'.");

            var unreachable = UiReach.WhyNotReachable(control, grab, out var top, out var pressAt);
            if (unreachable is not null) throw new UiAutomationException(unreachable);

            // The offset is in fractions of the drag area. For example, with by = (0.5, 0) on a
            // 400-wide area, letting go lands 200 to the right of the grab point.
            var letGoAt = grab + new Vector(by.X * area.Width, by.Y * area.Height);
            var grabbed = surface.SelectionCentre;

            // Only a plain left drag with no modifiers uses the surface's own Drag. Any other
            // button or held key is sent as window pointer events instead.
            if (heldButton == MouseButton.Left && keys == KeyModifiers.None)
            {
                surface.Drag(grab, letGoAt, DragMoves);
            }
            else
            {
                // Another button or a held modifier goes through the window's own events: the
                // surface's own drag applies neither.
                var letGoOnScreen = control.TranslatePoint(letGoAt, top)
                    ?? throw new UiAutomationException($"'{Label(control)}' is not on screen.");
                // Modifiers are pressed before the press and released after the release. Holding
                // releases them even when MouseDrag throws.
                Holding(top, keys, () => MouseDrag(top, pressAt, letGoOnScreen, DragMoves,
                    v => Describe(Nearest(v)), heldButton, keys));
            }

            return (control, surface, grab, letGoAt, grabbed);
        });

        // After the drag, a drawn surface is given a frame so the selection centre read next
        // reflects where the drag left it.
        await (await OnUi(() => _screen is not null && dragged is IRendererDrawn
            ? _screen.NextFrameAsync()
            : Task.CompletedTask).ConfigureAwait(true)).ConfigureAwait(true);
        // Background priority lets the input the drag queued be handled before the surface is
        // read. CentreBefore is null when nothing was selected, and so is the centre after.
        return await OnUi(() =>
        {
            var area = draggedOn.DragArea;
            var element = Describe(dragged);
            return new UiDrag(element, Fraction(area, grabbedAt), Fraction(area, letGoneAt),
                centreBefore is { } g ? Fraction(area, g) : null,
                draggedOn.SelectionCentre is { } c ? Fraction(area, c) : null);
        },
            priority: DispatcherPriority.Background);
    }

    public async Task<UiDragOnto> DragOntoAsync(UiTarget from, UiTarget onto, UiPoint? ontoAt = null, UiPoint? fromAt = null)
    {
        // A drawn thing that takes clicks is picked up through its own surface and pushed past the
        // drag threshold (see DragDrawnOntoAsync).
        var drawn = await OnUi(() => Resolve(from) is IRendererDrawn and IKeyedClick);
        if (drawn) return await DragDrawnOntoAsync(from, onto, ontoAt, fromAt);

        var (element, endedOver, hint) = await OnUi(() =>
        {
            var control = Resolve(from);

            // A control that is clicked, not operated through its parts, is not dragged: say so,
            // naming the right gesture. Decided by the runtime type alone.
            var controlType = control.GetType();
            // The refusal depends only on the control's type. An instance with no handlers of its
            // own is still refused when its type is clicked.
            if (OperableControls.IsOperable(controlType) && !OperableControls.IsOperatedThroughItsParts(controlType))
                throw new UiAutomationException(
                    $"'{Label(control)}' ({controlType.Name}) is not operated by dragging — it is clicked (ui_invoke).");

            var onTo = Resolve(onto);
            var pressAt = fromAt is { } f ? At(control, f) : Centre(control);

            var wrong = UiReach.WhyNotReachable(control, pressAt, out var window, out var revealedAt, onPicked: true);
            if (wrong is not null) throw new UiAutomationException(wrong);

            // Where the dragged thing goes: the given spot on the target, or its middle.
            var aimed = ontoAt is { } o ? At(onTo, o) : Centre(onTo);
            var wantedAt = onTo.TranslatePoint(aimed, window)
                ?? throw new UiAutomationException($"'{Label(onTo)}' is not on screen — a person would scroll to it first.");
            // TranslatePoint can succeed for a point outside the window's client area. A person
            // could not release there, so such a point is refused.
            if (!new Rect(window.ClientSize).Contains(wantedAt))
                throw new UiAutomationException($"'{Label(onTo)}' is not on screen — a person would scroll to it first.");

            return MouseDrag(window, revealedAt, wantedAt, DragMoves, pressedOn => Describe(Nearest(pressedOn)),
                MouseButton.Left, KeyModifiers.None);
        });

        return await OnUi(() => new UiDragOnto(element, Describe(Nearest(endedOver)), hint),
            priority: DispatcherPriority.Background);
    }

    /// <summary>
    /// Picks the drawn thing up (pushing it past the drag threshold, the way a finger would), holds
    /// it while the drawn surface is redrawn, then aims at the target and lets go. The press and
    /// every move go through the surface before the release, or the release is taken for a click.
    /// </summary>
    private async Task<UiDragOnto> DragDrawnOntoAsync(
        UiTarget from, UiTarget onto, UiPoint? ontoAt, UiPoint? fromAt)
    {
        // A pointer of its own for this gesture, let go of however the gesture ends.
        var mouse = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        // The held-left-button state is reused for every move of the gesture. The release sends
        // its own state, with no buttons down.
        var held = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.Other);

        var (top, grabbedAt, element, picked) = await OnUi(() =>
        {
            var picking = Resolve(from);
            if (!picking.IsEffectivelyEnabled)
                throw new UiAutomationException($"'{Label(picking)}' is disabled — a person could not use it now.");

            // Taken where a click on it lands, unless a spot on it is given.
            var at = fromAt is { } f ? At(picking, f) : ((IKeyedClick)picking).ClickPoint;
            var wrong = UiReach.WhyNotReachable(picking, at, out var reachedTop, out var pressAt,
                onPicked: true);
            if (wrong is not null) throw new UiAutomationException(wrong);

            // The capture goes to what the press is delivered to: a captured pointer delivers its
            // events to the control that holds it, whatever it is over.
            var pressedOn = reachedTop.InputHitTest(pressAt) as Interactive ?? reachedTop;
            mouse.Capture(pressedOn as IInputElement);
            pressedOn.RaiseEvent(new PointerPressedEventArgs(
                pressedOn, mouse, reachedTop, pressAt, 0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed),
                KeyModifiers.None, 1));

            // Past the threshold before the surface is redrawn, so the drag has begun.
            var grabPoint = pressAt + new Vector(DrawnDragStart, 0);
            var heldOver = Holder(reachedTop, mouse, grabPoint);
            heldOver.RaiseEvent(new PointerEventArgs(
                InputElement.PointerMovedEvent, heldOver, mouse, reachedTop, grabPoint,
                0, held, KeyModifiers.None));

            return (reachedTop, grabPoint, Describe(Nearest(pressedOn)), picking);
        });

        // The finally releases capture even when the target can't be resolved or is off screen. A
        // captured pointer left behind would swallow later input.
        try
        {
            // The surface redraws with the drag under way before the target is resolved and the
            // pointer is moved onto it.
            await NextDrawnFrameAsync();
            return await OnUi(() =>
            {
                var onTo = Resolve(onto);

                // A spot on the target is taken in the box it draws itself in, where it has one;
                // without a spot, where a click on it lands, or its middle.
                Point aimedOn;
                if (ontoAt is { } spot)
                    aimedOn = DrawnBox(onTo) is { Width: > 0 } box
                        ? new Point(box.X + spot.X * box.Width, box.Y + spot.Y * box.Height)
                        : At(onTo, spot);
                else
                    aimedOn = onTo is IKeyedClick keyed ? keyed.ClickPoint : Centre(onTo);

                var wantedAt = onTo.TranslatePoint(aimedOn, top)
                    ?? throw new UiAutomationException($"'{Label(onTo)}' is not on screen — a person would scroll to it first.");
                if (!new Rect(top.ClientSize).Contains(wantedAt))
                    throw new UiAutomationException($"'{Label(onTo)}' is not on screen — a person would scroll to it first.");

                // The pointer is carried there in steps, as a hand would carry it.
                for (var step = 1; step <= DragMoves; step++)
                {
                    // The steps run from 1 to DragMoves, so the last move lands exactly on
                    // wantedAt. With 10 moves, step 3 is 30% of the way.
                    var point = grabbedAt + ((wantedAt - grabbedAt) * (step / (double)DragMoves));
                    var heldOver = Holder(top, mouse, point);
                    heldOver.RaiseEvent(new PointerEventArgs(
                        InputElement.PointerMovedEvent, heldOver, mouse, top, point,
                        0, held, KeyModifiers.None));
                }

                // What the picked thing shows at the pointer as it is let go, if anything.
                var hint = picked?.GetSelfAndVisualAncestors()
                    .OfType<Control>().Select(UiReach.HintShownAtPointer)
                    .FirstOrDefault(h => h is not null);

                // What is under the release point is hit-tested independently of capture. The
                // report names where the pointer ended, not the control that holds capture.
                var nearest = (top.InputHitTest(wantedAt) as Visual) ?? top;
                var overHeld = Holder(top, mouse, wantedAt);
                overHeld.RaiseEvent(new PointerReleasedEventArgs(
                    overHeld, mouse, top, wantedAt, 0, new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased),
                    KeyModifiers.None, MouseButton.Left));
                return new UiDragOnto(element, Describe(Nearest(nearest)), hint);
            },
                priority: DispatcherPriority.Background);
        }
        finally
        {
            await OnUi(() =>
            {
                mouse.Capture(null);
                return true;
            });
        }
    }

    /// <summary>
    /// Where a drawn control paints itself, in its own coordinates: its automation bounding
    /// rectangle translated out of root coordinates.
    /// </summary>
    private static Rect? DrawnBox(Control control)
    {
        var peer = ControlAutomationPeer.CreatePeerForElement(control);
        if (peer is null) return null;
        var bounds = peer.GetBoundingRectangle();
        // A zero-width rectangle counts as no box. The caller then falls back to the control's own
        // bounds.
        if (bounds.Width <= 0) return null;
        if (control.GetVisualRoot() is not Visual root) return null;
        return root.TranslatePoint(bounds.TopLeft, control) is { } origin
            ? new Rect(origin, bounds.Size) : null;
    }

    /// <summary>
    /// Where a pointer has been pressed and is not yet let go of.
    /// </summary>
    private sealed record HeldPointer(Pointer Mouse, TopLevel Top, MouseButton Button, KeyModifiers Keys, Control PressedOn)
    {
        public Point At { get; set; }
    }

    public async Task<UiElement> PointerDownAsync(UiTarget target, UiPoint at, string? button = null, string? modifiers = null)
    {
        var (keys, wrong) = ParseKeys(modifiers);
        if (wrong is not null) throw new UiAutomationException(wrong);
        var heldButton = ParseButton(button);

        var pressed = await OnUi(() =>
        {
            // A pointer that has been left holding a button must not hold the next one hostage.
            if (_held is { } stale)
            {
                if (!stale.Top.IsVisible || stale.PressedOn is not { } gone
                    || !gone.IsEffectivelyVisible || gone.GetVisualRoot() is null)
                {
                    _held = null;
                    stale.Mouse.Capture(null);
                }
            }
            if (_held is not null)
                throw new UiAutomationException("A button is already held down (ui_pointer_down): let it go first with ui_pointer_up.");

            var control = Resolve(target);
            var point = At(control, at);

            // A press lands only where a person could press: what is on top takes it.
            var wrong = UiReach.WhyNotReachable(control, point, out var top, out var pressAt,
                onPicked: true);
            if (wrong is not null) throw new UiAutomationException(wrong);

            var mouse = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
            var (buttons, kind) = Buttons(heldButton);

            // Capture goes where the press will be delivered (see the drag's own press above).
            var pressedOn = top.InputHitTest(pressAt) as Interactive ?? top;
            // Capture is set before the press is raised, so the press handler already sees the
            // pointer as captured.
            mouse.Capture(pressedOn as IInputElement);

            // _held is recorded before the event is raised. If the press handler throws, the held
            // state stays, and a later PointerUp can still release it.
            _held = new HeldPointer(mouse, top, heldButton, keys, control) { At = pressAt };
            pressedOn.RaiseEvent(new PointerPressedEventArgs(
                pressedOn, mouse, top, pressAt, 0, new PointerPointProperties((RawInputModifiers)keys | buttons, kind),
                keys, 1));

            return Describe(Nearest(pressedOn));
        });

        // The press is a sample: the moves that follow are read from a picture drawn after it.
        await NextDrawnFrameAsync();
        return pressed;
    }

    public async Task<UiElement> PointerMoveAsync(UiTarget target, UiPoint at)
    {
        await OnUi(() =>
        {
            var held = _held ?? throw new UiAutomationException("No button is held: press one first (ui_pointer_down).");
            var control = Resolve(target);
            // The target may be a different control from the one pressed. Its spot is translated
            // into the held window's coordinates.
            if (control.TranslatePoint(At(control, at), held.Top) is not { } wantedAt)
                throw new UiAutomationException($"'{Label(control)}' is not on screen.");

            var (buttons, _) = Buttons(held.Button);
            var pointer = new PointerPointProperties((RawInputModifiers)held.Keys | buttons, PointerUpdateKind.Other);
            var from = held.At;
            for (var step = 1; step <= HeldMoveSteps; step++)
            {
                // The move starts from where the last press or move ended, not from the target.
                // Steps 1 to HeldMoveSteps end exactly on wantedAt.
                var point = from + ((wantedAt - from) * (step / (double)HeldMoveSteps));
                var over = Holder(held.Top, held.Mouse, point);
                over.RaiseEvent(new PointerEventArgs(
                    InputElement.PointerMovedEvent, over, held.Mouse, held.Top, point, 0, pointer, held.Keys));
            }
            // Storing the end point makes the next move or release continue from here.
            held.At = wantedAt;
            return true;
        });

        await NextDrawnFrameAsync();
        return await OnUi(() =>
        {
            // _held is set here by the move just done. If a PointerUp ran in between, this throws.
            var held = _held!;
            return Describe(Nearest((held.Top.InputHitTest(held.At) as Visual) ?? held.Top));
        },
            priority: DispatcherPriority.Background);       // which tile the changed render shows
    }

    public async Task<UiElement> PointerUpAsync()
    {
        var letGoOver = await OnUi(() =>
        {
            var held = _held ?? throw new UiAutomationException("No button is held: press one first (ui_pointer_down).");
            // _held is cleared before the release is raised. A throw from a release handler still
            // leaves no button held, and the finally frees capture.
            _held = null;
            try
            {
                // The release carries only the held modifiers, with no button bits, because the
                // button has just been lifted.
                var (_, _, released) = ButtonKinds(held.Button);
                var underPointer = (held.Top.InputHitTest(held.At) as Visual) ?? held.Top;
                var over = Holder(held.Top, held.Mouse, held.At);
                over.RaiseEvent(new PointerReleasedEventArgs(
                    over, held.Mouse, held.Top, held.At, 0,
                    new PointerPointProperties((RawInputModifiers)held.Keys, released), held.Keys, held.Button));
                return Describe(Nearest(underPointer));
            }
            finally
            {
                held.Mouse.Capture(null);
            }
        });
        await NextDrawnFrameAsync();
        return letGoOver;
    }

    private static (RawInputModifiers Down, PointerUpdateKind Kind) Buttons(MouseButton button)
    {
        var (down, kind, _) = ButtonKinds(button);
        return (down, kind);
    }

    private static (RawInputModifiers Down, PointerUpdateKind Kind, PointerUpdateKind Lifted) ButtonKinds(MouseButton button) => button switch
    {
        MouseButton.Right => (RawInputModifiers.RightMouseButton, PointerUpdateKind.RightButtonPressed, PointerUpdateKind.RightButtonReleased),
        MouseButton.Middle => (RawInputModifiers.MiddleMouseButton, PointerUpdateKind.MiddleButtonPressed, PointerUpdateKind.MiddleButtonReleased),
        _ => (RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed, PointerUpdateKind.LeftButtonReleased),
    };

    /// <summary>A fraction of the control's own bounds, each 0–1, read as a point in it.</summary>
    private static Point At(Control control, UiPoint fraction)
        => new(fraction.X * control.Bounds.Width, fraction.Y * control.Bounds.Height);

    /// <summary>Accepts the names a mouse has; says so when the word is not one.</summary>
    private static MouseButton ParseButton(string? button) => button?.Trim().ToLowerInvariant() switch
    {
        null or "" or "left" => MouseButton.Left,
        "right" => MouseButton.Right,
        "middle" => MouseButton.Middle,
        _ => throw new UiAutomationException($"There is no mouse button '{button}': give 'left', 'right' or 'middle'."),
    };

    /// <summary>
    /// A pointer that is captured delivers its moves and its release to the control that captured
    /// it — the way hardware behaves while a button is held; otherwise to what is under the point.
    /// </summary>
    private static Interactive Holder(TopLevel top, Pointer mouse, Point at)
        => mouse.Captured as Interactive
           ?? top.InputHitTest(at) as Interactive
           ?? top;

    /// <summary>
    /// The first ancestor with an id or an action is the one reported. Otherwise the nearest
    /// Control is used; First throws if the visual has no Control at or above it.
    /// </summary>
    private static Control Nearest(Visual visual)
        => visual.GetSelfAndVisualAncestors().OfType<Control>()
               .FirstOrDefault(c => UiTree.IdOf(c) is not null || IsUsable(c))
           ?? visual.GetSelfAndVisualAncestors().OfType<Control>().First();

    public async Task<UiElement> PressKeysAsync(string chord, UiTarget? focus)
    {
        // Malformed — wrong word, repeated key — is the caller's mistake, reported before any key
        // is pressed.
        try { KeyChord.Parse(chord); }
        catch (ArgumentException e) { throw new UiAutomationException(e.Message); }

        var window = await OnUi(() =>
        {
            TopLevel window;
            if (focus is not null)
            {
                var control = Resolve(focus);
                // A control a person could not reach is refused, rather than the keys going to
                // whatever had focus.
                var wrong = UiReach.WhyNotReachable(control, Centre(control), out var top, out _);
                if (wrong is not null) throw new UiAutomationException(wrong);
                // Focus is moved with the Pointer method, as a click would move it. A control that
                // refuses focus is reported rather than pressed on.
                if (!control.Focus(NavigationMethod.Pointer))
                    throw new UiAutomationException($"'{Label(control)}' does not take keyboard focus.");
                window = top;
            }
            else
            {
                // InputTarget is used instead of the window itself, so keys reach a control inside
                // a dialog when one is open.
                window = UiReach.InputTarget(_mainWindow()
                    ?? throw new UiAutomationException("RALBENOR's main window is not open yet."));     // a control inside a dialog receives their keys
            }

            PressKey(window, chord);
            return window;
        });

        // What holds the keys now, if it is a visible control.
        return await OnUi(() =>
        {
            // The focus is read at Background priority, after the keys have been handled, since a
            // key can move it.
            var focused = Focused(UiReach.InputTarget(window));
            return focused is Control f && f.IsEffectivelyVisible ? Describe(f) : null;
        },
            priority: DispatcherPriority.Background)!;
    }

    public async Task<IReadOnlyList<UiElement>> OpenContextMenuAsync(UiTarget target)
    {
        var control = await OnUi(() =>
        {
            var control = Resolve(target);
            var at = (control as IKeyedClick)?.ClickPoint ?? Centre(control);
            var wrong = UiReach.WhyNotReachable(control, at, out var window, out var clickAt);
            if (wrong is not null) throw new UiAutomationException(wrong);

            // Right-down then right-up where a person's would be: a menu that opens on the press
            // and one that opens on the release both open.
            RightClick(window, clickAt);

            // Only an open ContextMenu among the surfaces counts. A right-click that opens some
            // other popup is reported as having no menu.
            if (!Surfaces().OfType<ContextMenu>().Any(m => m.IsOpen))
                throw new UiAutomationException($"'{Label(control)}' has no right-click menu.");
            return control;
        });

        // Top-level items only: a submenu opens when it is pointed at. Invisible items are left out.
        return await OnUi(() =>
            ((ItemsControl)Surfaces().OfType<ContextMenu>().FirstOrDefault(m => m.IsOpen)
                  ?? throw new UiAutomationException($"Asking '{Label(control)}' for its menu opened none.")).Items
                .OfType<MenuItem>().Where(item => item.IsVisible).Select(Describe).ToList(),
            priority: DispatcherPriority.Background);
    }

    private static void PressKey(TopLevel window, string chord)
    {
        foreach (var (physical, raw, isDown) in KeyChord.Strokes(chord))
            Stroke(window, physical, raw, isDown);
    }

    /// <summary>
    /// One key going down or up, sent to what has focus. A key going down is offered to the key
    /// bindings from the focused element outwards first, the way the window's own keyboard
    /// handling does.
    /// </summary>
    private static void Stroke(TopLevel window, PhysicalKey physical, RawInputModifiers raw, bool isDown)
    {
        // Only the modifier bits of the raw state are kept. Mouse-button bits in raw would not map
        // onto KeyModifiers.
        var modifiers = (KeyModifiers)(raw & (RawInputModifiers.Alt | RawInputModifiers.Control
                                              | RawInputModifiers.Shift | RawInputModifiers.Meta));
        var key = physical.ToQwertyKey();
        var symbol = physical.ToQwertyKeySymbol(raw.HasFlag(RawInputModifiers.Shift));
        var source = Focused(window) ?? window;
        var e = new KeyEventArgs
        {
            RoutedEvent = isDown ? InputElement.KeyDownEvent : InputElement.KeyUpEvent,
            Source = source,
            Key = key,
            KeyModifiers = modifiers,
            PhysicalKey = physical,
            KeySymbol = symbol,
        };

        // The bindings are offered only on key down. A gesture that matches on one element stops
        // the walk once the event is handled.
        for (Visual? visual = source; isDown && visual is not null && !e.Handled; visual = visual.GetVisualParent())
        {
            if (visual is IInputElement { KeyBindings: { Count: > 0 } bindings }
                && bindings.Any(b => b.Gesture?.Matches(e) ?? false))
            {
                // ToArray makes a copy, so a binding that changes the collection while it is being
                // handled does not break the loop.
                foreach (var binding in bindings.ToArray())
                {
                    if (e.Handled) break;
                    binding.TryHandle(e);
                }
            }
        }

        // The event is raised even when a binding handled it. Handlers that only take handled
        // events still see it.
        source.RaiseEvent(e);
    }

    private static void RightClick(TopLevel top, Point point)
    {
        var target = top.InputHitTest(point) as Interactive ?? top;
        var mouse = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        target.RaiseEvent(new PointerPressedEventArgs(
            target, mouse, top, point, 0,
            new PointerPointProperties(RawInputModifiers.RightMouseButton, PointerUpdateKind.RightButtonPressed),
            KeyModifiers.None, 1));
        target.RaiseEvent(new PointerReleasedEventArgs(
            target, mouse, top, point, 0,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.RightButtonReleased),
            KeyModifiers.None, MouseButton.Right));
    }

    private static void ClickRow(ListBoxItem row, KeyModifiers keys)
    {
        var wrong = UiReach.WhyNotReachable(row, Centre(row), out var top, out var at);
        if (wrong is not null) throw new UiAutomationException(wrong);
        MouseClick(top, at, keys, 1);
    }

    /// <summary>A left press and release at one spot, the second of a double click when told so.</summary>
    private static void MouseClick(TopLevel top, Point point, KeyModifiers keys, int clickCount = 1)
    {
        var mouse = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        var raw = (RawInputModifiers)keys;
        // The press and the release both go through the element under the point, with capture held
        // between them so the release lands where the press did. Capture is cleared even if a
        // handler throws.
        var pressedOn = top.InputHitTest(point) as Interactive ?? top;
        mouse.Capture(pressedOn as IInputElement);
        try
        {
            pressedOn.RaiseEvent(new PointerPressedEventArgs(
                pressedOn, mouse, top, point, 0,
                new PointerPointProperties(raw | RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed),
                keys, clickCount));
            var over = Holder(top, mouse, point);
            over.RaiseEvent(new PointerReleasedEventArgs(
                over, mouse, top, point, 0,
                new PointerPointProperties(raw, PointerUpdateKind.LeftButtonReleased),
                keys, MouseButton.Left));
        }
        finally
        {
            mouse.Capture(null);
        }
    }

    private static Interactive? Focused(TopLevel window)
        => window.FocusManager?.GetFocusedElement() as Interactive;

    private static Point Centre(Control control)
        => new(control.Bounds.Width / 2, control.Bounds.Height / 2);

    /// <summary>
    /// Does what a press on the control does, with the modifiers held, once the spot it is clicked
    /// at has been found reachable.
    /// </summary>
    private static void Click(Control control, IKeyedClick clicked, KeyModifiers keys)
    {
        var wrong = UiReach.WhyNotReachable(control, clicked.ClickPoint, out var window, out var at);
        if (wrong is not null) throw new UiAutomationException(wrong);
        clicked.ClickFromUser(keys);
    }

    private static void ClickMenuItem(MenuItem item)
    {
        if (!item.IsEffectivelyEnabled)
            throw new UiAutomationException($"'{Label(item)}' is disabled — a person could not use it now.");

        // A submenu is opened, the way pointing at it opens it.
        if (item.HasSubMenu)
        {
            item.IsSubMenuOpen = true;
            return;
        }

        // The check state is flipped the way a mouse press flips it.
        if (item.ToggleType == MenuItemToggleType.CheckBox)
            item.IsChecked = !item.IsChecked;
        else if (item.ToggleType == MenuItemToggleType.Radio && !item.IsChecked)
            item.IsChecked = true;

        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        // Closed the way a mouse click closes it: the outermost menu above the item is closed.
        if (!item.StaysOpenOnClick)
            item.GetLogicalAncestors().OfType<MenuBase>().LastOrDefault()?.Close();
    }

    public Task<UiElement> ToggleAsync(UiTarget target, bool? on)
    {
        return ActAsync(target, control =>
        {
            var toggle = Provider<IToggleProvider>(control, "toggled");
            if (on is null) toggle.Toggle();
            else
            {
                // A tri-state button has three states and Toggle visits one of them per call.
                var wanted = on.Value ? ToggleState.On : ToggleState.Off;
                // At most three toggles, which covers a full tri-state cycle. If the wanted state
                // is never reached, the control is left wherever the third toggle put it.
                for (var i = 0; toggle.ToggleState != wanted && i < 3; i++) toggle.Toggle();
            }
        });
    }

    public Task<UiElement> SetValueAsync(UiTarget target, string value)
    {
        return ActAsync(target, control =>
        {
            // NumericUpDown's value is a decimal: it is parsed as one and clamped to the control's
            // range, rather than going through the double of a range provider.
            if (control is NumericUpDown numeric)
            {
                if (!decimal.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var number))
                    throw new UiAutomationException($"'{Label(numeric)}' takes a number; '{value}' is not one.");
                if (numeric.IsReadOnly || !numeric.IsEffectivelyEnabled)
                    throw new UiAutomationException($"'{Label(numeric)}' is read-only.");
                // A value outside the range is clamped, not refused. For example, 150 with Maximum
                // 100 sets 100.
                numeric.Value = Math.Clamp(number, numeric.Minimum, numeric.Maximum);
                return;
            }
            if (control is AutoCompleteBox box)
            {
                if (!box.IsEffectivelyEnabled)
                    throw new UiAutomationException($"'{Label(box)}' is disabled — a person could not use it now.");
                // A box is edited through its Text rather than a provider.
                box.Text = value;
                return;
            }
            var peer = PeerOf(control);
            // "" is how callers say "nothing": a control that takes text is given it as text rather
            // than as a number.
            if (!(string.IsNullOrWhiteSpace(value) && peer.GetProvider<IValueProvider>() is not null)
                && peer.GetProvider<IRangeValueProvider>() is { } range)
            {
                if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var number))
                    throw new UiAutomationException($"'{NameOf(control, peer)}' takes a number; '{value}' is not one.");
                if (range.IsReadOnly) throw new UiAutomationException($"'{NameOf(control, peer)}' is read-only.");
                range.SetValue(number);
                return;
            }
            if (peer.GetProvider<IValueProvider>() is { } sValue)
            {
                if (sValue.IsReadOnly) throw new UiAutomationException($"'{NameOf(control, peer)}' is read-only.");
                // A MaxLength of 0 or less is no limit.
                if (control is TextBox { MaxLength: > 0 and var max } && value.Length > max)
                    value = value[..max];
                sValue.SetValue(value);
                return;
            }
            throw NotSupported(control, peer, "given a value (set_value)");
        });
    }

    public async Task<UiElement> SelectAsync(UiTarget target)
    {
        // A child only exists while its parent is expanded, so a collapsed container is expanded
        // first rather than its rows being reported as 'not there'.
        var opened = await OnUi(() =>
            target.Within is { } container
            && ExpandIfCollapsed(Container(Surfaces(), container, target.WithinName)));

        try
        {
            return await ActAsync(target, control => Provider<ISelectionItemProvider>(control, "selected").Select(),
                priority: opened ? DispatcherPriority.Background : null);
        }
        finally
        {
            // Restore the shape the caller had: a container opened here is closed again.
            if (opened)
                await OnUi(() =>
                {
                    // The container is looked up again rather than held. It is collapsed only if
                    // it is still expanded.
                    var container = PeerOf(Container(Surfaces(), target.Within!, target.WithinName));
                    if (container.GetProvider<IExpandCollapseProvider>() is { ExpandCollapseState: ExpandCollapseState.Expanded } onExpand)
                        onExpand.Collapse();
                    return true;
                });
        }
    }

    /// <summary>
    /// Opens a collapsed control and says whether it did, so the caller restores the shape
    /// afterwards.
    /// </summary>
    private static bool ExpandIfCollapsed(Control control)
    {
        if (PeerOf(control).GetProvider<IExpandCollapseProvider>() is not { ExpandCollapseState: ExpandCollapseState.Collapsed } provider)
            return false;
        provider.Expand();
        return true;
    }

    // ===== capture =====================================================================

    public async Task<UiImage> CaptureAsync(UiTarget? target, int maxWidth)
    {
        // What was just arranged is drawn before it is sent, or the capture is of the moment
        // before it changed.
        await NextDrawnFrameAsync();

        return await OnUi(() =>
        {
            var capture = ScreenCapture.Capture(Surfaces(), target is null ? null : Resolve(target), maxWidth);
            return new UiImage(capture.Png, capture.Width, capture.Height, capture.IncludesGpuContent);
        },
            priority: DispatcherPriority.Background);
    }

    public async Task<UiSteadiness> ReadSteadinessAsync(UiTarget target, bool withPicture = false)
    {
        await await OnUi(() => _screen is not null && Resolve(target) is IRendererDrawn
            ? _screen.NextFrameAsync()
            : Task.CompletedTask);
        return await await OnUi(() =>
        {
            var control = Resolve(target);
            if (control is not IMeasuresSteadiness measures)
                throw new UiAutomationException($"'{Label(control)}' has no drawing to measure for steadiness: only the 3D visualiser has.");
            return measures.MeasureSteadinessAsync(withPicture);
        });
    }

    /// <summary>Has the surface drawn after this point, so a read of its state is not stale.</summary>
    private async Task NextDrawnFrameAsync()
        => await (await OnUi(() => _screen?.NextFrameAsync() ?? Task.CompletedTask, DispatcherPriority.Background).ConfigureAwait(true)).ConfigureAwait(true);

    /// <summary>Where a point falls in a region, each axis 0–1 to four decimals.</summary>
    private static UiPoint Fraction(Rect area, Point point)
        => new(Math.Round((point.X - area.X) / area.Width, 4),
               Math.Round((point.Y - area.Y) / area.Height, 4));

    // ===== plumbing ====================================================================

    /// <summary>
    /// Resolves the target on the UI thread, runs <paramref name="act"/>, and reports how the
    /// control reads afterwards.
    /// </summary>
    private async Task<UiElement> ActAsync(UiTarget target, Action<Control> act, DispatcherPriority? priority = null)
    {
        var control = await OnUi(() =>
        {
            var control = Resolve(target);
            // The service's exception carries the failure to the caller as a message.
            try { act(control); }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException
                                          or ElementNotEnabledException)
            { throw new UiAutomationException($"'{Label(control)}': {e.Message}"); }
            return control;
        }, priority);

        // Read after what the act set in motion has run on the UI thread's queue.
        return await OnUi(() => Describe(control), priority: DispatcherPriority.Background);
    }

    private IReadOnlyList<Visual> Surfaces()
    {
        var window = _mainWindow() ?? throw new UiAutomationException("RALBENOR's main window is not open yet.");
        return UiTree.Surfaces(window);
    }

    private static Control Container(IReadOnlyList<Visual> surfaces, string automationId, string? name)
    {
        var matching = UiTree.WithId(surfaces, automationId);
        var named = name is null
            ? matching
            : matching.Where(c => UiTree.SameText(NameOf(c, PeerOf(c)), name, StringComparison.OrdinalIgnoreCase)).ToList();
        // A name filter that rules out every id match is told apart from an id that matches
        // nothing, and each failure lists what is visible.
        return named.Count switch
        {
            1 => named[0],
            0 when matching.Count == 0 => throw new UiAutomationException(
                $"Nothing visible has automation id '{automationId}'. Visible ids: "
                + string.Join(", ", UiTree.VisibleIds(surfaces))),
            0 => throw new UiAutomationException(
                $"No '{automationId}' is named '{name}'. Visible: "
                + string.Join(", ", matching.Select(c => $"'{NameOf(c, PeerOf(c))}'").Take(40))),
            _ => throw new UiAutomationException(
                $"{named.Count} visible controls have automation id '{automationId}'"
                + $"{(name is null ? "" : " and name '" + name + "'")}; pick one with 'withinName'."),
        };
    }

    private Control Resolve(UiTarget target)
    {
        if (target.AutomationId is null && target.Name is null)
            throw new UiAutomationException("Say which control: an automation id, a name, or both.");

        var surfaces = Surfaces();
        var scope = target.Within is { } container
            ? UiTree.Scope(Container(surfaces, container, target.WithinName))
            : surfaces;

        var candidates = UiTree.VisibleControls(scope);
        if (target.AutomationId is { } id)
            candidates = candidates.Where(c => UiTree.SameText(UiTree.IdOf(c), id, StringComparison.Ordinal));
        if (target.Name is { } name)
        {
            candidates = candidates.Where(c => UiTree.SameText(NameOf(c, PeerOf(c)), name, StringComparison.OrdinalIgnoreCase));
            // A name alone picks only controls that can be acted on, not every label that shows
            // the same text.
            if (target.AutomationId is null)
                candidates = candidates.Where(IsUsable);
        }

        var matching = candidates.ToList();
        if (target.Index is { } index)
        {
            // An index picks among every match in tree order, and is checked against the count. An
            // index chosen with a single match still has to be 0.
            if (index < 0 || index >= matching.Count)
                throw new UiAutomationException($"{Describe(target)}: index {index} is out of range — {matching.Count} match.");
            return matching[index];
        }
        return matching.Count switch
        {
            1 => matching[0],
            0 => throw new UiAutomationException(
                "Nothing visible matches " + Describe(target) + ". " + (target.Within is null
                    ? "Visible ids: " + string.Join(", ", UiTree.VisibleIds(surfaces))
                    : "Inside it: " + string.Join(", ", UiTree.VisibleControls(scope)
                        .Where(IsUsable).Select(c => $"'{NameOf(c, PeerOf(c))}'").Distinct().Take(40)))),
            _ => throw new UiAutomationException($"{matching.Count} controls match {Describe(target)}; add 'within' or 'index'."),
        };
    }

    private static AutomationPeer PeerOf(Control control)
        => ControlAutomationPeer.CreatePeerForElement(control);

    /// <summary>
    /// The control's accessibility provider of type <typeparamref name="T"/>. A disabled control
    /// exposes providers as usual, but a person could not use it, so neither may this.
    /// </summary>
    private static T Provider<T>(Control control, string what) where T : class
    {
        var peer = PeerOf(control);
        if (!peer.IsEnabled())
            throw new UiAutomationException($"'{NameOf(control, peer)}' is disabled — a person could not use it now.");
        return peer.GetProvider<T>() ?? throw NotSupported(control, peer, what);
    }

    private static UiAutomationException NotSupported(
        Control control, AutomationPeer peer, string what)
    {
        var supported = ActionsOf(peer);
        return new UiAutomationException(
            $"'{NameOf(control, peer)}' ({control.GetType().Name}) can't be {what}; it supports: "
            + string.Join(", ", supported.DefaultIfEmpty("nothing")) + ".");
    }

    /// <summary>Whether the control exposes anything an action could use.</summary>
    private static bool IsUsable(Control control) => ActionsOf(PeerOf(control)).Count > 0;

    /// <summary>The actions a control supports, by the names its errors use.</summary>
    public static IReadOnlyList<string> ActionsOf(Control control) => ActionsOf(PeerOf(control));

    private static IReadOnlyList<string> ActionsOf(AutomationPeer peer)
    {
        // A menu item and a list row are invokable even without an invoke provider: invoking them
        // clicks them the way a mouse would.
        var invokable = peer.GetProvider<IInvokeProvider>() is not null
                        || peer is ControlAutomationPeer { Owner: MenuItem or ListBoxItem };
        // A control with no actions gets an empty list. NotSupported then says "nothing".
        var actions = new List<string>(2);
        if (invokable) actions.Add("invoke");
        if (peer.GetProvider<IToggleProvider>() is not null) actions.Add("toggle");
        var settable = peer.GetProvider<IRangeValueProvider>() is { IsReadOnly: false }
                       || peer.GetProvider<IValueProvider>() is { IsReadOnly: false };
        // NumericUpDown and AutoCompleteBox are listed as settable whatever their providers say,
        // because SetValueAsync edits them directly.
        if (settable || peer is ControlAutomationPeer { Owner: NumericUpDown or AutoCompleteBox })
            actions.Add("set_value");
        if (peer.GetProvider<ISelectionItemProvider>() is not null) actions.Add("select");
        if (peer.GetProvider<IExpandCollapseProvider>() is not null) actions.Add("expand");
        return actions;
    }

    private static UiElement Describe(Control control)
    {
        var peer = PeerOf(control);
        var range = peer.GetProvider<IRangeValueProvider>();
        var toggle = peer.GetProvider<IToggleProvider>();

        if (control is NumericUpDown numeric)
        {
            // Written in the invariant culture, so it reads back the same whatever the machine's
            // locale.
            return new UiElement(UiTree.IdOf(control), NameOf(control, peer), control.GetType().Name, peer.IsEnabled(),
                ActionsOf(peer),
                Value: numeric.Value?.ToString(System.Globalization.CultureInfo.InvariantCulture), Toggle: null, IsSelected: null,
                Minimum: (double)numeric.Minimum, Maximum: (double)numeric.Maximum,
                ToolTip: TipOf(control));
        }
        return new UiElement(UiTree.IdOf(control), NameOf(control, peer), control.GetType().Name, peer.IsEnabled(),
            ActionsOf(peer),
            Value: range?.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                   ?? peer.GetProvider<IValueProvider>()?.Value,
            Toggle: toggle?.ToggleState.ToString(),
            IsSelected: SelectedLookOf(control) ?? peer.GetProvider<ISelectionItemProvider>()?.IsSelected,
            Minimum: range?.Minimum, Maximum: range?.Maximum,
            ToolTip: TipOf(control));
    }

    /// <summary>
    /// A control's own tooltip text — or, for a list row, the tip of the content that carries
    /// the selected look.
    /// </summary>
    private static string? TipOf(Control control)
    {
        if (UiReach.TipText(control) is { } own) return own;
        if (control is not ListBoxItem)
            return null;
        var content = control.GetVisualDescendants()
            .OfType<ISelectedLook>().FirstOrDefault() as Control;
        return content is null ? null : UiReach.TipText(content);
    }

    /// <summary>
    /// Whether the control is a selectable list row or carries the selected look directly, which
    /// is what the eye reads as "selected".
    /// </summary>
    private static bool? SelectedLookOf(Control control)
    {
        if (control is not ListBoxItem row)
            return (control as ISelectedLook)?.LooksSelected;
        var content = row as ISelectedLook
                      ?? row.GetVisualDescendants().OfType<ISelectedLook>().FirstOrDefault();
        return content?.LooksSelected;
    }

    private static string? NameOf(Control control, AutomationPeer peer)
    {
        // An automation name set on the control wins; otherwise the first few texts it shows
        // (a TextBox shows its text through a TextPresenter), then the peer's own name.
        if (AutomationProperties.GetName(control) is { Length: > 0 } named) return named;
        // Only the first three non-blank visible texts are used, joined by spaces. The peer's name
        // is used only when there are none.
        var words = new Visual[] { control }.Concat(control.GetVisualDescendants())
            .Where(v => v.IsEffectivelyVisible)
            .Select(v => v switch { TextBlock t => t.Text, TextPresenter p => p.Text, _ => null })
            .Where(t => !string.IsNullOrWhiteSpace(t)).Take(3).ToList();
        return words.Count > 0 ? string.Join(" ", words) : peer.GetName();
    }

    private static string Label(Control control)
    {
        var peer = PeerOf(control);
        // The fallback order is name, then automation id, then the type name, so the label is
        // never empty.
        return NameOf(control, peer) is { Length: > 0 } name ? name
            : UiTree.IdOf(control) ?? control.GetType().Name;
    }

    private static string Describe(UiTarget target)
    {
        // Each part rendered bare, and an absent part left out rather than written as "null".
        return string.Join(" ", new[]
        {
            target.AutomationId is { } id ? "id '" + id + "'" : null,
            target.Name is { } name ? "name '" + name + "'" : null,
            target.Within is { } within ? "within '" + within + "'" + (target.WithinName is { } w ? " '" + w + "'" : "") : null,
        }.OfType<string>());
    }

    private static Task<T> OnUi<T>(Func<T> action, DispatcherPriority? priority = null)
    {
        if (priority is null && Dispatcher.UIThread.CheckAccess())
        {
            // A throw from the action would otherwise escape synchronously from a method that
            // callers await. Wrapping it keeps failures on the task.
            try { return Task.FromResult(action()); }
            catch (Exception e) { return Task.FromException<T>(e); }
        }
        // Already on the UI thread with no priority asked for, the action runs inline rather than
        // being queued behind itself. Its exception comes back as a faulted task, so callers see
        // the same shape either way. With a priority given, the action is always queued, even from
        // the UI thread, so that work already queued runs first.
        return Dispatcher.UIThread.InvokeAsync(action, priority ?? DispatcherPriority.Send).GetTask();
    }
}
