using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Fixtures.Wheels;

/// <summary>
/// Computes a directional speed segment in DMX space from preset ranges.
/// </summary>
public static class DirectionalSpeedRange
{
    private const int DefaultMin = 128;
    private const int DefaultMax = 255;

    /// <summary>
    /// Gets the directional speed range for CW or CCW.
    /// </summary>
    /// <param name="presets">The presets.</param>
    /// <param name="speedCategories">The speed categories.</param>
    /// <param name="isCw">Whether the movement is clockwise.</param>
    /// <returns>The directional speed range.</returns>
    public static (int Min, int Max) GetDirectionalRange(
        IReadOnlyList<ChannelPreset> presets,
        IReadOnlyList<ChannelFunctionCategory> speedCategories,
        bool isCw)
    {
        var range = GetDirectionalSpeedRange(presets, speedCategories, isCw);
        return (range.Min, range.Max);
    }

    /// <summary>
    /// Computes the directional <see cref="SpeedRange"/> for a clockwise or counter-clockwise wheel.
    /// </summary>
    /// <param name="presets">The channel presets to evaluate.</param>
    /// <param name="speedCategories">Speed-related categories that may contain directional ranges.</param>
    /// <param name="isCw">Whether to compute the clockwise segment; otherwise counter-clockwise.</param>
    /// <remarks>
    /// <para>
    /// When no preset carries a non-zero physical range, the selection uses (1) named CW/CCW presets,
    /// (2) presets split around a stop preset, (3) all matching presets.
    /// </para>
    /// <para>
    /// Otherwise presets with a negative physical range form the clockwise segment and presets with a
    /// positive physical range the counter-clockwise segment, falling back to all non-stop ranges.
    /// </para>
    /// </remarks>
    public static SpeedRange GetDirectionalSpeedRange(
        IReadOnlyList<ChannelPreset> presets,
        IReadOnlyList<ChannelFunctionCategory> speedCategories,
        bool isCw)
    {
        // Only presets in the given speed categories take part; an empty category list therefore
        // yields the default range.
        var matching = presets
            .Where(preset => speedCategories.Contains(preset.Category))
            .ToList();

        // With no speed presets at all, the upper half of the DMX range (128 to 255) is assumed,
        // with speed rising as the value rises.
        if (matching.Count == 0)
        {
            return new(DefaultMin, DefaultMax, false);
        }

        // A preset whose physical range is 0 to 0 counts as a stop and does not switch to the
        // sign-based path; only a non-zero end does.
        var hasPhysicalRange = matching.Any(HasNonZeroPhysicalRange);

        if (!hasPhysicalRange)
        {
            var cwPresets = matching.Where(preset => IsClockwiseName(preset) && !IsStopName(preset)).ToList();
            var ccwPresets = matching.Where(preset => IsCounterClockwiseName(preset) && !IsStopName(preset)).ToList();

            // Named presets win only when the requested direction has some; otherwise selection
            // falls through to the stop split, even if the other direction was named.
            if (cwPresets.Count > 0 || ccwPresets.Count > 0)
            {
                var selected = isCw ? cwPresets : ccwPresets;
                if (selected.Count > 0)
                {
                    return new(
                        selected.Min(preset => (int)preset.MinValue),
                        selected.Max(preset => (int)preset.MaxValue),
                        IsFastToSlow(selected));
                }
            }

            // The split checks every preset in the list, not just the matching ones, for stop
            // markers, so a stop in another category can still divide the speed range.
            var nonStop = matching.Where(preset => !IsStopName(preset)).ToList();
            if (TryGetStopSplitSegments(presets, nonStop, out var cwSegment, out var ccwSegment))
            {
                var segment = isCw ? cwSegment : ccwSegment;
                return new(
                    segment.Min(preset => (int)preset.MinValue),
                    segment.Max(preset => (int)preset.MaxValue),
                    IsFastToSlow(segment));
            }

            // The range spans stop presets as well, but the direction of speed change ignores
            // them.
            return new(
                matching.Min(preset => (int)preset.MinValue),
                matching.Max(preset => (int)preset.MaxValue),
                IsFastToSlow(matching.Where(preset => !IsStopName(preset)).ToList()));
        }

        // A preset whose physical range crosses zero, such as -10 to 10, counts as both negative
        // and positive, so it joins either segment.
        var directional = matching
            .Where(preset => preset.PhysicalFrom.HasValue && preset.PhysicalTo.HasValue)
            .Where(preset => !IsZeroPhysicalRange(preset))
            .Where(preset => isCw ? IsNegative(preset) : IsPositive(preset))
            .ToList();

        if (directional.Count == 0)
        {
            // When no preset has the requested sign, every non-stop preset is used, so both
            // directions get the same range.
            var moving = matching
                .Where(preset => !IsZeroPhysicalRange(preset))
                .ToList();

            if (moving.Count == 0)
            {
                return new(DefaultMin, DefaultMax, false);
            }

            return new(
                moving.Min(preset => (int)preset.MinValue),
                moving.Max(preset => (int)preset.MaxValue),
                IsFastToSlow(moving));
        }

        return new(
            directional.Min(preset => (int)preset.MinValue),
            directional.Max(preset => (int)preset.MaxValue),
            IsFastToSlow(directional));
    }

    private static bool HasNonZeroPhysicalRange(ChannelPreset preset)
    {
        return preset.PhysicalFrom.HasValue
            && preset.PhysicalTo.HasValue
            && (preset.PhysicalFrom.Value != 0f || preset.PhysicalTo.Value != 0f);
    }

    private static bool IsFastToSlow(List<ChannelPreset> presets)
    {
        var first = presets.MinBy(preset => preset.MinValue);
        if (first == null)
        {
            return false;
        }

        var name = first.Name;
        // Name prefixes take priority over physical values; a leading "F >" means fast at the low
        // DMX end.
        if (name.StartsWith("F >", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("F>", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.Contains("Fast", StringComparison.OrdinalIgnoreCase)
            && name.Contains("Slow", StringComparison.OrdinalIgnoreCase)
            && name.IndexOf("Fast", StringComparison.OrdinalIgnoreCase)
                < name.IndexOf("Slow", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (name.StartsWith("S >", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("S>", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Compares speed magnitudes at the two DMX ends; for example, a PhysicalFrom of -5 on the
        // lowest preset against a PhysicalTo of -1 on the highest gives 5 > 1, so the result is
        // fast to slow.
        var last = presets.MaxBy(preset => preset.MaxValue);
        if (last == null)
        {
            return false;
        }

        var startSpeed = Math.Abs(first.PhysicalFrom ?? 0);
        var endSpeed = Math.Abs(last.PhysicalTo ?? 0);
        // The 0.001 margin keeps equal end speeds from counting as fast to slow.
        return startSpeed > endSpeed + 0.001f;
    }

    /// <summary>
    /// Gets the stop position's DMX value, taken from the first preset whose physical range is zero.
    /// </summary>
    /// <param name="presets">The channel presets to evaluate.</param>
    /// <param name="speedCategories">Speed-related categories that may contain stop presets.</param>
    /// <returns>The DMX midpoint of the stop preset, or <see langword="null"/> when none is found.</returns>
    public static byte? GetStopValue(
        IReadOnlyList<ChannelPreset> presets,
        IReadOnlyList<ChannelFunctionCategory> speedCategories)
    {
        // Presets are checked in list order, so with several zero-range presets the first one in
        // the list decides the stop value.
        var stop = presets
            .Where(preset => speedCategories.Contains(preset.Category))
            .FirstOrDefault(IsZeroPhysicalRange);

        return stop?.MidpointValue;
    }

    private static bool IsZeroPhysicalRange(ChannelPreset preset)
    {
        return preset.PhysicalFrom.HasValue
            && preset.PhysicalTo.HasValue
            && Math.Abs(preset.PhysicalFrom.Value) < 0.001f
            && Math.Abs(preset.PhysicalTo.Value) < 0.001f;
    }

    private static bool IsNegative(ChannelPreset preset)
    {
        // Callers must have already checked that both physical values are present; otherwise
        // .Value throws.
        return preset.PhysicalFrom!.Value < -0.001f || preset.PhysicalTo!.Value < -0.001f;
    }

    private static bool IsPositive(ChannelPreset preset)
    {
        return preset.PhysicalFrom!.Value > 0.001f || preset.PhysicalTo!.Value > 0.001f;
    }

    private static bool IsClockwiseName(ChannelPreset preset)
    {
        // "CCW" contains "CW", so it has to be excluded here for clockwise to be told apart.
        return preset.Name.Contains("CW", StringComparison.OrdinalIgnoreCase)
            && !preset.Name.Contains("CCW", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCounterClockwiseName(ChannelPreset preset)
    {
        return preset.Name.Contains("CCW", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsStopName(ChannelPreset preset)
    {
        return preset.Name.StartsWith("Stop", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetStopSplitSegments(
        IReadOnlyList<ChannelPreset> presets,
        List<ChannelPreset> candidates,
        out List<ChannelPreset> below,
        out List<ChannelPreset> above)
    {
        foreach (var stop in presets
            .Where(IsStopPreset)
            .OrderBy(preset => preset.MinValue))
        {
            // Strict comparisons keep presets that overlap the stop out of both sides, which fails
            // the count check below.
            below = candidates.Where(preset => preset.MaxValue < stop.MinValue).ToList();
            above = candidates.Where(preset => preset.MinValue > stop.MaxValue).ToList();

            // A split counts only if both sides have presets and every candidate lies fully on one
            // side; otherwise the next stop, in ascending order, is tried.
            if (below.Count > 0 && above.Count > 0 && below.Count + above.Count == candidates.Count)
            {
                return true;
            }
        }

        below = above = [];
        return false;
    }

    private static bool IsStopPreset(ChannelPreset preset)
    {
        if (IsStopName(preset))
        {
            return true;
        }

        return preset.Category is ChannelFunctionCategory.GoboStop
            or ChannelFunctionCategory.ColorWheelStop
            or ChannelFunctionCategory.PrismStop
            or ChannelFunctionCategory.AnimationStop;
    }
}
