/*
 * Picks, from a channel's presets, the DMX span that drives a speed fader for one rotation
 * direction, plus a flag from TryMatchesTargetMidpoint. GetDirectionalSpeedRange keeps presets in
 * the given speed categories. It then chooses by signed physical values when any preset has them,
 * and otherwise by "CW"/"CCW" in preset names, widening to all candidates when the direction has
 * none. GetStopValue and GetShakeRange are separate lookups.
 */
namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// Resolves the DMX sub-range of a speed channel for one rotation direction from the channel's presets.
/// </summary>
public static class DirectionalSpeedRange
{
    /// <summary>
    /// Fallback span, returned when there is no speed preset or no non-stop one.
    /// </summary>
    private const int RangeMin = 128;
    private const int RangeMax = 255;

    public static (int Min, int Max) GetDirectionalRange(
        IReadOnlyList<Data.Fixtures.ChannelPreset> presets,
        IReadOnlyList<Data.Fixtures.ChannelFunctionCategory> speedCategories,
        bool isCw)
    {
        var r = GetDirectionalSpeedRange(presets, speedCategories, isCw);
        return (r.Min, r.Max);
    }

    public static SpeedRange GetDirectionalSpeedRange(
        IReadOnlyList<Data.Fixtures.ChannelPreset> presets,
        IReadOnlyList<Data.Fixtures.ChannelFunctionCategory> speedCategories,
        bool isCw)
    {
        List<Data.Fixtures.ChannelPreset> candidates = presets.Where(p => speedCategories.Contains(p.Category)).ToList();
        if (candidates.Count == 0)
            return new SpeedRange(RangeMin, RangeMax, false);

        // With no preset whose physical from and to are both set and not both zero, direction is
        // read from names only; names starting "Stop" are dropped from both pools.
        if (!candidates.Any(p => Preset_HasPhysicalMotion(p)))
        {
            List<Data.Fixtures.ChannelPreset> cw = candidates.Where(p => Preset_IsCw(p) && !Preset_IsStop(p)).ToList();
            List<Data.Fixtures.ChannelPreset> ccw = candidates.Where(p => Preset_IsCcw(p) && !Preset_IsStop(p)).ToList();
            if (cw.Count > 0 || ccw.Count > 0)
            {
                List<Data.Fixtures.ChannelPreset> pool = isCw ? cw : ccw;
                if (pool.Count > 0)
                    return new SpeedRange(pool.Min(p => p.MinValue), pool.Max(p => p.MaxValue), TryMatchesTargetMidpoint(pool));
            }

            // Reached when the requested direction has no named presets; spans every speed preset
            // with the flag false.
            return new SpeedRange(
                    candidates.Min(p => p.MinValue),
                    candidates.Max(p => p.MaxValue),
                    false);
        }

        // The HasValue filters must come first because Preset_IsNegative and Preset_IsPositive
        // dereference both physical values. Clockwise takes negative values and counter-clockwise
        // positive, so a preset from -5 to -1 joins the clockwise set.
        List<Data.Fixtures.ChannelPreset> directional = candidates
            .Where(p => p.PhysicalFrom.HasValue && p.PhysicalTo.HasValue)
            .Where(p => !Preset_EnclosesStop(p))
            .Where(p => isCw ? Preset_IsNegative(p) : Preset_IsPositive(p))
            .ToList();

        if (directional.Count == 0)
        {
            // No preset for this direction, so all non-stop presets of either sign are spanned
            // instead.
            List<Data.Fixtures.ChannelPreset> moving = candidates.Where(p => !Preset_EnclosesStop(p)).ToList();
            if (moving.Count == 0) return new SpeedRange(RangeMin, RangeMax, false);
            return new SpeedRange(moving.Min(p => p.MinValue), moving.Max(p => p.MaxValue), TryMatchesTargetMidpoint(moving));
        }
        return new SpeedRange(directional.Min(p => p.MinValue), directional.Max(p => p.MaxValue), TryMatchesTargetMidpoint(directional));
    }

    /// <summary>
    /// Looks at the lowest-DMX preset: a name meaning fast-to-slow ("F &gt;", "F&gt;", or "Fast"
    /// before "Slow") gives true, "S &gt;"/"S&gt;" gives false, and otherwise magnitudes decide.
    /// For example, lowest preset from -10 and highest ending at -1 gives 10 &gt; 1.001, so true.
    /// </summary>
    private static bool TryMatchesTargetMidpoint(IReadOnlyList<Data.Fixtures.ChannelPreset> presets)
    {
        Data.Fixtures.ChannelPreset? min = presets.MinBy(p => p.MinValue);
        if (min == null) return false;
        string minName = min.Name;
        if (minName.StartsWith("F >", StringComparison.OrdinalIgnoreCase) ||
            minName.StartsWith("F>", StringComparison.OrdinalIgnoreCase) ||
            (minName.Contains("Fast", StringComparison.OrdinalIgnoreCase) &&
            minName.Contains("Slow", StringComparison.OrdinalIgnoreCase) &&
            minName.IndexOf("Fast", StringComparison.OrdinalIgnoreCase) < minName.IndexOf("Slow", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        if (minName.StartsWith("S >", StringComparison.OrdinalIgnoreCase) ||
            minName.StartsWith("S>", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        Data.Fixtures.ChannelPreset? max = presets.MaxBy(p => p.MaxValue);
        if (max == null) return false;
        // Missing physical values count as zero, so a pool without them yields false.
        float minMag = Math.Abs(min.PhysicalFrom ?? 0f);
        float maxMag = Math.Abs(max.PhysicalTo ?? 0f);
        return minMag > maxMag + 0.001f;
    }

    /// <summary>
    /// Returns the midpoint of the first speed preset whose physical from and to are both within
    /// 0.001 of zero, or null when none exists.
    /// </summary>
    public static byte? GetStopValue(IReadOnlyList<Data.Fixtures.ChannelPreset> presets, IReadOnlyList<Data.Fixtures.ChannelFunctionCategory> speedCategories)
    {
        return presets.Where(p => speedCategories.Contains(p.Category)).FirstOrDefault(Preset_EnclosesStop)?.MidpointValue;
    }

    public static (int Min, int Max)? GetShakeRange(IReadOnlyList<Data.Fixtures.ChannelPreset> presets, int? wheelSlotIndex)
    {
        if (!wheelSlotIndex.HasValue) return null;
        // Only the first WheelSlot preset with that index is used; null when none matches.
        Data.Fixtures.ChannelPreset? p = presets.FirstOrDefault(x => x.Category == Data.Fixtures.ChannelFunctionCategory.WheelSlot && x.WheelSlotIndex == wheelSlotIndex);
        return p != null ? (p.MinValue, p.MaxValue) : null;
    }

    private static bool Preset_EnclosesStop(Data.Fixtures.ChannelPreset presets)
    {
        if (!presets.PhysicalFrom.HasValue || !presets.PhysicalTo.HasValue) return false;
        return Math.Abs(presets.PhysicalFrom.Value) < 0.001f && Math.Abs(presets.PhysicalTo.Value) < 0.001f;
    }

    private static bool Preset_IsNegative(Data.Fixtures.ChannelPreset p)
    {
        return p.PhysicalFrom!.Value < -0.001f || p.PhysicalTo!.Value < -0.001f;
    }

    private static bool Preset_IsPositive(Data.Fixtures.ChannelPreset p)
    {
        return p.PhysicalFrom!.Value > 0.001f || p.PhysicalTo!.Value > 0.001f;
    }

    private static bool Preset_IsCw(Data.Fixtures.ChannelPreset p)
    {
        // "CCW" contains "CW", so the second test keeps counter-clockwise names out of the
        // clockwise set.
        return p.Name.Contains("CW", StringComparison.OrdinalIgnoreCase) && !p.Name.Contains("CCW", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Preset_IsCcw(Data.Fixtures.ChannelPreset p)
    {
        return p.Name.Contains("CCW", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Preset_HasPhysicalMotion(Data.Fixtures.ChannelPreset p)
    {
        // A missing value, or an exact 0 to 0, counts as no motion.
        if (!p.PhysicalFrom.HasValue || !p.PhysicalTo.HasValue) return false;
        return !(p.PhysicalFrom.Value == 0f && p.PhysicalTo.Value == 0f);
    }

    private static bool Preset_IsStop(Data.Fixtures.ChannelPreset p)
    {
        return p.Name.StartsWith("Stop", StringComparison.OrdinalIgnoreCase);
    }
}
