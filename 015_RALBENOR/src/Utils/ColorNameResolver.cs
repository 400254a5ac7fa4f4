using System;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Media;

namespace RALBENOR.Utils;

/// <summary>
/// What a colour preset's name says about its colour: the colour as "#RRGGBB" (null when the name
/// names none), the second colour of a split ("Red/Green"), whether the name is only a number
/// ("Color 3"), and the label to show.
/// </summary>
public sealed record ColorNameResolution(
    string? PrimaryColor,
    string? SecondaryColor,
    bool IsSplitColor,
    bool IsNumberedColor,
    string DisplayLabel);

/// <summary>
/// Reads colour wheel preset names: colour names and hex codes as the platform's named colours
/// know them ("Red", "Dark Blue", "#FF8000"), the last word of a name that is not one as a whole
/// ("Deep Blue" gives blue), two colours joined by '/', '+' or '&amp;' as a split, and a name that
/// is only a number, with or without "Color"/"Colour" before it, as a numbered colour.
/// </summary>
public static class ColorNameResolver
{
    private static readonly Regex Numbered = new(@"^(?:colou?r\s*)?(\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly char[] SplitSeparators = ['/', '+', '&'];

    public static ColorNameResolution Resolve(string? name)
    {
        var label = name?.Trim() ?? string.Empty;
        if (label.Length == 0)
        {
            return new ColorNameResolution(null, null, false, false, label);
        }

        var numbered = Numbered.Match(label);
        if (numbered.Success)
        {
            return new ColorNameResolution(null, null, false, true, numbered.Groups[1].Value);
        }

        var parts = label.Split(SplitSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 2 && ToHex(parts[0]) is { } first && ToHex(parts[1]) is { } second)
        {
            return new ColorNameResolution(first, second, true, false, label);
        }

        return new ColorNameResolution(ToHex(label), null, false, false, label);
    }

    /// <summary>The colour a name or hex code names as "#RRGGBB", else null.</summary>
    private static string? ToHex(string text)
    {
        var compact = string.Concat(text.Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_'));
        if (Color.TryParse(compact, out var color))
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        // "Deep Blue", "Congo Blue": the last word carries the colour.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 1 && Color.TryParse(words[^1], out color))
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        return null;
    }
}
