using System.Text.RegularExpressions;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;

namespace RALBENOR.Rendering.Stage.Profiles;

/// <summary>
/// Decides what a fixture is. A pan/tilt chassis is a moving head, told apart by its
/// channels and its library beam angle. Otherwise the library's own words and body
/// dimensions decide, and after them the profile's cell and colour-group shape.
/// </summary>
public static class FixtureKindClassifier
{
    /// <summary>A library beam angle under this many degrees reads as a beam head.</summary>
    public const float BeamHeadMaxDegrees = 6;

    public static FixtureKind Classify(FixtureProfile profile, IReadOnlyList<ChannelType> channelTypes, string? libraryName) =>
        Classify(profile, channelTypes, new FixtureLibraryFacts(Name: libraryName));

    /// <summary>
    /// How many LEDs a <see cref="FixtureKind.Strip"/> lays down per metre. A strip's
    /// default length is its LED count divided by this (see <see cref="DefaultLengthOf"/>).
    /// </summary>
    public const float StripLedsPerMetre = 60;

    /// <summary>
    /// The length, in metres, that a bar or tube housing defaults to
    /// (see <see cref="DefaultLengthOf"/>).
    /// </summary>
    public const float BarAndTubeLength = 1;

    /// <summary>A bar's housing is at least this many times longer than its width…</summary>
    public const float TubeMinLengthToWidth = 10;

    /// <summary>…and its width is at most this many times its depth.</summary>
    public const float TubeMaxCrossSectionAspect = 2;

    /// <summary>The fewest LEDs a mapping needs to be read as a strip.</summary>
    public const int StripMinLeds = 30;

    private static readonly Regex FresnelPattern = new("fresnel", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex EdgePattern = new("edge", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex FlagshipPattern = new("flagship", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ClampPattern = new("Rigging/Truss clamp|Yoke clamp|Rigging clamp|Two Stroke grip|Pole pocket", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Places a fixture on the kind ladder from its pan/tilt, its channel shape and
    /// what its library says about it.
    /// </summary>
    public static FixtureKind Classify(FixtureProfile profile, IReadOnlyList<ChannelType> channelTypes, FixtureLibraryFacts library)
    {
        // Order matters. Pan plus tilt wins outright, and after that each library-word test
        // returns on its first hit, so a name holding both "bar" and "blinder" classifies as
        // AreaBar.
        ArgumentNullException.ThrowIfNull(library);
        // A pan/tilt chassis is a moving head.
        if (profile.Pan is not null && profile.Tilt is not null)
            return IsBeamHead(profile, channelTypes)
                ? FixtureKind.Beam
                : channelTypes.Any(t => t is ChannelType.Prism or ChannelType.GoboIndex or ChannelType.Cue)
                    ? FixtureKind.Spot
                    : FixtureKind.Wash;

        // A library that says what kind it is decides before the channel shape does.
        if (library.IsMappingStrip)
            return FixtureKind.Strip;
        // A scroller is tested before the bar shape, so a "Scroller bar" becomes ScrollerBar, not
        // AreaBar.
        if (IsScrollerBar(library))
            return FixtureKind.ScrollerBar;
        // Striplite words are checked before "bar", so a strip light whose text also contains
        // "bar" still becomes a Striplite.
        if (IsStripLightShape(library))
            return FixtureKind.Striplite;
        if (IsBarShape(library))
            return FixtureKind.AreaBar;
        if (IsBlinderShape(library))
            return FixtureKind.Blinder;
        if (IsSoftShape(library))
            return FixtureKind.Fresnel;
        if (IsHorizontalBarShape(library))
            return FixtureKind.Batten;
        // Only when no library words decide: four or more cells with no dimmer read as a strip.
        if (profile.Dimmer is null && profile.Cells.Length >= 4)
            return FixtureKind.Strip;
        if (profile.RgbGroupCount >= 2)
            return FixtureKind.Cyc;
        // No RGB group at all falls through to Flood.
        return profile.RgbGroupCount == 1 ? FixtureKind.Par : FixtureKind.Flood;
    }

    // A bar is named as one, or its library body is a long, narrow housing.
    private static bool IsBarShape(FixtureLibraryFacts a) =>
        NamesBar(a.Name) || NamesBar(a.LongName) || NamesBar(a.Description) ||
        a.Body is { } b && BarDimensionsSay(b.Length, b.Width, b.Height);

    // A library that names it a scroller keeps that name, in its own words or in its channel names.
    private static bool IsScrollerBar(FixtureLibraryFacts a)
    {
        foreach (var term in ScrollerNames)
        {
            // Each match is a plain substring test ignoring case, not a whole-word test, so "bar"
            // also hits words such as "barrel".
            if (ContainsWord(a.Name, term) || ContainsWord(a.LongName, term) || ContainsWord(a.Description, term))
                return true;
            foreach (var name in a.ChannelNames ?? [])
                if (ContainsWord(name, term))
                    return true;
        }
        return false;
    }

    private static bool NamesBar(string? text) =>
        ContainsWord(text, "bar");

    // A long housing whose width is close to its depth.
    private static bool BarDimensionsSay(float x, float y, float z)
    {
        // The dimensions are sorted so that axis order does not matter: the smallest is taken as
        // depth and the largest as length.
        Span<float> e = [x, y, z];
        e.Sort();
        var depth = e[0];
        var width = e[1];
        var length = e[2];
        // A zero or negative smallest dimension, or an infinite length, is rejected. For example,
        // 1 x 0.08 x 0.05 passes, since 1 >= 0.8 and 0.08 <= 0.1.
        return depth > 0 && float.IsFinite(length) && length >= TubeMinLengthToWidth * width && width <= TubeMaxCrossSectionAspect * depth;
    }

    private static readonly string[] BatonNames = ["batten", "baton"];

    private static readonly string[] ScrollerNames = ["Scroller"];

    private static readonly string[] StriplightNames = ["striplite", "strip light", "strip-light"];

    private static bool IsStripLightShape(FixtureLibraryFacts a) =>
        ContainsAny(StriplightNames, a.Name, a.LongName, a.Description);

    private static bool IsBlinderShape(FixtureLibraryFacts a) =>
        ContainsWord(a.Name, "Blinder") || ContainsWord(a.LongName, "Blinder") || ContainsWord(a.Description, "Blinder");

    private static bool IsHorizontalBarShape(FixtureLibraryFacts a) =>
        ContainsAny(BatonNames, a.Name, a.LongName, a.Description);

    private static bool IsSoftShape(FixtureLibraryFacts a) =>
        NamesSoft(a.Name) || NamesSoft(a.LongName) || NamesSoft(a.Description);

    private static bool NamesSoft(string? text)
    {
        if (text is null)
            return false;
        // Any "fresnel" counts as soft, with no exclusions, unlike "edge" below.
        if (FresnelPattern.IsMatch(text))
            return true;
        // "edge" only counts as a kind when it is not part of a flagship name or a clamp
        return EdgePattern.IsMatch(text) && !FlagshipPattern.IsMatch(text) && !ClampPattern.IsMatch(text);
    }

    private static bool ContainsAny(string[] terms, string? a, string? b, string? c) =>
        terms.Any(term => ContainsWord(a, term) || ContainsWord(b, term) || ContainsWord(c, term));

    private static bool ContainsWord(string? text, string keyword) =>
        text is not null && text.Contains(keyword, StringComparison.OrdinalIgnoreCase);

    // A beam head has a library beam angle under BeamHeadMaxDegrees. Without one, it has a
    // gobo and nothing that widens the beam. Framing blades rule it out at once.
    private static bool IsBeamHead(FixtureProfile profile, IReadOnlyList<ChannelType> channelTypes)
    {
        var hasGobo = false;
        var widens = false;
        foreach (var type in channelTypes)
        {
            // Blades rule out a beam head even when the library angle is narrow, because this
            // return comes before the angle check.
            if (type is ChannelType.Blade or ChannelType.BladeRotation)
                return false;
            hasGobo |= type == ChannelType.GoboIndex;
            widens |= type is ChannelType.Zoom or ChannelType.Frost or ChannelType.Diffusion;
        }
        // Only an in-band, non-default library angle decides. Outside 0.5..159 the channel
        // heuristic applies instead.
        if (profile.LibraryBeam is { IsGdtfDefault: false, BeamAngleDegrees: { } degrees } && degrees >= 0.5f && degrees <= 159)
            return degrees < BeamHeadMaxDegrees;
        return hasGobo && !widens;
    }

    /// <summary>Whether a fixture kind hangs from a bracket.</summary>
    public static bool HasBracket(FixtureKind kind) =>
        kind is FixtureKind.Par or FixtureKind.Cyc or FixtureKind.AreaBar or FixtureKind.Blinder
            or FixtureKind.Batten or FixtureKind.Fresnel or FixtureKind.Striplite;

    /// <summary>
    /// The housing length, in metres, that a fixture kind defaults to. A strip takes
    /// its LED count over <see cref="StripLedsPerMetre"/>. Returns null for kinds
    /// that have no length.
    /// </summary>
    public static float? DefaultLengthOf(FixtureKind kind, int leds) => kind switch
    {
        FixtureKind.Cyc or FixtureKind.AreaBar => BarAndTubeLength,
        FixtureKind.Strip => Math.Max(leds, 1) / StripLedsPerMetre,
        _ => null
    };

    public static bool IsMovingHead(FixtureKind kind) =>
        kind is FixtureKind.Spot or FixtureKind.Wash or FixtureKind.Beam;

    /// <summary>The beam character a fixture kind has when its library says nothing.</summary>
    public static BeamCharacter CharacterOf(FixtureKind kind) => kind switch
    {
        FixtureKind.Spot or FixtureKind.Beam or FixtureKind.Profile => BeamCharacter.Cone,
        FixtureKind.Wash or FixtureKind.Fresnel or FixtureKind.Flood or FixtureKind.Blinder => BeamCharacter.Soft,
        _ => BeamCharacter.Hard
    };
}
