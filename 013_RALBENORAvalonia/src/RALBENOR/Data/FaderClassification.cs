using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data;

/// <summary>
/// Classifies all DMX faders in the show into <see cref="ChannelType"/> buckets so that
/// group macros and panel-wide operations can target the matching faders of each fixture.
///
/// Classification uses ResolveChannelType which checks, in order of priority:
///   1. <c>DmxChannelConfigViewModel.ChannelType</c>
///   2. <c>DmxChannelConfigViewModel.Metadata.ChannelType</c> — ChannelDef metadata
///   3. <c>DmxChannelConfigViewModel.Name</c> — parsed via <see cref="ChannelTypeParser"/>
///   4. <c>IFaderViewModel.MappingName</c> — parsed via <see cref="ChannelTypeParser"/>
///
/// Unclassified faders (bucket == <see cref="ChannelType.Unknown"/>) are excluded from
/// targeted slices.
/// </summary>
public sealed class FaderClassification
{
    /// <summary>
    /// Only buckets holding at least one fader get a key, which is why HasType can rely on
    /// ContainsKey.
    /// </summary>
    private readonly Dictionary<ChannelType, List<FaderSlice>> _slices;

    private FaderClassification(Dictionary<ChannelType, List<FaderSlice>> slices) =>
        _slices = slices;

    /// <summary>
    /// Returns <see langword="true"/> if at least one fixture has a fader in this bucket.
    /// </summary>
    public bool HasType(ChannelType type) => _slices.ContainsKey(type);

    /// <summary>
    /// Returns the list of (fixture, faders) slices for the given channel type.
    /// Fine variants are folded into the bucket of their coarse channel.
    /// Returns an empty list when no fixtures have this bucket.
    /// </summary>
    public IReadOnlyList<FaderSlice> GetSlices(ChannelType type) =>
        _slices.TryGetValue(type, out var list) ? list : Array.Empty<FaderSlice>();

    /// <summary>
    /// Builds a classification from all fixture presenters in the current context.
    /// O(fixtures × faders-per-fixture).
    /// </summary>
    public static FaderClassification Build(IReadOnlyList<FixturePresenter> fixtures)
    {
        var bucketsMap = new Dictionary<ChannelType, List<FaderSlice>>();

        foreach (var fixture in fixtures)
        {
            var grouped = new Dictionary<ChannelType, List<IFaderViewModel>>();
            foreach (var fader in fixture.Faders)
            {
                var type = ResolveChannelType(fader);
                if (type == ChannelType.Unknown) continue;

                // Fold fine variants into the bucket of their coarse channel.
                var baseType = type.CoarseVariant();
                // Types with no coarse variant, which CoarseVariant reports as Unknown, keep their
                // own type as the bucket key.
                var canonical = baseType == ChannelType.Unknown ? type : baseType;
                if (!grouped.TryGetValue(canonical, out var list))
                    grouped[canonical] = list = new List<IFaderViewModel>();
                list.Add(fader);
            }

            // Each fixture contributes at most one slice per bucket, so a bucket's slices line up
            // one to one with the fixtures that have that type.
            foreach (var (type, faders) in grouped)
            {
                if (!bucketsMap.TryGetValue(type, out var list))
                    bucketsMap[type] = list = new List<FaderSlice>();
                list.Add(new FaderSlice(fixture, faders));
            }
        }

        return new FaderClassification(bucketsMap);
    }

    /// <summary>
    /// Resolves a fader to its <see cref="ChannelType"/> using a priority-ordered chain.
    /// See class-level remarks for the full priority order.
    /// </summary>
    public static ChannelType ResolveChannelType(IFaderViewModel fader)
    {
        var settings = fader?.Settings;
        if (settings is null) return ChannelType.Unknown;

        // 1. Already-resolved ChannelType on the settings.
        //    Skip generic types — these should be refined by name parsing.
        var t = settings.ChannelType;
        // Generic placeholder types fall through so the name steps below can find a more specific
        // type. If neither name parses, the result is Unknown, not the placeholder.
        if (t != ChannelType.Unknown && !IsGenericType(t))
            return t;

        // 2. ChannelType from ChannelDef metadata
        t = settings.Metadata?.ChannelType ?? ChannelType.Unknown;
        if (t != ChannelType.Unknown && !IsGenericType(t))
            return t;

        // 3. Channel name (e.g. "RED FINE", "TILT COARSE", "COLOR1")
        var name = settings.Name;
        if (!string.IsNullOrEmpty(name))
        {
            t = ChannelTypeParser.Parse(null, name);
            if (t != ChannelType.Unknown) return t;
        }

        // 4. Mapping name
        var mappingName = fader?.MappingName;
        // Parsing the mapping name is skipped when it matches the channel name, since step 3
        // already got Unknown from that same string.
        if (!string.IsNullOrEmpty(mappingName) && mappingName != name)
        {
            t = ChannelTypeParser.Parse(null, mappingName);
            if (t != ChannelType.Unknown) return t;
        }

        return ChannelType.Unknown;
    }

    /// <summary>
    /// Generic placeholder channel types that carry no per-component semantics;
    /// they are skipped so the name-based steps can refine them.
    /// </summary>
    private static bool IsGenericType(ChannelType type) => type is
        ChannelType.Color1 or ChannelType.Position1 or ChannelType.Optics1;

    // ── Pixel-based operations ────────────────────────────────────────────────

    /// <summary>
    /// Counts the number of pixels in a fixture by dividing the number of coarse color faders
    /// by the number of distinct color types (e.g., two sets of RED/GREEN/BLUE = 2 pixels).
    /// </summary>
    public static int CountPixels(FixturePresenter fixture)
    {
        var colorTypes = new HashSet<ChannelType>();
        int totalColorFaders = 0;

        foreach (var fader in fixture.Faders)
        {
            var type = ResolveChannelType(fader);
            if (type == ChannelType.Unknown) continue;

            var baseType = type.CoarseVariant();
            var canonical = baseType == ChannelType.Unknown ? type : baseType;

            // Only coarse faders count toward the total, so a RED plus RED FINE pair counts as one
            // fader and does not double the pixel count.
            if (canonical.IsColorChannel() && !type.IsFineVariant())
            {
                totalColorFaders++;
                colorTypes.Add(canonical);
            }
        }

        // Integer division drops a partial pixel: 7 coarse colour faders over 3 colour types gives
        // 2. A fixture with no coarse colour faders reports 0 pixels.
        return colorTypes.Count > 0 ? totalColorFaders / colorTypes.Count : 0;
    }

    /// <summary>
    /// Gets all faders physically belonging to the specified pixel ordinal in a fixture.
    /// Includes non-color faders (every pixel shares Master, Dimmer, Pan, Tilt, Gobo, Zoom)
    /// and any color faders where (colorOrdinal - 1) / colorTypesCount == pixelOrdinal.
    /// </summary>
    public static IReadOnlyList<IFaderViewModel> GetFadersForPixel(FixturePresenter fixture, int pixelOrdinal)
    {
        var colorTypes = new HashSet<ChannelType>();
        var fineFaders = new List<IFaderViewModel>();
        var selectedFaders = new List<IFaderViewModel>();

        foreach (var fader in fixture.Faders)
        {
            var type = ResolveChannelType(fader);
            if (type == ChannelType.Unknown)
            {
                // Faders that cannot be classified are returned for every pixel, the same as
                // shared non-colour faders.
                selectedFaders.Add(fader);
                continue;
            }

            var baseType = type.CoarseVariant();
            var canonical = baseType == ChannelType.Unknown ? type : baseType;

            if (!canonical.IsColorChannel())
            {
                selectedFaders.Add(fader);
                continue;
            }

            if (type.IsFineVariant())
            {
                fineFaders.Add(fader);
            }
            else
            {
                fineFaders.Add(fader);
                colorTypes.Add(canonical);
            }
        }

        int n = colorTypes.Count;
        if (n == 0)
        {
            // With no coarse colour faders, pixel matching is not possible, so only the shared and
            // unclassified faders are returned, for any ordinal, including out-of-range ones.
            return selectedFaders;
        }

        var result = new List<IFaderViewModel>(selectedFaders);
        int nonFineIndex = 0;
        // Coarse and fine colour faders are kept in one list in fixture order, so each fine fader
        // stays right after its coarse partner and the running count can assign it.
        foreach (var fader in fineFaders)
        {
            var type = ResolveChannelType(fader);
            if (!type.IsFineVariant())
            {
                nonFineIndex++;
            }

            // Counter is 1-based once the first coarse colour fader is seen, so with n = 3 coarse
            // faders 1–3 map to pixel 0 and 4–6 to pixel 1. A fine fader keeps the current counter
            // and so joins the pixel of the coarse fader just before it; a fine fader ahead of any
            // coarse one gives (0 - 1) / n, which integer division rounds to 0, so it lands in
            // pixel 0.
            if ((nonFineIndex - 1) / n == pixelOrdinal)
            {
                result.Add(fader);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a classification of faders for a set of pixel ordinals across fixtures.
    /// </summary>
    public static FaderClassification BuildForPixels(IReadOnlyList<FixturePresenter> fixtures, HashSet<int> selectedOrdinals)
    {
        var bucketsMap = new Dictionary<ChannelType, List<FaderSlice>>();

        foreach (var fixture in fixtures)
        {
            // Reference equality dedups faders that several chosen ordinals return, such as the
            // shared non-colour faders, without depending on how fader view models implement
            // equality. The list keeps the first-seen order, which the set alone would not.
            var selectedFadersSet = new HashSet<IFaderViewModel>(ReferenceEqualityComparer.Instance);
            var selectedFadersList = new List<IFaderViewModel>();
            foreach (int ordinal in selectedOrdinals)
            {
                foreach (var fader in GetFadersForPixel(fixture, ordinal))
                {
                    if (selectedFadersSet.Add(fader))
                    {
                        selectedFadersList.Add(fader);
                    }
                }
            }

            var grouped = new Dictionary<ChannelType, List<IFaderViewModel>>();
            foreach (var fader in selectedFadersList)
            {
                var type = ResolveChannelType(fader);
                // Unclassified faders may be selected as shared faders but have no bucket, so
                // targeted slices leave them out.
                if (type == ChannelType.Unknown) continue;

                // Fold fine variants into the bucket of their coarse channel.
                var baseType = type.CoarseVariant();
                var canonical = baseType == ChannelType.Unknown ? type : baseType;
                if (!grouped.TryGetValue(canonical, out var list))
                    grouped[canonical] = list = new List<IFaderViewModel>();
                list.Add(fader);
            }

            foreach (var (type, faders) in grouped)
            {
                if (!bucketsMap.TryGetValue(type, out var list))
                    bucketsMap[type] = list = new List<FaderSlice>();
                list.Add(new FaderSlice(fixture, faders));
            }
        }

        return new FaderClassification(bucketsMap);
    }
}
