using Avalonia.Input;
using RALBENOR.Avalonia.Utils;

namespace RALBENOR.Avalonia.Automation;

/// <summary>Turns key names like "Ctrl+C" into the keys, the way the Input endpoint speaks them, so a test can
/// ask for a key press rather than for where it falls on a particular keyboard layout.</summary>
public static class KeyChord
{
    /// <summary>Ctrl on Windows and Linux, Cmd on macOS, the accelerator every shortcut is built on.</summary>
    public static RawInputModifiers Command { get; } = PlatformShortcuts.IsMac
        ? RawInputModifiers.Meta
        : RawInputModifiers.Control;

    /// <summary>The held modifiers and the key itself, in the names the platform's keys carry.</summary>
    public static (PhysicalKey Key, RawInputModifiers Modifiers) Parse(string chord)
    {
        var modifiers = RawInputModifiers.None;
        PhysicalKey? key = null;
        foreach (var part in Parts(chord))
        {
            if (Modifier(part) is { } modifier)
            {
                modifiers |= modifier;
                continue;
            }

            // A single letter becomes its upper-case name and a single digit "Digit" plus the
            // digit; bare arrow names gain "Arrow", so "up" parses as ArrowUp.
            var name = part.Length == 1 && char.IsLetter(part[0]) ? part.ToUpperInvariant()
                : part.Length == 1 && char.IsDigit(part[0]) ? "Digit" + part
                : part.ToLowerInvariant() is "up" or "down" or "left" or "right" ? "Arrow" + part
                : part;
            if (!Enum.TryParse<PhysicalKey>(name, ignoreCase: true, out var parsed))
            {
                throw new ArgumentException($"Unknown key '{part}' in chord '{chord}'.", nameof(chord));
            }

            // A later key replaces an earlier one, so "A+B" presses only B.
            key = parsed;
        }

        // A chord of modifiers alone, or an empty or all-"+" string, has no key and is rejected.
        return key is { } chosen ? (chosen, modifiers)
            : throw new ArgumentException($"Chord '{chord}' has no key.", nameof(chord));
    }

    /// <summary>The modifiers going down one after another, the key going down and up under all of them, and
    /// the modifiers lifting in reverse order.</summary>
    public static IReadOnlyList<(PhysicalKey Key, RawInputModifiers Modifiers, bool Down)> Strokes(string chord)
    {
        var parsed = Parse(chord);
        var (holding, lifting) = Holding(parsed.Modifiers);
        // The key goes down and up with every modifier held, which is the last holding stroke's
        // set.
        var modifiers = holding.Count == 0 ? RawInputModifiers.None : holding[^1].Modifiers;
        var strokes = new List<(PhysicalKey, RawInputModifiers, bool)>(holding);
        strokes.Add((parsed.Key, modifiers, true));
        strokes.Add((parsed.Key, modifiers, false));
        strokes.AddRange(lifting);
        return strokes;
    }

    /// <summary>Each of the held keys going down with the ones already down, and the same keys lifting, last
    /// one first.</summary>
    public static (IReadOnlyList<(PhysicalKey Key, RawInputModifiers Modifiers, bool Down)> Holding,
        IReadOnlyList<(PhysicalKey Key, RawInputModifiers Modifiers, bool Down)> Lifting)
        Holding(RawInputModifiers modifiers)
    {
        // Order follows ModifierKeys, not the chord, so "Shift+Ctrl" still presses Control first.
        var held = ModifierKeys.Where(m => modifiers.HasFlag(m.Modifiers)).ToList();
        var above = RawInputModifiers.None;
        var holding = new List<(PhysicalKey, RawInputModifiers, bool)>();
        foreach (var (flag, key) in held)
        {
            // Each stroke carries the modifiers down at that moment, itself included: Ctrl+Shift
            // gives Control, then Control|Shift.
            above |= flag;
            holding.Add((key, above, true));
        }

        var lifting = new List<(PhysicalKey, RawInputModifiers, bool)>();
        for (var i = held.Count - 1; i >= 0; i--)
        {
            // A lifting stroke carries what stays held once its key is up, so the last one carries
            // None.
            above &= ~held[i].Modifiers;
            lifting.Add((held[i].Key, above, false));
        }

        return (holding, lifting);
    }

    private static readonly (RawInputModifiers Modifiers, PhysicalKey Key)[] ModifierKeys =
    [
        (RawInputModifiers.Control, PhysicalKey.ControlLeft),
        (RawInputModifiers.Shift, PhysicalKey.ShiftLeft),
        (RawInputModifiers.Alt, PhysicalKey.AltLeft),
        (RawInputModifiers.Meta, PhysicalKey.MetaLeft),
    ];

    /// <summary>The modifiers a chord spells, to be held while clicking; anything in it that is not a modifier
    /// is an error.</summary>
    public static KeyModifiers ParseModifiers(string keys)
    {
        var modifiers = RawInputModifiers.None;
        foreach (var part in Parts(keys))
        {
            var before = modifiers;
            if (Modifier(part) is not { } modifier)
            {
                throw new ArgumentException(
                    $"'{part}' in '{keys}' is not a key held while clicking: use Ctrl, Shift, Alt or Cmd.",
                    nameof(keys));
            }

            modifiers = before | modifier;
        }

        // Only the low four bits carry over, the ones shared by Control, Shift, Alt and Meta.
        return (KeyModifiers)((int)modifiers & 0xF);
    }

    /// <summary>
    /// Blank entries are dropped, so "Ctrl++C" reads as Ctrl and C.
    /// </summary>
    private static string[] Parts(string keys) =>
        keys.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static RawInputModifiers? Modifier(string part) => part.ToLowerInvariant() switch
    {
        "ctrl" or "control" => Command,
        "shift" => RawInputModifiers.Shift,
        "alt" => RawInputModifiers.Alt,
        "cmd" or "meta" => RawInputModifiers.Meta,
        _ => null,
    };
}
