/*
 * Stateless predicates that classify key events: whether a text-input control has focus, whether
 * modifiers match, and which combinations mean undo or redo. Command-key checks delegate to
 * PlatformShortcuts.HasPrimary.
 */
namespace RALBENOR.Avalonia.Utils;

using global::Avalonia.Controls;
using global::Avalonia.Controls.Presenters;
using global::Avalonia.Input;

public static class KeyboardUtility
{
    public static bool IsTextInputFocused(IFocusManager? focusManager)
    {
        var focused = focusManager?.GetFocusedElement();
        // Uses type tests, so subclasses of these controls count too; a null focus manager or
        // nothing focused gives false.
        return focused is TextBox or TextPresenter or AutoCompleteBox;
    }

    public static bool IsTextEditingShortcut(KeyEventArgs e)
    {
        if (!CommandKeyPressed(e)) return false;
        return e.Key is Key.C or Key.V or Key.X or Key.A or Key.Y or Key.Z;
    }

    public static bool ShouldProcessAppShortcut(KeyEventArgs e, IFocusManager focusManager)
    {
        // The key event is not consulted; any focused text input blocks every app shortcut.
        return !IsTextInputFocused(focusManager);
    }

    // Keyboard Key Commands

    public static bool DeleteOrBackspacePressed(KeyEventArgs keyEventArgs)
    {
        return keyEventArgs.Key == Key.Delete || keyEventArgs.Key == Key.Back;
    }

    public static bool AltKeyPressed(KeyModifiers keyModifiers)
    {
        return keyModifiers.HasFlag(KeyModifiers.Alt);
    }

    public static bool CommandKeyPressed(KeyEventArgs keyEventArgs)
    {
        return PlatformShortcuts.HasPrimary(keyEventArgs.KeyModifiers);
    }

    public static bool CommandKeyPressed(KeyModifiers keyModifiers)
    {
        return PlatformShortcuts.HasPrimary(keyModifiers);
    }

    public static bool ShiftKeyPressed(KeyEventArgs keyEventArgs)
    {
        return ShiftKeyPressed(keyEventArgs.KeyModifiers);
    }

    public static bool ShiftKeyPressed(KeyModifiers keyModifiers)
    {
        return keyModifiers.HasFlag(KeyModifiers.Shift);
    }

    public static bool Undo(KeyEventArgs keyEventArgs)
    {
        // Excluding Shift keeps command+Shift+Z out of Undo so it falls to Redo.
        return CommandKeyPressed(keyEventArgs) && !ShiftKeyPressed(keyEventArgs) && keyEventArgs.Key == Key.Z;
    }

    public static bool Redo(KeyEventArgs keyEventArgs)
    {
        // Redo accepts command+Y with or without Shift, or command+Shift+Z; extra modifiers such
        // as Alt block neither.
        return CommandKeyPressed(keyEventArgs) && (keyEventArgs.Key == Key.Y || (keyEventArgs.Key == Key.Z && ShiftKeyPressed(keyEventArgs)));
    }
}
