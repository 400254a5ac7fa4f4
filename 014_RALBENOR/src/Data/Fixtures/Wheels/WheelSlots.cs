namespace RALBENOR.Data.Fixtures.Wheels;

/// <summary>
/// Groups wheel presets by their wheel slot position. The wheels
/// arrive as individual presets — one per gobo, colour, prism and animation —
/// but position only means something against a slot. Slots are the unit of
/// comparison on both ends: at import time when the GDTF model is chosen, and
/// when placed fixtures are checked to carry what a design references.
/// </summary>
public static class WheelSlots
{
    /// <summary>
    /// Whether <paramref name="preset"/> defines a position of wheel
    /// <paramref name="kind"/>. A prism entry without a declared slot index
    /// does not count when its name reads as a sound-active program.
    /// </summary>
    public static bool DefinesSlot(ChannelPreset preset, WheelSlotKind kind)
    {
        // Colour and gobo membership depend only on the category (or a colour value); prism alone
        // also looks at the name and the declared index.
        System.Boolean result;
        switch (kind)
        {
            case WheelSlotKind.Colour:
                result = preset.Category is ChannelFunctionCategory.ColorWheelIndex or ChannelFunctionCategory.ColorWheelSpin
                    || preset.ColorHex != null;
                break;
            case WheelSlotKind.Gobo:
                result = preset.Category is ChannelFunctionCategory.GoboWheelIndex or ChannelFunctionCategory.AnimationGoboSelector
                    || preset.Category == ChannelFunctionCategory.AnimationInsertion;
                break;
            default:
                result = preset.Category == ChannelFunctionCategory.PrismInserted
                    && (preset.WheelSlotIndex > 0 || !AudioName.IsMatch(preset.Name));
                // A declared slot index above zero overrides the name test, so a prism with an
                // explicit index counts even when its name reads as a sound program.
                break;
        }
        return result;
    }

    /// <summary>
    /// Names matching this read the device as a sound-active program rather
    /// than as a light position. <c>4C xLine</c>'s macro list is the reason
    /// the <c>Macro</c> prefix is matched and not just the word.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AudioName = new(
        "\\b(?:macro\\w*|effects?|efx|fx|programm?e?s?|audio|sound)\\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.Compiled
        | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Positions of wheel <paramref name="kind"/> in <paramref name="presets"/>,
    /// collapsed to slots by declared index and, failing that, by name; each
    /// slot's representative is the first in <see cref="SlotMembers"/> order.
    /// </summary>
    public static System.Collections.Immutable.ImmutableArray<ChannelPreset> SlotPresets(
        System.Collections.Generic.IReadOnlyList<ChannelPreset> presets,
        WheelSlotKind kind)
    {
        // The result keeps SlotMembers order, so slot numbers are 1-based positions in ascending
        // range start.
        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<ChannelPreset>();
        var seen = new System.Collections.Generic.HashSet<SlotKey>();

        foreach (var preset in SlotMembers(presets, kind))
        {
            // Only the first preset for each key is kept; later presets with the same index, or
            // the same trimmed upper-cased name, fall into that slot and add none.
            if (seen.Add(SlotKey.Of(preset)))
            {
                builder.Add(preset);
            }
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Presets that <see cref="DefinesSlot"/> for <paramref name="kind"/>,
    /// ordered by the start of their range and, on a tie, by the device's own
    /// declaration order.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<ChannelPreset> SlotMembers(
        System.Collections.Generic.IReadOnlyList<ChannelPreset> presets,
        WheelSlotKind kind)
    {
        var declared = new System.Collections.Generic.List<(ChannelPreset, int)>();
        for (var i = 0; i < presets.Count; i++)
        {
            if (DefinesSlot(presets[i], kind))
            {
                declared.Add((presets[i], i));
            }
        }

        // The index is the tie-break, so presets sharing a MinValue keep the device's declaration
        // order. For example, two at 0 declared third and fifth stay third then fifth.
        declared.Sort(static (a, b) =>
            a.Item1.MinValue == b.Item1.MinValue
                ? a.Item2.CompareTo(b.Item2)
                : a.Item1.MinValue.CompareTo(b.Item1.MinValue));

        foreach (var d in declared)
        {
            yield return d.Item1;
        }
    }

    /// <summary>
    /// 1-based slot <paramref name="preset"/> belongs to among
    /// <paramref name="slotPresets"/>, or <c>null</c> when it reaches no
    /// position of the device.
    ///
    /// A preset with the same slot key as a position belongs to it. Spins and
    /// shakes are next matched by name, and a spin that no name places is
    /// resolved by range.
    /// </summary>
    public static System.Int32? SlotOf(
        ChannelPreset preset,
        System.Collections.Immutable.ImmutableArray<ChannelPreset> slotPresets)
    {
        var key = SlotKey.Of(preset);
        // An exact key match wins before any name or range rule, so a position preset always maps
        // to its own slot.
        for (System.Int32 i = 0; i < slotPresets.Length; i++)
        {
            if (SlotKey.Of(slotPresets[i]) == key)
            {
                return i + 1;
            }
        }

        // Only spins can fall back to range; shakes are placed by name or not at all.
        var spinUp = preset.Category is
            ChannelFunctionCategory.GoboWheelSpin or
            ChannelFunctionCategory.GoboSpin or
            ChannelFunctionCategory.AnimationWheelSpin or
            ChannelFunctionCategory.AnimationSpin;

        var byName = spinUp || preset.Category is
            ChannelFunctionCategory.GoboShake or
            ChannelFunctionCategory.AnimationWheelShake or
            ChannelFunctionCategory.AnimationShake;
        if (byName)
        {
            var named = MatchByName(preset.Name, slotPresets);
            if (named is not null)
            {
                return named;
            }
        }

        // An empty slot list returns null here, since the range fallback would otherwise report
        // slot one for a device that has no positions.
        if (!spinUp || slotPresets.Length <= 0)
        {
            return null;
        }

        return FirstSlotAboveRest(preset, slotPresets);
    }

    /// <summary>
    /// Continuous rotation cannot name the slot it runs from, since its
    /// declaration names nothing. The last slot whose range starts at or
    /// below the spin's own is taken, or slot one when none does.
    /// </summary>
    private static System.Int32 FirstSlotAboveRest(ChannelPreset spin, System.Collections.Immutable.ImmutableArray<ChannelPreset> slotPresets)
    {
        // Slot one is the fallback when every slot starts above the spin. Otherwise the last
        // qualifying slot wins: with slot starts 0, 10, 20 and a spin at 15, the result is 2.
        System.Int32 result = 1;
        for (var i = 0; i < slotPresets.Length; i++)
        {
            // This relies on slotPresets being sorted by MinValue, as SlotPresets returns them, so
            // the last hit is also the highest start at or below the spin.
            if (slotPresets[i].MinValue <= spin.MinValue)
            {
                result = i + 1;
            }
        }

        return result;
    }

    /// <summary>
    /// 1-based slot whose representative name begins <paramref name="name"/>,
    /// preferring the longest — "ANIM_5A" before "ANIM_5". The match stops at
    /// a word boundary, so "ANIM_5" cannot answer for "ANIM_5A Inwards".
    /// </summary>
    private static System.Int32? MatchByName(string name, System.Collections.Immutable.ImmutableArray<ChannelPreset> slotPresets)
    {
        var trimmed = name.Trim();

        System.Int32? result = null;
        System.Int32 longest = 0;
        for (System.Int32 i = 0; i < slotPresets.Length; i++)
        {
            var declared = slotPresets[i].Name.Trim();
            // Empty declared names are skipped, because every string starts with the empty string
            // and would otherwise match.
            if (declared.Length == 0 || !trimmed.StartsWith(declared, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The boundary check means "ANIM_5" matches "ANIM_5 In" and "ANIM_5", but not
            // "ANIM_5A".
            if (trimmed.Length > declared.Length && char.IsLetterOrDigit(trimmed[declared.Length]))
            {
                continue;
            }

            // The comparison is strict, so between equally long names the earlier slot wins.
            if (result is null || declared.Length > longest)
            {
                result = i + 1;
                longest = declared.Length;
            }
        }

        return result;
    }

    /// <summary>
    /// The first preset of wheel <paramref name="category"/> that belongs to
    /// <paramref name="slot"/>, or <c>null</c> when the device has none there.
    /// </summary>
    public static ChannelPreset? PresetFor(
        System.Collections.Generic.IReadOnlyList<ChannelPreset> presets,
        System.Collections.Immutable.ImmutableArray<ChannelPreset> slotPresets,
        System.Int32 slot,
        ChannelFunctionCategory category)
    {
        // Presets are scanned in the device's own order, not slot order, so the first declared
        // preset of the category wins.
        foreach (ChannelPreset preset in presets)
        {
            if (preset.Category == category && SlotOf(preset, slotPresets) == slot)
            {
                return preset;
            }
        }

        return null;
    }

    /// <summary>
    /// Identity of a wheel position: a declared slot index, with colour split
    /// arms kept apart from plain positions, or else the trimmed, upper-cased name.
    /// </summary>
    private readonly record struct SlotKey(System.Int32 Index, string Name, bool Split)
    {
        public static SlotKey Of(ChannelPreset preset)
        {
            // Only a positive index counts; null, zero or negative indexes fall back to the name
            // key.
            if (preset.WheelSlotIndex is { } index && index > 0)
            {
                // The name is dropped for indexed presets, so differently named presets with the
                // same index share a slot unless only one of them is a colour split.
                return new SlotKey(index, string.Empty, preset.Category == ChannelFunctionCategory.ColorSplit);
            }

            // Name keys ignore case and surrounding whitespace, so "Red " and "red" are the same
            // slot.
            return new SlotKey(0, preset.Name.Trim().ToUpperInvariant(), false);
        }
    }
}
