/*
 * Lets parts of the visual tree claim selection keys (command+A, bare Delete) or edit keys (bare
 * Enter, Escape) so app-level shortcut code can skip them. FocusedControlOwns checks the focused
 * element and its ancestors for the matching flag, and a class handler also stops caret keys from
 * leaving a TextBox inside an edit-owning region.
 */
namespace RALBENOR.Avalonia.Utils;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Input;
using global::Avalonia.Interactivity;
using global::Avalonia.VisualTree;

using System.Linq;

public static class KeyScope
{
    public static readonly AttachedProperty<bool> OwnsSelectionKeysProperty =
        AvaloniaProperty.RegisterAttached<Visual, bool>("OwnsSelectionKeys", typeof(KeyScope));

    public static readonly AttachedProperty<bool> OwnsEditKeysProperty =
        AvaloniaProperty.RegisterAttached<Visual, bool>("OwnsEditKeys", typeof(KeyScope));

    static KeyScope()
    {
        // handledEventsToo is true so the handler sees every key, but it returns early on handled
        // events itself.
        InputElement.KeyDownEvent.AddClassHandler<TextBox>(KeepCaretKeys, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    }

    private static void KeepCaretKeys(TextBox box, KeyEventArgs e)
    {
        if (e.Handled || !IsCaretKey(e.Key)) return;

        // Marking the key handled stops outer handlers that ignore handled events from acting on
        // it while the caret moves; a TextBox with no owning ancestor lets arrows bubble.
        if (box.GetSelfAndVisualAncestors().Any(GetOwnsEditKeys))
            e.Handled = true;
    }

    private static bool IsCaretKey(Key key) => key is
        Key.Left or Key.Right or Key.Up or Key.Down or
        Key.Home or Key.End or Key.PageUp or Key.PageDown;

    public static bool IsEditKey(KeyEventArgs e) =>
        e.KeyModifiers == KeyModifiers.None && (e.Key == Key.Enter || e.Key == Key.Escape);

    public static bool IsSelectionKey(KeyEventArgs e) =>
        (e.Key == Key.A && KeyboardUtility.CommandKeyPressed(e) && !e.KeyModifiers.HasFlag(KeyModifiers.Shift) && !e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        || (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None);

    public static bool FocusedControlOwns(IFocusManager? focusManager, KeyEventArgs e)
    {
        bool selection = IsSelectionKey(e);
        // Example: Delete with no modifiers is a selection key, so only OwnsSelectionKeys is
        // searched; a null focus manager yields false.
        if (!selection && !IsEditKey(e)) return false;

        return focusManager?.GetFocusedElement() is Visual focused
            && focused.GetSelfAndVisualAncestors().Any(selection ? GetOwnsSelectionKeys : GetOwnsEditKeys);
    }

    public static bool GetOwnsSelectionKeys(Visual element) => element.GetValue(OwnsSelectionKeysProperty);

    public static void SetOwnsSelectionKeys(Visual element, bool value) => element.SetValue(OwnsSelectionKeysProperty, value);

    public static bool GetOwnsEditKeys(Visual element) => element.GetValue(OwnsEditKeysProperty);

    public static void SetOwnsEditKeys(Visual element, bool value) => element.SetValue(OwnsEditKeysProperty, value);
}
