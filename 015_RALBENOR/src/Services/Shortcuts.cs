using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Input;
using Avalonia.Interactivity;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data;

namespace RALBENOR.Services;

/// <summary>
/// Tracks the current keyboard modifier state.
/// Used as a fallback when the modifiers reported with an input event are incomplete.
/// </summary>
public class TrackedKeyboardState
{
    public bool CommandPressed { get; set; }
    public bool ShiftPressed { get; set; }
    public bool AltPressed { get; set; }
}


/// <summary>
/// Key and modifier combination that triggers a keyboard shortcut.
/// </summary>
public readonly record struct Gesture(Key Key, KeyModifiers Modifiers)
{
    public Key Key { get; init; } = Key;

    public KeyModifiers Modifiers { get; init; } = Modifiers;

    public string Display => PlatformShortcuts.Format(Key, Modifiers);
}

/// <summary>
/// Defines a global keyboard shortcut with modifier keys and associated command factory.
/// This allows for late binding of commands to the view model.
/// </summary>
public record ShortcutDefinition(
    Key Key,
    KeyModifiers Modifiers,
    string Description,
    Func<ICommand?> CommandFactory,
    TabsType? Page = null)
{
    public ShortcutDefinition(Gesture gesture, string description, Func<ICommand?> commandFactory, TabsType? page = null)
        : this(gesture.Key, gesture.Modifiers, description, commandFactory, page) { }


    /// <summary>
    /// Gets the formatted string representation of the keyboard shortcut key combination.
    /// Delegates to <see cref="PlatformShortcuts.Format"/> so the same canonical order is
    /// used everywhere a shortcut is displayed.
    /// </summary>
    public string KeyDisplayString => PlatformShortcuts.Format(Key, Modifiers);

    public bool Matches(KeyEventArgs e, TrackedKeyboardState? trackedState = null)
    {
        // Control in Modifiers stands for the platform primary key, which
        // PlatformShortcuts.HasPrimary resolves, so a shortcut declared with Control also matches
        // the primary key on each platform.
        var requiresPrimary = Modifiers.HasFlag(KeyModifiers.Control);
        // Each modifier counts as held if the event reports it or the tracked state does, so a
        // modifier missing from the event still satisfies a shortcut.
        var hasPlatformPrimary = PlatformShortcuts.HasPrimary(e.KeyModifiers) || (trackedState?.CommandPressed ?? false);
        var requiresShift = Modifiers.HasFlag(KeyModifiers.Shift);
        var hasShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift) || (trackedState?.ShiftPressed ?? false);
        var requiresOption = Modifiers.HasFlag(KeyModifiers.Alt);
        var hasOption = e.KeyModifiers.HasFlag(KeyModifiers.Alt) || (trackedState?.AltPressed ?? false);
        
        // A shortcut with no modifiers fires only when no modifier is held; a plain key pressed
        // with Shift does not trigger it.
        if (Modifiers == KeyModifiers.None)
        {
            var hasAnyModifier = hasPlatformPrimary || hasShift || hasOption;
            return e.Key == Key && !hasAnyModifier;
        }
        
        // Each modifier must match exactly, so extra held modifiers reject the shortcut just as
        // missing ones do; Ctrl+Shift+S does not trigger Ctrl+S.
        if (requiresPrimary != hasPlatformPrimary) return false;
        if (requiresShift != hasShift) return false;
        if (requiresOption != hasOption) return false;
        
        return e.Key == Key;
    }

    /// <summary>
    /// Gets the command if it can be executed, otherwise returns null.
    /// </summary>
    public ICommand? GetCommandIfCanExecute()
    {
        // The factory runs on every call, so the command is looked up late and may be null when
        // nothing is bound yet.
        var command = CommandFactory();
        // A null command or CanExecute returning false both yield null, so callers only receive a
        // command that can run.
        return command?.CanExecute(null) != true ? null : command;
    }
}

/// <summary>
/// Mouse click shortcut with optional modifiers.
/// </summary>
public record PointerShortcutDefinition(
    KeyModifiers Modifiers,
    string Description,
    Func<ICommand?> CommandFactory,
    TabsType? Page = null)
{
    /// <summary>
    /// Gets the formatted string representation of the click pointer shortcut combination.
    /// Delegates to <see cref="PlatformShortcuts"/> for the platform-primary modifier.
    /// </summary>
    public string KeyDisplayString
    {
        get
        {
            var parts = new List<string>();

            // Order is fixed as primary, Shift, Alt, then Click, e.g. "Cmd+Shift+Click" on macOS
            // or "Ctrl+Shift+Click" elsewhere.
            if (Modifiers.HasFlag(KeyModifiers.Control))
                parts.Add(PlatformShortcuts.IsMac ? "Cmd" : "Ctrl");

            if (Modifiers.HasFlag(KeyModifiers.Shift))
                parts.Add("Shift");

            if (Modifiers.HasFlag(KeyModifiers.Alt))
                parts.Add("Alt");

            parts.Add("Click");

            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// Returns <c>true</c> if the supplied <see cref="KeyModifiers"/> (and the optional
    /// <see cref="TrackedKeyboardState"/> fallback) are compatible with this shortcut.
    /// </summary>
    public bool Matches(KeyModifiers eventModifiers, TrackedKeyboardState? trackedState = null)
    {
        var requiresPrimary = Modifiers.HasFlag(KeyModifiers.Control);
        var hasPlatformPrimary = PlatformShortcuts.HasPrimary(eventModifiers) || (trackedState?.CommandPressed ?? false);
        var requiresShift = Modifiers.HasFlag(KeyModifiers.Shift);
        var hasShift = eventModifiers.HasFlag(KeyModifiers.Shift) || (trackedState?.ShiftPressed ?? false);
        var requiresOption = Modifiers.HasFlag(KeyModifiers.Alt);
        var hasOption = eventModifiers.HasFlag(KeyModifiers.Alt) || (trackedState?.AltPressed ?? false);

        if (requiresPrimary != hasPlatformPrimary) return false;
        if (requiresShift != hasShift) return false;
        if (requiresOption != hasOption) return false;
        return true;
    }

    /// <summary>
    /// Gets the command if it can be executed, otherwise returns null.
    /// </summary>
    public ICommand? GetCommandIfCanExecute()
    {
        // The factory runs on every call and may return null, which is passed back as null.
        var command = CommandFactory();
        return command?.CanExecute(null) != true ? null : command;
    }
}
