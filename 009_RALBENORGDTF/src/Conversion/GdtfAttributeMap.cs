/*
 * Translates GDTF attribute names into RALBENOR-Data channel types and, for each DMX sub-range,
 * into a ChannelFunctionCategory. RefineBySubFunction narrows a channel's base type using
 * substrings of a function's attribute. ResolveFunctionCategory reduces a function attribute to a
 * category suffix by removing the logical channel's attribute, or a PrefixMatch wheel name and its
 * digits. It then hands that suffix to ResolveSuffixWithContext, which tests substrings in a fixed
 * order and lets the channel type choose between wheel, prism, animation and iris variants.
 * GetDefaultCategory is the fallback when no suffix or rule applies.
 */
using System.Collections.Frozen;

using RALBENOR.Data.Fixtures;

namespace RALBENOR.GDTF.Conversion;

/// <summary>
/// Maps GDTF Attribute names (from the standard Global_Attribute_Definitions / GdtfAttribute.xml)
/// to RALBENOR-Data <see cref="ChannelType"/> and <see cref="ChannelFunctionCategory"/> values.
/// 
/// GDTF uses a broad flat vocabulary of Attribute names. We resolve through a combination of:
///  1. Exact full-name matches  ("Dimmer", "Pan", "Tilt", "Zoom", "Focus1", ...)
///  2. Exact attribute matches  ("ColorAdd_R" → ColorR, "ColorAdd_G" → ColorG, ...)
///  3. Prefix matches          ("Gobo..." → GoboWheel, "Prism..." → Prism, ...)
///  4. ChannelType + trailing category word (category suffix from the attribute)
/// </summary>
internal static class GdtfAttributeMap
{
    // ── per-function refinement ──
    //
    // Many GDTF attributes share a single ChannelType across different sub-functions.
    // E.g. a wheel selection and its indexed position start from the same wheel type.
    // RefineBySubFunction disambiguates these using the ChannelFunction's attribute name.

    internal static ChannelType RefineBySubFunction(string attribute, ChannelType baseType)
    {
        // This test runs first, so any name containing MSpeed becomes MacroValue whatever the base
        // type, even if it also contains Pos; "PositionMSpeed" never reaches the wheel branch.
        if (attribute.Contains("MSpeed", StringComparison.Ordinal))
            return ChannelType.MacroValue;

        // Only gobo, prism and animation wheel bases change here; for any other base the block
        // falls through to the Rot and Rate tests. Example: attribute "Gobo1Pos" with base
        // GoboWheel gives GoboIndex. All tests are ordinal, so case must match.
        if (attribute.Contains("PosRotate", StringComparison.Ordinal) || attribute.Contains("Pos", StringComparison.Ordinal))
        {
            // wheel selection vs. indexed position
            if (baseType == ChannelType.GoboWheel) return ChannelType.GoboIndex;
            if (baseType == ChannelType.Prism) return ChannelType.PrismIndex;
            if (baseType == ChannelType.AnimationWheel) return ChannelType.AnimationIndex;
        }
        // Only a Shaper base becomes ShaperRotate; "Rot" with any other base goes on to the Rate
        // test.
        if (attribute.Contains("Rot", StringComparison.Ordinal) && baseType == ChannelType.Shaper)
            return ChannelType.ShaperRotate;

        // Reached only when nothing above returned, so a Rate name becomes MacroValue whatever the
        // base type.
        if (attribute.Contains("Rate", StringComparison.Ordinal))
            return ChannelType.MacroValue;

        // No substring rule applied, so the caller's base type is returned unchanged.
        return baseType;
    }

    /// <summary>
    /// Ordinal, case-sensitive lookup of full attribute names, frozen once at type initialization;
    /// several names share one type (Frost1 and Frost2 both give Frost). ResolveFunctionCategory
    /// uses it to detect a function attribute that belongs to a different channel type.
    /// </summary>
    internal static readonly FrozenDictionary<string, ChannelType> ExactMatch = new Dictionary<string, ChannelType>(StringComparer.Ordinal)
    {
        ["Dimmer"] = ChannelType.Dimmer,
        ["Shutter1"] = ChannelType.Shutter,
        ["Pan"] = ChannelType.Pan,
        ["Tilt"] = ChannelType.Tilt,
        ["ColorAdd_R"] = ChannelType.ColorR,
        ["ColorAdd_G"] = ChannelType.ColorG,
        ["ColorAdd_B"] = ChannelType.ColorB,
        ["ColorAdd_W"] = ChannelType.ColorWhite,
        ["ColorAdd_CW"] = ChannelType.ColorWhite,
        ["ColorAdd_WW"] = ChannelType.ColorAmber,
        ["ColorAdd_UV"] = ChannelType.ColorUV,
        ["ColorAdd_RY"] = ChannelType.ColorOrange,
        ["ColorAdd_GY"] = ChannelType.ColorLime,
        ["ColorAdd_Mint"] = ChannelType.ColorMint,
        ["ColorAdd_GC"] = ChannelType.ColorC,
        ["ColorAdd_BC"] = ChannelType.ColorB,
        ["ColorAdd_BM"] = ChannelType.ColorM,
        ["ColorSub_C"] = ChannelType.ColorC,
        ["ColorSub_M"] = ChannelType.ColorM,
        ["ColorSub_Y"] = ChannelType.ColorY,
        ["CTO"] = ChannelType.Cto,
        ["CTB"] = ChannelType.Ctb,
        ["CTC"] = ChannelType.Ctc,
        ["CTP"] = ChannelType.Ctp,
        ["Tint"] = ChannelType.Tint,
        ["Zoom"] = ChannelType.Zoom,
        ["Focus1"] = ChannelType.Focus,
        ["Focus1Distance"] = ChannelType.Focus,
        ["Iris"] = ChannelType.Iris,
        ["Frost1"] = ChannelType.Frost,
        ["Frost2"] = ChannelType.Frost,
        ["ShaperRot"] = ChannelType.ShaperRotate,
        ["Control1"] = ChannelType.Control,
        ["LEDFrequency"] = ChannelType.Control,
        ["LEDFrequencyAdjust"] = ChannelType.Control,
        ["PositionMSpeed"] = ChannelType.PanTiltSpeed,
        ["EffectsSync"] = ChannelType.Control,
        ["P3"] = ChannelType.Control,
        ["ColorControl"] = ChannelType.Control,
        ["ColorMixMode"] = ChannelType.Control,
        ["Color1Mode"] = ChannelType.Control,
        ["Color2Mode"] = ChannelType.Control,
        ["Color3Mode"] = ChannelType.Control,
        ["ColorMixReset"] = ChannelType.Control,
        ["ColorMixMSpeed"] = ChannelType.MacroValue,
        ["ColorCalibrationMode"] = ChannelType.Control,
        ["ColorConsistency"] = ChannelType.Control,
        ["ColorWheelReset"] = ChannelType.Control,
        ["CRIMode"] = ChannelType.Control,
    }.ToFrozenDictionary();

    /// <summary>
    /// ResolveFunctionCategory walks this array in order and uses the first entry whose prefix
    /// starts the function attribute and leaves a non-empty remainder after its digits.
    /// </summary>
    internal static readonly (string Prefix, ChannelType Type)[] PrefixMatch =
    {
        ("Gobo", ChannelType.GoboWheel),
        ("Prism", ChannelType.Prism),
        ("AnimationWheel", ChannelType.AnimationWheel),
        ("AnimationSystem", ChannelType.AnimationWheel),
        ("Effects", ChannelType.Effects),
        ("Blade", ChannelType.Shaper),
        ("Color", ChannelType.ColorMacro),
        ("NoFeature", ChannelType.Reserved),
    };

    // ── ChannelFunctionCategory resolution ──
    //
    // Determines which effect pool entry fires for a given DMX sub-range within a channel.

    internal static ChannelFunctionCategory ResolveFunctionCategory(
        string funcAttr, string? lcAttr, ChannelType channelType)
    {
        // 1. Exact full-name match belonging to another channel type
        if (funcAttr != lcAttr && ExactMatch.TryGetValue(funcAttr, out var exactType) && exactType != channelType)
        {
            // default is the zero value of ChannelFunctionCategory. For example, funcAttr "Dimmer"
            // on a Zoom channel ends here because ExactMatch maps it to Dimmer.
            return default; // type mismatch — caller uses base category
        }

        // 2. Whole-attribute function (e.g. lcAttr == "PosRotate", funcAttr == "PosRotate")
        if (funcAttr == lcAttr || funcAttr.Equals(lcAttr, StringComparison.OrdinalIgnoreCase))
        {
            // Check channel-specific defaults first
            if (channelType == ChannelType.ColorMacro && lcAttr.Contains("Macro", StringComparison.OrdinalIgnoreCase))
                return ChannelFunctionCategory.ColorMacro;
            // Only GoboIndex and PrismIndex get a rotate category from a whole-attribute
            // PosRotate; other types, and these types without PosRotate, use GetDefaultCategory.
            if (channelType == ChannelType.GoboIndex && lcAttr.Contains("PosRotate", StringComparison.Ordinal))
                return ChannelFunctionCategory.PosRotate;
            if (channelType == ChannelType.PrismIndex && lcAttr.Contains("PosRotate", StringComparison.Ordinal))
                return ChannelFunctionCategory.PrismRotate;
            return GetDefaultCategory(channelType);
        }

        // 3. Strip attribute prefix to find category suffix
        string categorySuffix;
        // When the function attribute extends the logical channel's attribute, the tail is the
        // suffix: lcAttr "Gobo1" with funcAttr "Gobo1WheelSpin" gives "WheelSpin", which resolves
        // to WheelSpinSlowToFast on a GoboWheel channel. lcAttr must be non-null at this point.
        if (funcAttr.StartsWith(lcAttr!, StringComparison.Ordinal) && funcAttr.Length > lcAttr!.Length)
        {
            categorySuffix = funcAttr.Substring(lcAttr.Length);
        }
        else
        {
            // Used when funcAttr does not extend lcAttr: the whole name is the suffix unless a
            // PrefixMatch entry yields a shorter one.
            categorySuffix = funcAttr;

            // Try prefix-match: GoboSelect1WheelSpin → "Gobo" in PrefixMatch
            foreach (var (prefix, _) in PrefixMatch)
            {
                // Example: lcAttr "Gobo1" with funcAttr "Gobo2Pos" matches "Gobo"; "2Pos" loses
                // its digit and the suffix becomes "Pos".
                if (funcAttr.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // Strip the base wheel name and the digits that follow it
                    string after = StripLeadingDigits(funcAttr.Substring(prefix.Length));
                    // A name made only of prefix and digits, such as "Gobo2", leaves nothing, so
                    // later prefixes are tried; if none fits, the full name stays the suffix.
                    if (after.Length > 0)
                    {
                        categorySuffix = after;
                        break;
                    }
                }
            }
        }

        // Strip leading digits from the suffix too
        categorySuffix = StripLeadingDigits(categorySuffix);

        // This happens when the tail is only digits, e.g. lcAttr "Gobo" with funcAttr "Gobo2"
        // leaves "2", which strips to empty.
        if (string.IsNullOrEmpty(categorySuffix))
            return GetDefaultCategory(channelType);

        return ResolveSuffixWithContext(categorySuffix, channelType);
    }

    /// <summary>
    /// Types not listed, such as Dimmer, Pan or the colour channels, fall back to DimmerIntensity.
    /// </summary>
    private static ChannelFunctionCategory GetDefaultCategory(ChannelType channelType) =>
        channelType switch
        {
            ChannelType.Shutter => ChannelFunctionCategory.StrobeShutter,
            ChannelType.GoboWheel => ChannelFunctionCategory.WheelSelect,
            ChannelType.GoboIndex => ChannelFunctionCategory.WheelIndexPosition,
            ChannelType.ColorMacro => ChannelFunctionCategory.ColorWheelSelect,
            ChannelType.Prism => ChannelFunctionCategory.PrismSelect,
            ChannelType.PrismIndex => ChannelFunctionCategory.PrismIndexPosition,
            ChannelType.Iris => ChannelFunctionCategory.IrisClose,
            ChannelType.Frost => ChannelFunctionCategory.FrostIntensity,
            ChannelType.AnimationWheel => ChannelFunctionCategory.AnimationWheelInsertion,
            ChannelType.AnimationIndex => ChannelFunctionCategory.AnimationWheelIndex,
            ChannelType.Effects => ChannelFunctionCategory.EffectsSelect,
            _ => ChannelFunctionCategory.DimmerIntensity,
        };

    /// <summary>
    /// The tests run top to bottom and the first hit returns, so specific substrings must stay
    /// above the general ones they contain: StrobeRandomPulse before StrobeRandom before Strobe,
    /// and PosShake before the bare Pos rule. Contains matches the word anywhere in the suffix.
    /// </summary>
    private static ChannelFunctionCategory ResolveSuffixWithContext(string suffix, ChannelType channelType)
    {
        // ── Strobe ──
        if (suffix.Contains("StrobeRandomPulse", StringComparison.Ordinal)) return ChannelFunctionCategory.StrobeRandomPulse;
        if (suffix.Contains("StrobeRandom", StringComparison.Ordinal) && channelType == ChannelType.Iris)
            return ChannelFunctionCategory.IrisEffectsFrequencyRandom;
        if (suffix.Contains("StrobeRandom", StringComparison.Ordinal)) return ChannelFunctionCategory.StrobeRandom;
        if (suffix.Contains("StrobePulse", StringComparison.Ordinal)) return ChannelFunctionCategory.StrobePulse;
        // Any suffix containing "Strobe" returns here, so the Iris StrobeRandom case is resolved
        // above, before the generic strobe rules.
        if (suffix.Contains("Strobe", StringComparison.Ordinal)) return ChannelFunctionCategory.StrobeSlowToFast;

        // ── Wheel types (ChannelType determines which wheel sub-group) ──

        // WheelSpin
        if (suffix.Contains("WheelSpin", StringComparison.Ordinal))
        {
            // Colour and animation wheels get their own spin categories; gobo and every other type
            // get the generic slow-to-fast spin.
            return channelType switch
            {
                ChannelType.ColorMacro => ChannelFunctionCategory.ColorWheelSpin,
                ChannelType.AnimationWheel => ChannelFunctionCategory.AnimationWheelSpin,
                _ => ChannelFunctionCategory.WheelSpinSlowToFast,
            };
        }

        // WheelRandom
        if (suffix.Contains("WheelRandom", StringComparison.Ordinal))
            return channelType == ChannelType.ColorMacro ? ChannelFunctionCategory.ColorWheelRandom : ChannelFunctionCategory.WheelIndexRandom;

        // Index
        if (suffix.Contains("WheelIndex", StringComparison.Ordinal)) return ChannelFunctionCategory.WheelIndex;

        // Shake
        if (suffix.Contains("WheelShake", StringComparison.Ordinal)) return ChannelFunctionCategory.WheelShake;

        // SelectShake
        if (suffix.Contains("SelectShake", StringComparison.Ordinal))
        {
            return channelType switch
            {
                ChannelType.Prism => ChannelFunctionCategory.PrismSelectShake,
                ChannelType.AnimationWheel => ChannelFunctionCategory.AnimationSelectShake,
                _ => ChannelFunctionCategory.SelectShake,
            };
        }

        // SelectSpin
        if (suffix.Contains("SelectSpin", StringComparison.Ordinal)) return ChannelFunctionCategory.SelectSpin;

        // PosRotate
        if (suffix.Contains("PosRotate", StringComparison.Ordinal) || suffix.Equals("Rotate", StringComparison.Ordinal))
        {
            // Apart from suffixes containing PosRotate, only the exact word "Rotate" reaches this
            // branch; both animation types map to AnimationWheelIndex.
            return channelType switch
            {
                ChannelType.GoboIndex => ChannelFunctionCategory.PosRotate,
                ChannelType.PrismIndex => ChannelFunctionCategory.PrismRotate,
                ChannelType.AnimationWheel => ChannelFunctionCategory.AnimationWheelIndex,
                ChannelType.AnimationIndex => ChannelFunctionCategory.AnimationWheelIndex,
                _ => ChannelFunctionCategory.PosRotate,
            };
        }
        if (suffix.Contains("PosShake", StringComparison.Ordinal))
            return channelType == ChannelType.AnimationWheel ? ChannelFunctionCategory.AnimationPosShake : ChannelFunctionCategory.PosShake;

        // Default position
        if (suffix == "Pos" || (suffix.Contains("Pos", StringComparison.Ordinal) && suffix.Length <= 4))
        {
            // Catches "Pos" and short variants of up to four characters such as "Pos2", whose
            // trailing digits are not stripped. Longer names containing Pos fall through to the
            // later rules. Every type except PrismIndex gets WheelIndexPosition.
            return channelType switch
            {
                ChannelType.GoboIndex => ChannelFunctionCategory.WheelIndexPosition,
                ChannelType.PrismIndex => ChannelFunctionCategory.PrismIndexPosition,
                _ => ChannelFunctionCategory.WheelIndexPosition,
            };
        }

        // ── Iris-specific ──
        if (suffix.Contains("StrobeRandom", StringComparison.Ordinal) && channelType == ChannelType.Iris)
            return ChannelFunctionCategory.IrisEffectsFrequencyRandom;
        // Pulse open and pulse close map to iris categories whatever the channel type.
        if (suffix.Contains("PulseOpen", StringComparison.Ordinal)) return ChannelFunctionCategory.IrisPulseOpen;
        if (suffix.Contains("PulseClose", StringComparison.Ordinal)) return ChannelFunctionCategory.IrisPulseClose;

        // ── Insertion / bounce ──
        if (suffix.Contains("Insertion", StringComparison.Ordinal)) return ChannelFunctionCategory.AnimationWheelInsertion;
        // Any Bounce suffix becomes PrismBounce regardless of channel type.
        if (suffix.Contains("Bounce", StringComparison.Ordinal)) return ChannelFunctionCategory.PrismBounce;

        // ── Animation wheel ──
        if (suffix.Contains("Random", StringComparison.Ordinal) && channelType == ChannelType.AnimationWheel)
            return ChannelFunctionCategory.AnimationWheelRandom;
        if (suffix.Contains("Spin", StringComparison.Ordinal) && channelType == ChannelType.AnimationWheel)
            return ChannelFunctionCategory.AnimationWheelSpin;

        // ── Effects ──
        if (channelType == ChannelType.Effects)
            return ChannelFunctionCategory.EffectsSelect;

        // ── Color macros ──
        if (suffix.Contains("Macro", StringComparison.Ordinal) && channelType == ChannelType.ColorMacro)
            return ChannelFunctionCategory.ColorMacro;

        // Nothing matched, so this uses the same fallback as an empty suffix.
        return GetDefaultCategory(channelType);
    }

    // Strips the digits that follow a base attribute name (e.g. "1WheelSpin" → "WheelSpin").
    private static string StripLeadingDigits(string s)
    {
        int i = 0;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        // char.IsDigit also accepts non-ASCII Unicode decimal digits; when no digits lead, the
        // original string is returned.
        return i > 0 ? s.Substring(i) : s;
    }
}
