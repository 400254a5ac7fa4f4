/*
 * Decides which faders count as iris channels and maps a 0–1 position onto the DMX ranges their
 * presets define. GetIrisType classifies a fader, and GetModeRanges collects and sorts the preset
 * ranges for a category, falling back to the full 0–255 span. CalculateDmxPercent lays those
 * ranges end to end so the main class can turn one fader position into a DMX value for each
 * fixture.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed partial class IrisAttributeViewModel
{        
    private static bool IsIrisFunction(IFaderViewModel? fader)
        => GetIrisType(fader) == ChannelType.Iris;

    /// <summary>
    /// Checks three sources in order and stops at the first match: the configured channel type, the
    /// metadata channel type, then the fader name parsed by ChannelTypeParser. A null fader falls
    /// through all three and yields Unknown.
    /// </summary>
    private static ChannelType GetIrisType(IFaderViewModel? fader)
    {
        if (fader?.Settings?.ChannelType == ChannelType.Iris)
            return ChannelType.Iris;

        if (fader?.Settings?.Metadata?.ChannelType == ChannelType.Iris)
            return ChannelType.Iris;

        var channelName = fader?.Settings?.Name;
        if (!string.IsNullOrEmpty(channelName) &&
            ChannelTypeParser.Parse(null, channelName) == ChannelType.Iris)
        {
            return ChannelType.Iris;
        }

        return ChannelType.Unknown;
    }

    /// <summary>
    /// Liefert den Iris-Kanal eines Fixtures (ohne 16-Bit-Fine-Kanal).
    /// </summary>
    private IFaderViewModel? GetFunctionFader(FixturePresenter fixture) =>
        fixture.Faders.FirstOrDefault(f => IsIrisFunction(f) && !(f.Settings?.Metadata?.Is16BitFine ?? false));

    /// <summary>
    /// False when the fader has no settings, metadata or presets.
    /// </summary>
    private static bool HasModeAvailable(IFaderViewModel fader, ChannelFunctionCategory category) =>
        fader.Settings?.Metadata?.Presets?.Any(p => p.Category == category) ?? false;

    private static List<(int Min, int Max)> GetIrisRanges(IFaderViewModel fader) =>
        GetModeRanges(fader, null);

    /// <summary>
    /// A null or Unknown category selects the Iris presets, and any other category selects its own
    /// presets. Ranges come back sorted by MinValue. When presets are missing or none match, a
    /// single full range (0, 255) is returned.
    /// </summary>
    private static List<(int Min, int Max)> GetModeRanges(
        IFaderViewModel fader,
        ChannelFunctionCategory? modeCategory)
    {
        var presets = fader.Settings?.Metadata?.Presets;
        if (presets == null)
            return new List<(int, int)> { (0, 255) };

        var matchingPresets = !modeCategory.HasValue || modeCategory.Value == ChannelFunctionCategory.Unknown
            ? presets.Where(p => p.Category == ChannelFunctionCategory.Iris)
            : presets.Where(p => p.Category == modeCategory.Value);

        var modeRanges = matchingPresets
            .OrderBy(p => p.MinValue)
            .Select(p => ((int)p.MinValue, (int)p.MaxValue))
            .ToList();

        if (modeRanges.Count == 0)
        {
            // Kein Preset — Fallback auf volle Range
            return [(0, 255)];
        }

        return modeRanges;
    }

    /// <summary>
    /// Maps a 0–1 position onto the preset ranges as if they were laid end to end, skipping the
    /// gaps between them. A single range is linear, so 0.5 over (0, 255) gives 127.5.
    /// </summary>
    private static double CalculateDmxPercent(
        double percent,
        IFaderViewModel fader,
        ChannelFunctionCategory? selectedMode = null)
    {
        var ranges = GetModeRanges(fader, selectedMode);

        if (ranges.Count == 0) return 0;

        // Einzelne Range - lineare Interpolation
        if (ranges.Count == 1)
        {
            var (min, max) = ranges[0];
            return min + percent * (max - min);
        }

        // Mehrere Ranges - Position über Gesamtrange berechnen
        var totalRange = ranges.Sum(r => r.Max - r.Min);
        // If every range has Min equal to Max the total is zero, and the first range's minimum is
        // used.
        if (totalRange == 0)
            return ranges[0].Min;

        // Example with ranges (0, 50) and (100, 150) and percent 0.75: the total is 100 and the
        // global position is 75. The first range ends at 50, so the second range is used with a
        // local offset of 25, giving 125. A position exactly on a boundary stays in the earlier
        // range.
        var globalPosition = percent * totalRange;

        double accumulatedRange = 0;
        foreach (var (min, max) in ranges)
        {
            var rangeSize = max - min;

            // Prüfen, ob wir zu dieser Teilbereich gehören
            if (accumulatedRange + rangeSize >= globalPosition)
            {
                var localPosition = globalPosition - accumulatedRange;
                return min + localPosition;
            }

            accumulatedRange += rangeSize;
        }

        // Maximum der letzten Range
        var (_, lastMax) = ranges[^1];
        return lastMax;
    }
}
