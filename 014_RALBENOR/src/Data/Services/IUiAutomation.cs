using System.Text.Json.Nodes;

namespace RALBENOR.Data.Services;

    // Reads and drives the app's own UI - view-layer wiring, so the contract lives here
    // and the implementation in RALBENOR.Avalonia; the scripting channel talks to the UI
    // only through this.
    //
    // Addressing is by semantics, never coordinates: a control carries a stable key
    // (AutomationProperties.AccessibilityView=Control), and the same key survives a
    // project reflow, a language switch and small layout churn. A test that clicks
    // (736,735) and then crops (695–755,710–760) demonstrates nothing - the first pixel
    // test of the keyboard editor did exactly that, was green, and could not have
    // failed. The pointer actions exist for genuine gestures (drags, wheel), not to
    // stand in for missing targets.
    public interface IUiAutomation
    {
        /// <summary>
        /// within and withinName narrow the walk to one subtree. limit caps how many elements are
        /// returned.
        /// </summary>
        Task<IReadOnlyList<UiElement>> ListAsync(string? within, string? withinName, int limit);
        /// <summary>
        /// Reads one addressed element without acting on it.
        /// </summary>
        Task<UiElement> ReadAsync(UiTarget target);

        // These are what a user's gesture amounts to for a control, not synthesized
        // pointer input - the click must be the same one a mouse delivers, minus the
        // pointer, or the view behind the control cannot be told apart from the work.
        Task<UiElement> InvokeAsync(UiTarget target, string? modifiers = null);

        // A click at a point on the element, for the pictures behind text that names
        // nothing - the keyboard editor at a scale where 1.9 mm spans under a pixel.
        // The point is in the element's own pixel space (0,0 top-left of its on-screen
        // bounds), so a caller finding it in a capture can use the capture's pixels
        // unchanged instead of doing the mm arithmetic - and so an address resolved
        // from first principles has something to be checked against.
        //
        // modifiers names held keys as "|"-joined key names, WinForms-style
        // (Control, Shift, Alt), so the palette gestures - Ctrl-click switching a
        // palette without applying, Shift-click adding to the selection - can be spoken
        // instead of waiting on a rig that can press a key while pointing.
        Task<UiElement> ClickAtAsync(UiTarget target, UiPoint at, string? modifiers = null);

        // A double click at a point in the element's own pixel space, like ClickAtAsync's.
        Task<UiElement> DoubleClickAtAsync(UiTarget target, UiPoint at);

        // A wheel with the pointer over an element, at a point in its own pixel
        // space like ClickAtAsync's. The dimmer fader's STEP_UP_DOWN_WHEEL_RESOLUTION lets a user
        // nudge one notch, and the regression that removed it was found by hand, not by
        // rigging - so the behaviour is recorded now, in the meantime it will be asked for
        public Task<UiElement> WheelAsync(UiTarget target, UiPoint at, int notches,
            bool sideways = false, string? modifiers = null);

        /// <summary>
        /// on is null to flip the current state, or true or false to set that state.
        /// </summary>
        Task<UiElement> ToggleAsync(UiTarget target, bool? on);

        // Text values only - a slider, field or search box the control implements
        // ValuePattern on. What the control does with it is its own, as a user's typing is.
        Task<UiElement> SetValueAsync(UiTarget target, string value);

        // A selection pattern: a tree node or list item, or any radio-shaped control.
        // What selecting one does is the control's own, as a click would be.
        Task<UiElement> SelectAsync(UiTarget target);

        // Saying it instead of dragging the client's own thumb - which updates the
        // client's private complement, not the one the model publishes - and so that
        // an upstream source can be held authoritative before the drag begins.
        Task<UiDrag> DragAsync(UiTarget target, UiPoint by, UiPoint? from,
            string? button = null, string? modifiers = null);

        // Anchor is the point the span pivots about and is the one argument on which this
        // surface is asymmetric: a view that cannot pin the pivot can only magnify from
        // where the pinch is over, and would report doing as much while the thing the
        // caller asked about stayed still.
        //
        // scale 1.0 is a zero-span pinch - it enters and leaves, so the view sees a
        // pinch that did nothing, the same as a palm grazing the pad; the keyboard
        // editor distinguishing that from a held state is checked by saying it.
        Task<UiElement> PinchAsync(UiTarget target, UiPoint at, double scale);

        // Press on `from`, move to `onto`, release - through the control's real pointer
        // handling, so what is being checked is the handling and not a number that was
        // written next to it. Nobody can drag here directly: the idiom deliberately
        // refuses Window.RequestAnimationFrame (headless Avalonia's composition-bound
        // render loop parks there and the test times out), so a drag is something this
        // surface has to supply.
        Task<UiDragOnto> DragOntoAsync(UiTarget from, UiTarget onto,
            UiPoint? ontoAt = null, UiPoint? fromAt = null);

        // Pointer primitives - press, motion, release - for a gesture that is not a drag,
        // and for one that must hold a button across a capture. A drag is the three, back
        // to back; what they separate is *time*, which is what a gesture made of
        // alternation - a kick, a double click, a pulse - is made of and a drag never is.
        // `at` is in the target's own pixel space like ClickAtAsync's, so a move can land
        // on the spot the press did. `button` defaults to left; `modifiers` is held for
        // the whole gesture, WinForms-style like ClickAtAsync's.
        Task<UiElement> PointerDownAsync(UiTarget target, UiPoint at, string? button = null, string? modifiers = null);
        /// <summary>
        /// The point is in the target's own pixel space, as it is for PointerDownAsync.
        /// </summary>
        Task<UiElement> PointerMoveAsync(UiTarget target, UiPoint at);
        /// <summary>
        /// Releases the button held since PointerDownAsync; it takes no target, because the pointer
        /// capture decides where the release lands.
        /// </summary>
        Task<UiElement> PointerUpAsync();

        // Keys pressed at an element - how a keyboard path through a gesture is checked -
        // and at the keyboard's own focus when target is null, which is how a reader
        // tells keyboard focus and pointer focus apart.
        Task<UiElement> PressKeysAsync(string chord, UiTarget? focus);

        // A context menu reads as its items - text, enabled, checked - from the same
        // walk list and read use. ReadAsync names a menu's own title as "" and shows an
        // opening as a window change rather than an invalidation, which is why this is
        // its own call rather than a read after one, and what bounds an inexact target:
        // a deep root left the walk with no node budget left to find the menu at all.
        Task<IReadOnlyList<UiElement>> OpenContextMenuAsync(UiTarget target);

        /// <summary>
        /// maxWidth caps the width of the returned image.
        /// </summary>
        Task<UiImage> CaptureAsync(UiTarget target, int maxWidth);

        // Three readings a second for half a second, rendered or not - the float readout and a render that
        // freezes are not the same fingerprint, and only one of them is the bug
        Task<UiSteadiness> ReadSteadinessAsync(UiTarget target, bool withPicture = false);
    }
