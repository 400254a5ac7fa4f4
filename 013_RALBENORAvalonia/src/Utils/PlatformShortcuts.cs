using System;
using System.Collections.Generic;

using Avalonia.Input;

namespace RALBENOR.Avalonia.Utils
{
    /// <summary>
    /// Central source of truth for keyboard-shortcut modifiers, so handlers don't
    /// hardcode Ctrl/Option/Shift/Command and silently break when the same logic
    /// runs on Windows, Linux, or macOS.
    ///
    ///  - On macOS, Command (⌘) is reported as <see cref="KeyModifiers.Meta"/>.
    ///  - On Windows/Linux, Ctrl is reported as <see cref="KeyModifiers.Control"/>.
    ///
    /// Pure functions take an explicit `isMac` flag so the per-OS mapping is
    /// unit-testable without faking <c>OperatingSystem.IsMacOS()</c>; the parameterless
    /// overloads delegate with the live platform.
    /// </summary>
    public static class PlatformShortcuts
    {
        /// <summary>True on macOS (where the primary shortcut modifier is ⌘ / Meta).</summary>
        public static bool IsMac { get; } = OperatingSystem.IsMacOS();

        /// <summary>The platform's conventional "app shortcut" modifier (⌘ on Mac, Ctrl elsewhere).</summary>
        public static KeyModifiers Primary => PrimaryFor(IsMac);

        /// <summary>
        /// Kept as a pure function of the flag so tests can check both platforms: Meta when isMac,
        /// Control otherwise.
        /// </summary>
        public static KeyModifiers PrimaryFor(bool isMac)
            => isMac ? KeyModifiers.Meta : KeyModifiers.Control;

        /// <summary>
        /// True if <paramref name="held"/> includes the platform's primary "app shortcut"
        /// modifier (⌘ on Mac, Ctrl elsewhere).
        /// </summary>
        public static bool HasPrimary(KeyModifiers held)
            => HasPrimary(held, IsMac);

        /// <summary>
        /// HasFlag only tests that the primary bit is set, so extra modifiers still match: on
        /// Windows, Control|Shift passes. A caller that needs an exact combination has to compare
        /// the whole value itself.
        /// </summary>
        public static bool HasPrimary(KeyModifiers held, bool isMac)
            => held.HasFlag(PrimaryFor(isMac));

        /// <summary>
        /// The modifier that means "word" in text fields (Option/Alt on Mac, Ctrl elsewhere),
        /// used for word navigation/delete — this is NOT the shortcut binding
        /// the rest of the app drives off.
        /// </summary>
        public static KeyModifiers WordModifierFor(bool isMac)
            => isMac ? KeyModifiers.Alt : KeyModifiers.Control;

        /// <summary>
        /// True if <paramref name="key"/> is itself one of the platform's primary modifier
        /// keys (left/right ⌘ on Mac, left/right Ctrl elsewhere).
        /// </summary>
        public static bool IsCommandKey(Key key)
            => IsCommandKey(key, IsMac);

        /// <summary>
        /// On Mac this matches the LWin/RWin key codes, while the held-modifier flag checked by
        /// HasPrimary is Meta.
        /// </summary>
        public static bool IsCommandKey(Key key, bool isMac)
        {
            return isMac
                ? key is Key.LWin or Key.RWin
                : key is Key.LeftCtrl or Key.RightCtrl;
        }

        /// <summary>
        /// Human-readable combo string for tooltips/help UI. Uses the conventional platform
        /// spellings: modifier-symbol order on Mac (⌥⇧⌘ then the key, e.g.
        /// "⌥⌘Left"), Ctrl+Shift+Alt order on Windows/Linux (e.g. "Ctrl+Shift+Up").
        /// An unknown key falls back to its enum name rather than throwing.
        /// </summary>
        public static string Format(Key key, KeyModifiers modifiers)
            => Format(key, modifiers, IsMac);

        public static string Format(Key key, KeyModifiers modifiers, bool isMac)
        {
            // Only Control, Shift and Alt are read. A Meta flag adds nothing to the label, and on
            // Mac it is the Control flag that renders as ⌘.
            bool ctrl = modifiers.HasFlag(KeyModifiers.Control);
            bool shift = modifiers.HasFlag(KeyModifiers.Shift);
            bool alt = modifiers.HasFlag(KeyModifiers.Alt);

            // Mac labels have no separators. For example, Alt|Control with Key.Left gives
            // "⌥⌘Left".
            if (isMac)
            {
                // Standard macOS modifier ordering: ⌥ ⇧ ⌘ before the key itself.
                return (alt ? "⌥" : "")
                     + (shift ? "⇧" : "")
                     + (ctrl ? "⌘" : "")
                     + KeyName(key, isMac);
            }

            // For example, Control|Shift with Key.Up gives "Ctrl+Shift+Up". With no modifiers the
            // label is just the key name.
            var parts = new List<string>();
            if (ctrl) parts.Add("Ctrl");
            if (shift) parts.Add("Shift");
            if (alt) parts.Add("Alt");
            parts.Add(KeyName(key, isMac));
            return string.Join("+", parts);
        }

        /// <summary>
        /// Only these keys get custom spellings. Any other key uses its enum name, so Key.A gives
        /// "A" and Key.Left gives "Left".
        /// </summary>
        private static string KeyName(Key key, bool isMac)
        {
            return key switch
            {
                Key.OemComma => ",",
                Key.OemPeriod => ".",
                Key.Back => isMac ? "⌫" : "Backspace",
                Key.Tab => isMac ? "⇥" : "Tab",
                Key.Escape => isMac ? "⎋" : "Esc",
                _ => key.ToString()
            };
        }
    }
}
