using System.Text.RegularExpressions;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Turns a fixture definition's per-channel text -- the channel's Type and Name --
/// into a <see cref="ChannelType"/>.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><c>Type</c> — the primary driver: rotation matchers first, then a compound
///     <c>(Type, Name)</c> lookup, then per-type name rules, then the type alone.</item>
///   <item><c>Name</c> — used alone when Type is empty, and as the last fallback when the
///     type-driven tiers find nothing.</item>
/// </list>
/// </remarks>
public static class ChannelTypeParser
{
    /// <summary>
    /// Resolves one channel's <see cref="ChannelType"/> from its definition text.
    /// </summary>
    /// <param name="typeName">The channel's Type.</param>
    /// <param name="channelName">The channel's Name.</param>
    /// <returns>The resolved type, or <see cref="ChannelType.Unknown"/> for an unrecognised channel.</returns>
    /// <remarks>
    /// The name is normalized first: a trailing " Fine" qualifier and a trailing channel number
    /// are stripped, so a fixture wiring a hi-res channel as separate "X" / "X Fine" channels
    /// resolves both to the same type.
    /// </remarks>
    public static ChannelType Parse(string? typeName, string? channelName)
    {
        // The name is normalized once, up front, so every tier matches it uppercase with " FINE"
        // and the trailing number already gone. Compound keys and name rules must therefore be
        // written in that form, for example "DIMMER", not "Dimmer 2".
        string name = NormalizeName(channelName);

        // No Type → the leading Name token decides.
        if (string.IsNullOrWhiteSpace(typeName))
        {
            // Without a Type, only the name rules apply. An empty or whitespace name normalizes to
            // empty and resolves to Unknown.
            return LookupByName(name, out ChannelType byName)
                ? byName
                : ChannelType.Unknown;
        }

        // The Type is only trimmed and uppercased. Unlike the name, it keeps its digits and any "
        // FINE" suffix, so table keys must match it exactly.
        string normalizedType = typeName.Trim().ToUpperInvariant();

        // Rotation matchers take the mechanism from the channel name.
        if (ResolveNameMotionRanges(normalizedType, name, out ChannelType nameMotion))
            return nameMotion;

        // Compound (type, name) key.
        if (TryLookupCompound(normalizedType, name, out ChannelType compound))
            return compound;

        // Per-type name rules (colour components, rotation, beam parts, animation wheel).
        if (ResolveCompoundMatcher(normalizedType, name, out ChannelType compoundByName))
            return compoundByName;

        // Type alone.
        if (LookupByType(normalizedType, out ChannelType bySingleton))
            return bySingleton;

        // Name as the last fallback.
        if (LookupByName(name, out ChannelType byNameAfterType))
            return byNameAfterType;

        // This is reached only when all five tiers fail. The raw, un-normalized inputs are passed
        // on.
        WarnUnrecognised(typeName, channelName);
        return ChannelType.Unknown;
    }

    // --- normalization ----------------------------------------------------

    /// <summary>
    /// Uppercase, trimmed name with a trailing " Fine" qualifier and a trailing number stripped.
    /// </summary>
    public static string NormalizeName(string? channelName)
    {
        // Null, empty and whitespace names all become the empty string, which every lookup treats
        // as no match.
        if (string.IsNullOrWhiteSpace(channelName))
            return string.Empty;

        // " FINE" is stripped before the digits, so "DIMMER 1 FINE" becomes "DIMMER 1" and then
        // "DIMMER".
        string normalized = channelName.Trim().ToUpperInvariant();
        if (normalized.EndsWith(FineQualifier))
            normalized = normalized[..^FineQualifier.Length].TrimEnd();

        // Strip a trailing channel number: "DIMMER 1" .. "DIMMER 20" all read as "DIMMER".
        normalized = TrailingDigits.Replace(normalized, string.Empty);

        // This is uppercase invariant text with at most one trailing " FINE" and the final digit
        // run removed.
        return normalized;
    }

    // --- lookup tables ----------------------------------------------------

    /// <summary>
    /// Type-only lookup, used when neither the compound key nor the per-type name rules match.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ChannelType> _singletonByType =
        new Dictionary<string, ChannelType>
        {
            ["VIRTUALDIMMER"] = ChannelType.VirtualDimmer,
            ["DIMMER"] = ChannelType.Dimmer,
            ["SHUTTER"] = ChannelType.Shutter,
            ["PAN/TILT"] = ChannelType.Pan,          // bare movement fader — either axis
            ["RGB"] = ChannelType.RgbGeneric,
            ["CMY"] = ChannelType.CmyGeneric,
            ["COLOR WHEEL"] = ChannelType.ColorWheel,
            ["COLOUR WHEEL"] = ChannelType.ColorWheel, // British-English spelling, identical
            ["GOBO"] = ChannelType.Gobo,
            ["PRISM"] = ChannelType.Prism,
            ["EFFECT"] = ChannelType.Effect,
            ["FOCUS"] = ChannelType.Focus,
            ["ZOOM"] = ChannelType.Zoom,
            ["BEAM"] = ChannelType.BeamGeneric,
            ["CONTROL"] = ChannelType.Control,
            ["SPEED / TIME"] = ChannelType.SpeedTime,
        };

    /// <summary>
    /// Compound lookup keyed <c>(Type, Name)</c>.
    /// </summary>
    private static readonly IReadOnlyDictionary<(string Matcher, string Name), ChannelType> _compoundByType =
        new Dictionary<(string Matcher, string Name), ChannelType>
        {
            // Names here are post-normalization, so "Virtual Dimmer 3" reaches this key as
            // "VIRTUAL DIMMER".
            [("VIRTUALDIMMER", "VIRTUAL DIMMER")] = ChannelType.VirtualDimmer,
            [("DIMMER", "DIMMER")] = ChannelType.Dimmer,
            [("DIMMER", "INTENSITY")] = ChannelType.Dimmer,
            [("SHUTTER", "SHUTTER")] = ChannelType.Shutter,
            [("SHUTTER", "STROBE")] = ChannelType.Shutter,

            // PAN/TILT movement compound matchers
            [("PAN/TILT", "PAN")] = ChannelType.Pan,
            [("PAN/TILT", "TILT")] = ChannelType.Tilt,

            // RGB compound matchers
            [("RGB", "RED")] = ChannelType.Red,
            [("RGB", "GREEN")] = ChannelType.Green,
            [("RGB", "BLUE")] = ChannelType.Blue,
            [("RGB", "WHITE")] = ChannelType.White,
            [("RGB", "AMBER")] = ChannelType.Amber,
            [("RGB", "UV")] = ChannelType.Uv,
            [("RGB", "LIME")] = ChannelType.Lime,
            [("RGB", "MINT")] = ChannelType.Mint,
            [("RGB", "CTO")] = ChannelType.Cto,
            [("RGB", "CTB")] = ChannelType.Ctb,
            [("RGB", "CTC")] = ChannelType.Ctc,
            [("RGB", "CTP")] = ChannelType.Ctp,
            [("RGB", "TINT")] = ChannelType.Tint,
            [("RGB", "GREEN CORRECTION")] = ChannelType.Tint,

            // CMY compound matchers
            [("CMY", "CYAN")] = ChannelType.Cyan,
            [("CMY", "MAGENTA")] = ChannelType.Magenta,
            [("CMY", "YELLOW")] = ChannelType.Yellow,

            // ColorWheel compound matchers
            [("COLOR WHEEL", "COLOR WHEEL")] = ChannelType.ColorWheel,
            [("COLOR WHEEL", "COLOUR WHEEL")] = ChannelType.ColorWheel,
            [("COLOR WHEEL", "COLOR")] = ChannelType.ColorWheel,
            [("COLOR WHEEL", "COLOUR")] = ChannelType.ColorWheel,
            [("COLOUR WHEEL", "COLOR WHEEL")] = ChannelType.ColorWheel,
            [("COLOUR WHEEL", "COLOUR WHEEL")] = ChannelType.ColorWheel,
            [("COLOUR WHEEL", "COLOR")] = ChannelType.ColorWheel,
            [("COLOUR WHEEL", "COLOUR")] = ChannelType.ColorWheel,

            // Gobo / Prism compound matchers
            [("GOBO", "GOBO")] = ChannelType.Gobo,
            [("PRISM", "PRISM")] = ChannelType.Prism,

            // Effect compound matchers (keyed on animation wheel)
            [("EFFECT", "EFFECT")] = ChannelType.Effect,
            [("EFFECT", "ANIMATION WHEEL")] = ChannelType.AnimationWheel,
            [("EFFECT", "ANIMATION")] = ChannelType.AnimationWheel,

            // Beam matchers (focus / zoom / iris / frost / blade)
            [("FOCUS", "FOCUS")] = ChannelType.Focus,
            [("ZOOM", "ZOOM")] = ChannelType.Zoom,
            [("BEAM", "IRIS")] = ChannelType.Iris,
            [("BEAM", "FROST")] = ChannelType.Frost,
            [("BEAM", "BLADE")] = ChannelType.Blade,
            [("BEAM", "FOCUS")] = ChannelType.Focus,
            [("BEAM", "ZOOM")] = ChannelType.Zoom,
            [("BEAM", "BEAM")] = ChannelType.BeamGeneric,

            // Control compound matchers
            [("CONTROL", "CONTROL")] = ChannelType.Control,
            [("CONTROL", "MODE")] = ChannelType.Control,
            [("CONTROL", "MACRO")] = ChannelType.Macro,
            [("CONTROL", "RESET")] = ChannelType.Control,
            [("CONTROL", "LAMP")] = ChannelType.Control,

            // SpeedTime compound matchers
            [("SPEED / TIME", "SPEED")] = ChannelType.SpeedTime,
            [("SPEED / TIME", "P/T SPEED")] = ChannelType.PositionSpeed,
            [("SPEED / TIME", "PAN/TILT SPEED")] = ChannelType.PositionSpeed,
            [("SPEED / TIME", "COLOR CONTROL SPEED")] = ChannelType.SpeedTime,
            [("SPEED / TIME", "MOTOR MODE SPEED")] = ChannelType.SpeedTime,
            [("SPEED / TIME", "TIME")] = ChannelType.SpeedTime,
        };

    /// <summary>Additive colour primaries recognised in an RGB-typed channel's name.</summary>
    private static readonly IReadOnlyDictionary<string, ChannelType> _rgbCompoundByName =
        new Dictionary<string, ChannelType>
        {
            ["RED"] = ChannelType.Red, ["GREEN"] = ChannelType.Green,
            ["BLUE"] = ChannelType.Blue, ["WHITE"] = ChannelType.White,
            ["AMBER"] = ChannelType.Amber, ["UV"] = ChannelType.Uv,
            ["LIME"] = ChannelType.Lime, ["MINT"] = ChannelType.Mint,
        };

    /// <summary>Subtractive colour primaries recognised in a CMY-typed channel's name.</summary>
    private static readonly IReadOnlyDictionary<string, ChannelType> _cmyCompoundByName =
        new Dictionary<string, ChannelType>
        {
            ["CYAN"] = ChannelType.Cyan, ["MAGENTA"] = ChannelType.Magenta, ["YELLOW"] = ChannelType.Yellow,
        };

    /// <summary>
    /// Qualifier words that, placed before a primary, name a tint rather than the primary itself
    /// ("ROYAL MAGENTA", "SKY RED").
    /// </summary>
    private static readonly HashSet<string> _colorWheelTintLead = new HashSet<string>
    {
        "ROYAL", "DEEP", "DARK", "LIGHT", "PALE", "SKY", "HYPER", "ORANGE", "WARM", "COOL", "COLD",
    };

    /// <summary>
    /// Words that mark a name as a macro/effect control rather than a colour component.
    /// </summary>
    private static readonly HashSet<string> _controlLeadWords = new HashSet<string>
    {
        "MACRO", "PROGRAM", "CHASE", "FLASH", "FX", "INVERT", "VIRTUAL", "AUTO", "MASTER", "GLOBAL", "ALL",
    };

    /// <summary>
    /// Any run of non-letters splits tokens, so digits, spaces and "/" all separate. "RED/GREEN"
    /// gives "RED" and "GREEN".
    /// </summary>
    private static readonly Regex _nameSeparator = new Regex(@"[^A-Z]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only "/" and "&amp;" split here, so "GOBO ROTATION" stays a single part.
    /// </summary>
    private static readonly Regex _compoundNameSeparator = new Regex(@"[/&]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // --- matching ---------------------------------------------------------

    /// <summary>Resolves compound (type, name) identity through the dictionary.</summary>
    private static bool TryLookupCompound(string matcher, string name, out ChannelType result) =>
        _compoundByType.TryGetValue((matcher, name), out result);

    /// <summary>Resolves a channel by its type alone.</summary>
    private static bool LookupByType(string matcher, out ChannelType result) =>
        _singletonByType.TryGetValue(matcher, out result);

    /// <summary>Resolves a channel by leading-token Name.</summary>
    private static bool LookupByName(string name, out ChannelType result)
    {
        // The rules are tried in order and the first hit wins, so order decides overlapping
        // prefixes.
        result = ChannelType.Unknown;
        if (string.IsNullOrEmpty(name))
            return false;

        // Bare StartsWith also catches glued forms, so "REDFINE" and "REDDISH" both resolve to
        // Red.
        if (name == "RED" || name.StartsWith("RED")) { result = ChannelType.Red; return true; }
        if (name == "GREEN" || name.StartsWith("GREEN")) { result = ChannelType.Green; return true; }
        if (name == "BLUE" || name.StartsWith("BLUE")) { result = ChannelType.Blue; return true; }
        // The single letters W, A, C, M and Y match only as the whole name, so a name merely
        // starting with "A" is not Amber.
        if (name == "WHITE" || name.StartsWith("WHITE") || name == "W") { result = ChannelType.White; return true; }
        if (name == "AMBER" || name.StartsWith("AMBER") || name == "A") { result = ChannelType.Amber; return true; }
        if (name == "UV" || name.StartsWith("UV")) { result = ChannelType.Uv; return true; }
        if (name == "LIME" || name.StartsWith("LIME")) { result = ChannelType.Lime; return true; }
        if (name == "MINT" || name.StartsWith("MINT")) { result = ChannelType.Mint; return true; }
        if (name == "CYAN" || name.StartsWith("CYAN") || name == "C") { result = ChannelType.Cyan; return true; }
        if (name == "MAGENTA" || name.StartsWith("MAGENTA") || name == "M") { result = ChannelType.Magenta; return true; }
        if (name == "YELLOW" || name.StartsWith("YELLOW") || name == "Y") { result = ChannelType.Yellow; return true; }

        if (name == "VIRTUAL DIMMER") { result = ChannelType.VirtualDimmer; return true; }
        if (name == "DIMMER" || name.StartsWith("DIMMER") || name == "INTENSITY" || name.StartsWith("INTENSITY")) { result = ChannelType.Dimmer; return true; }
        if (name == "SHUTTER" || name.StartsWith("SHUTTER") || name == "STROBE" || name.StartsWith("STROBE")) { result = ChannelType.Shutter; return true; }
        // This must stay above the PAN rule. Otherwise "PAN/TILT SPEED" would start with "PAN" and
        // resolve to Pan.
        if (name.Contains("P/T SPEED") || name.Contains("PAN/TILT SPEED") || name.Contains("PAN TILT SPEED")) { result = ChannelType.PositionSpeed; return true; }
        if (name == "PAN" || name.StartsWith("PAN")) { result = ChannelType.Pan; return true; }
        if (name == "TILT" || name.StartsWith("TILT")) { result = ChannelType.Tilt; return true; }
        if (name == "CTO" || name.StartsWith("CTO")) { result = ChannelType.Cto; return true; }
        if (name == "CTB" || name.StartsWith("CTB")) { result = ChannelType.Ctb; return true; }
        if (name == "CTC" || name.StartsWith("CTC")) { result = ChannelType.Ctc; return true; }
        if (name == "CTP" || name.StartsWith("CTP")) { result = ChannelType.Ctp; return true; }
        if (name == "TINT" || name.StartsWith("TINT") || name.Contains("GREEN CORR")) { result = ChannelType.Tint; return true; }

        // This is a Contains test placed after the specific colour rules, so any remaining name
        // mentioning colour, such as "COLOR MACRO", becomes the colour wheel.
        if (name.Contains("COLOR") || name.Contains("COLOUR")) { result = ChannelType.ColorWheel; return true; }
        if (name == "GOBO" || name.StartsWith("GOBO")) { result = ChannelType.Gobo; return true; }
        if (name == "PRISM" || name.StartsWith("PRISM")) { result = ChannelType.Prism; return true; }
        if (name == "FOCUS" || name.StartsWith("FOCUS")) { result = ChannelType.Focus; return true; }
        if (name == "ZOOM" || name.StartsWith("ZOOM")) { result = ChannelType.Zoom; return true; }
        if (name == "IRIS" || name.StartsWith("IRIS")) { result = ChannelType.Iris; return true; }
        if (name == "FROST" || name.StartsWith("FROST")) { result = ChannelType.Frost; return true; }

        if (name == "CONTROL" || name == "MODE" || name == "RESET" || name == "LAMP") { result = ChannelType.Control; return true; }
        // This is a Contains test, so any name with SPEED that no earlier rule took ends here.
        // "PAN SPEED" has already gone to Pan.
        if (name == "SPEED" || name.Contains("SPEED")) { result = ChannelType.SpeedTime; return true; }
        if (name == "MACRO" || name.StartsWith("MACRO")) { result = ChannelType.Macro; return true; }

        return false;
    }

    /// <summary>
    /// Per-type name rules: colour components for RGB/CMY, rotation for GOBO/PRISM,
    /// beam parts for BEAM and the animation wheel for EFFECT.
    /// </summary>
    private static bool ResolveCompoundMatcher(string matcher, string name, out ChannelType resolved)
    {
        resolved = ChannelType.Unknown;
        if (string.IsNullOrEmpty(name))
            return false;

        // Only these five types have name rules. Any other type falls through to the type-only
        // lookup.
        switch (matcher)
        {
            case "RGB":
                // The token decoder runs first. A mixed or control-word name yields null and drops
                // to the abbreviation checks below.
                if (DecodeCompoundName(name, _rgbCompoundByName) is ChannelType rgb)
                {
                    resolved = rgb;
                    return true;
                }
                if (name == "W") { resolved = ChannelType.White; return true; }
                if (name == "A") { resolved = ChannelType.Amber; return true; }
                if (name.StartsWith("CTO")) { resolved = ChannelType.Cto; return true; }
                if (name.StartsWith("CTB")) { resolved = ChannelType.Ctb; return true; }
                if (name.StartsWith("CTC")) { resolved = ChannelType.Ctc; return true; }
                if (name.StartsWith("CTP")) { resolved = ChannelType.Ctp; return true; }
                if (name.StartsWith("TINT") || name.Contains("GREEN CORR")) { resolved = ChannelType.Tint; return true; }
                break;
            case "CMY":
                if (DecodeCompoundName(name, _cmyCompoundByName) is ChannelType cmy)
                {
                    resolved = cmy;
                    return true;
                }
                if (name == "C") { resolved = ChannelType.Cyan; return true; }
                if (name == "M") { resolved = ChannelType.Magenta; return true; }
                if (name == "Y") { resolved = ChannelType.Yellow; return true; }
                break;
            case "GOBO":
                if (IsRotationWord(name)) { resolved = ChannelType.GoboRotation; return true; }
                break;
            case "PRISM":
                if (IsRotationWord(name)) { resolved = ChannelType.PrismRotation; return true; }
                break;
            case "BEAM":
                // These are Contains tests in order, so a name with both words takes the earlier
                // rule. "ZOOM FOCUS" gives Focus, and "FROST IRIS" gives Iris.
                if (name.Contains("IRIS")) { resolved = ChannelType.Iris; return true; }
                if (name.Contains("FROST")) { resolved = ChannelType.Frost; return true; }
                // Within a BEAM-typed channel, a shutter name means a framing blade, not the
                // intensity shutter.
                if (name.Contains("BLADE") || name.Contains("SHUTTER"))
                {
                    resolved = ChannelType.Blade;
                    return true;
                }
                if (name.Contains("FOCUS")) { resolved = ChannelType.Focus; return true; }
                if (name.Contains("ZOOM")) { resolved = ChannelType.Zoom; return true; }
                break;
            case "EFFECT":
                if (name.Contains("ANIM")) { resolved = ChannelType.AnimationWheel; return true; }
                break;
        }

        return false;
    }

    /// <summary>
    /// Decodes a colour from a name's tokens. A leading primary wins outright; later primaries
    /// must all agree. "WARM WHITE" gives warm white, a qualifier such as "ROYAL" or "SKY" makes
    /// the following primary a tint (ignored), and different primaries or a control word give null.
    /// </summary>
    private static ChannelType? DecodeCompoundName(
        string name,
        IReadOnlyDictionary<string, ChannelType> primaries)
    {
        ChannelType? resolvedFrom = null;
        // A leading separator produces an empty first token, which is skipped. It does not count
        // as the leading token.
        string[] tokens = _nameSeparator.Split(name);
        bool leading = true;
        bool controlKeyword = false;
        string? priorQualifier = null;

        foreach (string token in tokens)
        {
            if (token.Length == 0)
                continue;

            string canonical = CanonicalColourToken(token, primaries);
            if (primaries.TryGetValue(canonical, out ChannelType resolved))
            {
                // Only the first non-empty token can win outright. "RED 2ND" gives Red without
                // examining the rest.
                if (leading)
                    return resolved;

                // Example: "WARM WHITE". WARM is not a primary, so it sets priorQualifier, and the
                // following WHITE becomes WarmWhite.
                if (resolved == ChannelType.White && priorQualifier == "WARM")
                    resolved = ChannelType.WarmWhite;
                else if (priorQualifier != null
                         && _colorWheelTintLead.Contains(priorQualifier)
                         && !(resolved == ChannelType.White && (priorQualifier == "COOL" || priorQualifier == "COLD")))
                {
                    // The qualified primary is dropped but becomes the prior token. "SKY BLUE"
                    // leaves resolvedFrom null and yields null. COOL or COLD before WHITE still
                    // counts as White.
                    priorQualifier = canonical;
                    continue; // qualified colour, e.g. "ROYAL MAGENTA"
                }

                if (resolvedFrom is ChannelType previous && previous != resolved)
                    return null; // different colours joined by separators, e.g. "CYAN / MAGENTA"

                resolvedFrom = resolved;
            }
            else if (_controlLeadWords.Contains(canonical))
                controlKeyword = true;

            leading = false;
            priorQualifier = canonical;
        }

        // A control word anywhere voids the colour. "MACRO RED" gives null even though RED was
        // seen.
        return controlKeyword ? null : resolvedFrom;
    }

    /// <summary>
    /// Strips a terminal "FINE" from one token when what remains is a known primary.
    /// </summary>
    private static string CanonicalColourToken(
        string token,
        IReadOnlyDictionary<string, ChannelType> primaries)
    {
        // The length must exceed 4 so a bare "FINE" token is kept. "REDFINE" becomes "RED", while
        // "REFINE" stays as it is because "RE" is not a primary.
        if (token.Length > 4 && token.EndsWith("FINE", StringComparison.Ordinal) && primaries.ContainsKey(token[..^4]))
            token = token[..^4];
        return token;
    }

    /// <summary>
    /// Rotation-typed channels: the channel name says which mechanism turns.
    /// </summary>
    private static bool ResolveNameMotionRanges(
        string normalizedType,
        string name,
        out ChannelType resolved)
    {
        switch (normalizedType)
        {
            case "GOBO ROTATION":
                // GOBO ROTATION always returns true, so the later tiers never see this type. When
                // the name names no mechanism, the result is GoboRotation.
                resolved = NameLedRotationRoot(name).GetValueOrDefault(ChannelType.GoboRotation);
                return true;
            case "FRAMING ROTATION":
                resolved = ChannelType.BladeRotation;
                return true;
            // A bare ROTATION type is claimed only when the name names a mechanism. Otherwise
            // resolution continues to the compound tiers.
            case "ROTATION":
                if (NameLedRotationRoot(name) is ChannelType root)
                {
                    resolved = root;
                    return true;
                }
                break;
        }

        resolved = ChannelType.Unknown;
        return false;
    }

    /// <summary>
    /// The rotating mechanism a channel name refers to, or null when it names none.
    /// </summary>
    private static ChannelType? NameLedRotationRoot(string lead)
    {
        // The order sets precedence: "PRISM GOBO" gives PrismRotation, and GOBO is the last
        // resort.
        if (lead.Contains("PRISM")) return ChannelType.PrismRotation;
        if (lead.Contains("ANIM")) return ChannelType.AnimationWheelRotation;
        if (lead.Contains("FRAME") || lead.Contains("BLADE") || lead.Contains("BARNDOOR") || lead.Contains("BDOOR")) return ChannelType.BladeRotation;
        if (lead.Contains("GOBO")) return ChannelType.GoboRotation;
        return null;
    }

    /// <summary>True when every non-empty "/"- or "&amp;"-separated part of the name names turning.</summary>
    private static bool IsRotationWord(string name)
    {
        // This tracks whether any part was seen, so a name made only of separators returns false
        // rather than vacuously true.
        bool sawRotationToken = false;
        foreach (string token in _compoundNameSeparator.Split(name))
        {
            string trimmed = token.Trim();
            if (trimmed.Length == 0)
                continue;

            if (!RotationWords.NamesTurning(token))
                return false;

            sawRotationToken = true;
        }

        return sawRotationToken;
    }

    private static void WarnUnrecognised(string? typeName, string? channelName)
    {
    }

    private const string FineQualifier = " FINE";
    private static readonly Regex TrailingDigits = new(@"\s*\d+$");
}
