namespace RALBENOR.Utils;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RALBENOR.Data.Fixtures;

/// <summary>
/// A set of useful tools to categorize fixture channel preset functions (eg: "zoom 0" to "zoom 255")
/// into specific categories.
/// </summary>
public static class ChannelFunctionCategorizer
{
    /// <summary>
    /// Some fixtures describe a gobo wheel as a color wheel channel.
    /// When a color wheel holds at least 2 distinct gobo slot names, it is treated as a gobo wheel.
    /// This is an imprecise heuristic, and you may find yourself wanting to edit the type after the fact.
    /// </summary>
    /// <param name="type">The color wheel or gobo channel type</param>
    /// <param name="categorized">The already categorized presets of the channel.</param>
    /// <returns>The channel type to use for the channel</returns>
    public static ChannelType WheelTypeBySlots(ChannelType type, IReadOnlyList<ChannelPreset> categorized)
    {
        // Only gobo slots whose names don't match MatcherRegex are counted, and names are trimmed
        // and compared case-insensitively. So "Gobo 1" and "gobo 1 " count as one slot, while
        // "gobo rot" is not counted. Fewer than 2 distinct slots keeps the original type, and any
        // type other than ColorWheel is always returned unchanged.
        if (type != ChannelType.ColorWheel
            || categorized.Where(preset => preset.Category == ChannelFunctionCategory.GoboIndex && !MatcherRegex.IsMatch(preset.Name)).Select(preset => preset.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2)
        {
            return type;
        }

        return ChannelType.GoboWheel;
    }

    /// <summary>
    /// Annotate each preset in <paramref name="functions"/> with the canonical
    /// <see cref="ChannelFunctionCategory"/> matching <paramref name="channelType"/> and the preset's label, handled from min value to max value.
    /// </summary>
    /// <param name="functions">Anything where you need to categorize fixture functions.</param>
    /// <param name="channelType">The type of the channel the presets belong to.</param>
    public static void CategorizeChannelFunctions(IList<ChannelPreset> functions, ChannelType channelType)
    {
        if (functions == null || functions.Count == 0)
        {
            return;
        }

        // One set is shared across the whole channel. Despite its name, it collects gobo slot
        // names, compared case-insensitively.
        HashSet<string> seenColors = new(StringComparer.OrdinalIgnoreCase);
        // The presets are sorted by MinValue and copied to a list first, so replacing items in
        // functions does not disturb the loop. The order matters because the shared name set makes
        // the lowest-range occurrence of a gobo name GoboIndex and every later one
        // GoboPersistingColor.
        foreach (ChannelPreset entry in functions.OrderBy(static e => e.MinValue).ToList())
        {
            ChannelFunctionCategory category = Categorize(entry, channelType, seenColors);
            // Presets are records, so the categorized copy made with "with" is written back at the
            // position of the entry it came from.
            int line = functions.IndexOf(entry);
            if (line >= 0) functions[line] = entry with { Category = category };
        }
    }

    /// <summary>
    /// Assign one function its canonical category.
    /// </summary>
    /// <param name="function">The preset to categorize.</param>
    /// <param name="channelType">The type of the channel the preset belongs to.</param>
    /// <param name="seenGoboNames">A set with any gobo names seen so far.</param>
    public static ChannelFunctionCategory Categorize(ChannelPreset function, ChannelType channelType, HashSet<string>? seenGoboNames = null)
    {
        // The name is lowercased once here, and every helper below relies on receiving lowercase
        // text.
        string function_name = function.Name.ToLowerInvariant();
        return channelType switch
        {
            ChannelType.Shutter => CategorizeShutter(function_name),
            ChannelType.StrobeLogic => CategorizeStrobeLogic(function_name),
            ChannelType.GoboWheel => CategorizeGoboWheel(function_name, seenGoboNames),
            ChannelType.ColorWheel => CategorizeColorWheel(function_name, seenGoboNames),
            ChannelType.PrismRotation => CategorizeRotation(function_name, ChannelFunctionCategory.MacroIndex, ChannelFunctionCategory.PrismStop, ChannelFunctionCategory.MacroRotation),
            ChannelType.Effect => CategorizeRotation(function_name, ChannelFunctionCategory.Discrete, ChannelFunctionCategory.EffectStop, ChannelFunctionCategory.EffectRotation),
            ChannelType.ForwardReverseScan => CategorizePanTilt(function_name),
            ChannelType.IrisMacro => CategorizeMacro(function_name),
            ChannelType.Frost => CategorizeFrost(function_name),
            _ => ChannelFunctionCategory.Discrete
        };
    }

    private static ChannelFunctionCategory CategorizeShutter(string lower)
    {
        // Open is tested before closed, so "open/close" is ShutterOpen. Both are tested before
        // random and pulse, so "random open" is ShutterOpen too.
        if (IsOpenFunction(lower)) return ChannelFunctionCategory.ShutterOpen;
        if (IsClosedFunction(lower)) return ChannelFunctionCategory.ShutterClosed;

        bool hasRandom = lower.Contains("random");
        bool hasPulse = IsPulseFunction(lower);

        if (hasRandom && hasPulse) return ChannelFunctionCategory.ShutterRandomPulse;
        if (hasRandom) return ChannelFunctionCategory.ShutterRandom;
        if (hasPulse) return ChannelFunctionCategory.ShutterPulse;
        return ChannelFunctionCategory.ShutterStrobe;
    }

    private static bool IsPulseFunction(string lower)
    {
        return lower.Contains("pulse") ||
               lower.Contains("ramp") ||
               lower.Contains("fade") ||
               lower.Contains("on/") ||
               lower.Contains("/on") ||
               lower.Contains("off/") ||
               lower.Contains("/off");
    }

    private static bool IsOpenFunction(string lower)
    {
        string trimmed = lower.Trim();
        // "open" matches anywhere in the name, but the idle phrases must be the whole trimmed
        // name.
        return lower.Contains("open") ||
               trimmed == "no func" ||
               trimmed == "no function" ||
               trimmed == "no effect" ||
               trimmed == "no strobe" ||
               trimmed == "strobe off";
    }

    private static bool IsClosedFunction(string lower)
    {
        return lower.Contains("close") ||
               lower.Contains("blackout") ||
               lower.Contains("shut");
    }

    private static ChannelFunctionCategory CategorizeStrobeLogic(string lower)
    {
        if (lower.Contains("random"))
        {
            return ChannelFunctionCategory.StrobeRandom;
        }

        if (IsPulseFunction(lower))
        {
            // "clos" covers both "close" and "closed".
            return lower.Contains("clos") ? ChannelFunctionCategory.StrobeClosedPulse : ChannelFunctionCategory.StrobeOpenPulse;
        }

        return ChannelFunctionCategory.StrobeFixedRate;
    }

    private static ChannelFunctionCategory CategorizeGoboWheel(string lower, HashSet<string>? seenGoboNames)
    {
        // Stop is tested first. Because IsStopFunction also accepts names starting with "no func",
        // those become WheelStop.
        if (IsStopFunction(lower)) return ChannelFunctionCategory.WheelStop;

        // A speed word alone is a row rotation speed. Together with "gobo" it is gobo motion,
        // handled below.
        if (NamesSpeed(lower) && !lower.Contains("gobo"))
        {
            return ChannelFunctionCategory.GoboStopRotationRow;
        }

        if (lower.Contains("shake") || (lower.Contains("gobo") && NamesSpeed(lower)))
        {
            return ChannelFunctionCategory.GoboPersistingColorMotion;
        }

        string nominal = GetGoboName(lower);
        if (!string.IsNullOrEmpty(nominal))
        {
            if (seenGoboNames != null)
            {
                // A repeated gobo name, case-insensitive, is marked as persisting instead of a new
                // slot. Without a set, every named slot is GoboIndex.
                if (seenGoboNames.Contains(nominal))
                {
                    return ChannelFunctionCategory.GoboPersistingColor;
                }
                seenGoboNames.Add(nominal);
            }
            return ChannelFunctionCategory.GoboIndex;
        }

        return ChannelFunctionCategory.Discrete;
    }

    private static string GetGoboName(string lower)
    {
        // Any name containing "open" shares the single key "open", so a second open slot counts as
        // a repeat.
        if (lower.Contains("open"))
        {
            return "open";
        }

        Match match = GoboPattern.Match(lower);
        if (!match.Success)
        {
            return string.Empty;
        }

        // The pattern keeps the whitespace it matched, so "gobo 3" and "gobo3" are different keys.
        return match.Value.ToLowerInvariant();
    }

    private static ChannelFunctionCategory CategorizeColorWheel(string lower, HashSet<string>? seenGoboNames)
    {
        ChannelFunctionCategory result = CategorizeGoboWheelColors(lower, seenGoboNames);
        // Discrete here means the name is not gobo-like, so it is passed to the rotation rules.
        if (result != ChannelFunctionCategory.Discrete) return result;
        return CategorizeRotation(lower, ChannelFunctionCategory.ColorWheelColor, ChannelFunctionCategory.WheelStop, ChannelFunctionCategory.ColorWheelRotation);
    }

    /// <summary>
    /// Gobo-like functions on a color wheel channel: shaking or moving gobos and numbered gobo slots.
    /// Speed-only functions without "gobo" are left to the rotation categorization.
    /// </summary>
    private static ChannelFunctionCategory CategorizeGoboWheelColors(string lower, HashSet<string>? seenGoboNames)
    {
        if (lower.Contains("shake") || (lower.Contains("gobo") && NamesSpeed(lower)))
        {
            return ChannelFunctionCategory.GoboPersistingColorMotion;
        }

        // Returning Discrete hands speed-only names to CategorizeRotation, which makes them
        // ColorWheelRotation.
        if (NamesSpeed(lower) && !lower.Contains("gobo"))
        {
            return ChannelFunctionCategory.Discrete;
        }

        string nominal = lower.Contains("open") ? string.Empty : GetGoboName(lower);
        if (!string.IsNullOrEmpty(nominal))
        {
            if (seenGoboNames != null)
            {
                if (seenGoboNames.Contains(nominal))
                {
                    return ChannelFunctionCategory.GoboPersistingColor;
                }
                seenGoboNames.Add(nominal);
            }
            return ChannelFunctionCategory.GoboIndex;
        }

        return ChannelFunctionCategory.Discrete;
    }

    private static ChannelFunctionCategory CategorizeRotation(string lower, ChannelFunctionCategory index, ChannelFunctionCategory stop, ChannelFunctionCategory rotation)
    {
        // Stop wins over everything else, and indexing wins over speed. Degree values count as
        // indexing only when no speed or rotation word is present.
        if (IsStopFunction(lower)) return stop;
        if (RotationWords.NamesIndexing(lower)) return index;
        if (NamesSpeed(lower) || RotationWords.NamesRotation(lower)) return rotation;
        if (RotationWords.NamesDegrees(lower)) return index;
        return ChannelFunctionCategory.Discrete;
    }

    private static ChannelFunctionCategory CategorizePanTilt(string lower)
    {
        if (IsIdleFunction(lower)) return ChannelFunctionCategory.Discrete;
        if (lower.Contains("random")) return ChannelFunctionCategory.RandomMotion;
        if (lower.Contains("shake")) return ChannelFunctionCategory.ShakeMotion;
        if (lower.Contains("index")) return ChannelFunctionCategory.Index;
        // "cw" and "ccw" match only as the whole name or as its first word, so words that merely
        // contain those letters are not caught.
        if (NamesSpeed(lower) || lower.Contains("scroll") || lower.Contains("rainbow") || lower.Contains("rotation") || lower.Contains("stop") || lower == "cw" || lower == "ccw" || lower.StartsWith("cw ") || lower.StartsWith("ccw "))
        {
            return ChannelFunctionCategory.ContinuousMotion;
        }

        // This check must run before the dash/slash check, because names such as "a>b" may contain
        // those characters as well.
        if (lower.Contains(">")) return ChannelFunctionCategory.Index; // A>B are indexes, not ambiguous fine motion
        if (lower.Contains("-") || lower.Contains("/")) return ChannelFunctionCategory.ScanMotion;
        return ChannelFunctionCategory.FineMotion;
    }

    private static bool IsIdleFunction(string lower)
    {
        return lower == "no function" ||
               lower.StartsWith("no func") ||
               lower == "reserved" ||
               lower == "not used";
    }

    private static ChannelFunctionCategory CategorizeMacro(string lower)
    {
        // Because && binds tighter than ||, there are three separate ways to reach MacroOff. The
        // first is an off word ("off", "open", "disengage" or whole-word "out") without the whole
        // word "in", so "in/out" does not count. The second is an idle name. The third is a name
        // starting with "no prism" that does not name turning.
        if ((lower.Contains("off") || lower.Contains("open") || lower.Contains("disengage") || OffMacroWord.IsMatch(lower)) && !EngagedMacroWord.IsMatch(lower) || IsIdleFunction(lower) || lower.StartsWith("no prism") && !RotationWords.NamesTurning(lower))
        {
            return ChannelFunctionCategory.MacroOff;
        }
        if (IsStopFunction(lower)) return ChannelFunctionCategory.MacroStop;

        string nominal = RotationWords.WithoutKind(lower);
        if (RotationWords.NamesIndexing(nominal)) return ChannelFunctionCategory.MacroIndex;
        if (RotationWords.NamesRotation(nominal) || nominal.Contains("spin")) return ChannelFunctionCategory.MacroRotation;

        // A name that neither indexes nor rotates falls back to MacroStop rather than Discrete.
        return ChannelFunctionCategory.MacroStop;
    }

    private static ChannelFunctionCategory CategorizeFrost(string lower)
    {
        // A name that parses as a range is always FrostOn here, even "full - no frost".
        // FrostRampRunsToOff reports the direction of such a range.
        if (!TryGetDimmerRange(lower, out _, out _) && ClosesFrost(lower)) return ChannelFunctionCategory.FrostOff;

        return ChannelFunctionCategory.FrostOn;
    }

    /// <summary>
    /// Whether the preset name describes a range that runs from a frosted level to no frost,
    /// e.g. "full - no frost" or "frost > open".
    /// </summary>
    public static bool FrostRampRunsToOff(string presetName)
    {
        if (TryGetDimmerRange(presetName.ToLowerInvariant(), out string from, out string to))
        {
            return !ClosesFrost(from) && ClosesFrost(to);
        }

        return false;
    }

    private static bool ClosesFrost(string token)
    {
        // Dashes become spaces so "no-frost" matches "no frost". Only a bare "off" matches
        // exactly, so words that merely contain "off" do not close frost.
        string normalized = token.Replace('-', ' ').Trim();
        return normalized.Contains("no frost") || normalized.Contains("open") || normalized.Contains("none") || normalized == "off";
    }

    private static bool FrostsChain(string token)
    {
        return !ClosesFrost(token) && (token.Contains("full") || token.Contains("frost") || token.Contains("max") || token.Contains("clos"));
    }

    private static bool TryGetDimmerRange(string lower, out string from, out string to)
    {
        from = to = string.Empty;
        string normalized = lower.Trim();
        // Exactly two parts means exactly one separator, e.g. "full -> open" gives "full" and
        // "open". More than one separator is rejected by the check below.
        string[] parts = DimmerRangeSeparator.Split(normalized);

        if (parts.Length == 2)
        {
            // A separator at either end, as in "> open", leaves an empty side and is not a range.
            if (parts[0].Length == 0 || parts[1].Length == 0)
            {
                return false;
            }

            from = parts[0];
            to = parts[1];
            return true;
        }

        if (parts.Length != 1)
        {
            return false;
        }

        // This is reached only when no spaced separator was found. Each unspaced dash is tried in
        // turn until one side closes frost and the other frosts. For "no-frost-full", the first
        // dash gives "no" and "frost-full", which fails. The second dash gives "no-frost" and
        // "full", which succeeds.
        int separator = normalized.IndexOf('-');
        while (separator >= 0)
        {
            string left = normalized.Substring(0, separator).Trim();
            string right = normalized.Substring(separator + 1).Trim();
            if (left.Length > 0 && right.Length > 0)
            {
                if (ClosesFrost(left) && FrostsChain(right) || FrostsChain(left) && ClosesFrost(right))
                {
                    from = left;
                    to = right;
                    return true;
                }
            }

            separator = normalized.IndexOf('-', separator + 1);
        }

        return false;
    }

    private static bool NamesSpeed(string lower)
    {
        return lower.Contains("s > f") ||
               lower.Contains("f > s") ||
               lower.Contains("slow") ||
               lower.Contains("fast") ||
               lower == "medium";
    }

    private static bool IsStopFunction(string lower)
    {
        return lower.Contains("stop") ||
               lower.Contains("no rot") ||
               lower.Contains("no spin") ||
               lower.StartsWith("no func");
    }

    /// <summary>
    /// This matches "gobo" followed by digits, with optional whitespace in between.
    /// </summary>
    private static readonly Regex GoboPattern = new Regex(@"gobo\s*\d+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Names that describe rotation, indexing, oscillation or degree values rather than a distinct slot.
    /// </summary>
    private static readonly Regex MatcherRegex = new Regex(@"rot|idx|index|oscillat|\d\s*deg", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The whole word "out" (parked or disengaged), whole-word so unrelated names containing
    /// it are never mistaken for a park state.
    /// </summary>
    private static readonly Regex OffMacroWord = new Regex(@"\bout\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Whole-word "in" marks an engaged state, which blocks the off words above, as in "in/out".
    /// </summary>
    private static readonly Regex EngagedMacroWord = new Regex(@"\bin\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A dimmer range separator placed between the two ends: an arrow ("->", "→", ">"), a spaced dash or the word "to".
    /// </summary>
    private static readonly Regex DimmerRangeSeparator = new Regex(@"\s*(?:->|→|>)\s*|\s+-\s+|\s+to\s+", RegexOptions.CultureInvariant);
}
