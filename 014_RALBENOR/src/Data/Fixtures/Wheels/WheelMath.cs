using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace RALBENOR.Data.Fixtures.Wheels;

/// <summary>
/// What a byte <em>is</em>, written once: which stop holds it, and where inside
/// that stop it lies.
/// </summary>
public static class WheelMath
{
	/// <summary>Whether <paramref name="value"/> lies inside <paramref name="min"/>..<paramref name="max"/>, inclusive.</summary>
	public static bool Holds(byte min, byte max, byte value) => value >= min && value <= max;

	/// <summary>Whether a stop holds <paramref name="value"/>. Ends inclusive, and nothing else:
	/// no repair of overlaps or gaps.</summary>
	public static bool Holds<T>(T range, byte value) where T : IDmxRange => Holds(range.Min, range.Max, value);

	/// <summary>The index of the stop that holds <paramref name="value"/>, or -1. Among those that hold it, the narrowest one wins; at a width, the earlier.</summary>
	public static int IndexAt<T>(IReadOnlyList<T> ranges, byte value) where T : IDmxRange =>
		IndexAtCore<IReadOnlyList<T>, T>(ranges, value, null);

	/// <summary>The index of the stop that holds <paramref name="value"/>, or -1. Among those that hold it, the narrowest one wins; at a width, the earlier.</summary>
	public static int IndexAt<T>(ImmutableArray<T> ranges, byte value) where T : IDmxRange =>
		IndexAtCore<ImmutableArray<T>, T>(ranges, value, null);

	/// <summary>The index of the stop that holds <paramref name="value"/>, or -1, among the stops
	/// <paramref name="among"/> accepts. The narrowest one wins; at a width, the earlier.</summary>
	public static int IndexAt<T>(ImmutableArray<T> ranges, byte value, Func<ChannelFunctionCategory, bool>? among) where T : IDmxRange =>
		IndexAtCore<ImmutableArray<T>, T>(ranges, value, among);

	/// <summary>The index of the stop that holds <paramref name="value"/>, or -1, among the stops
	/// <paramref name="among"/> accepts, for a list.</summary>
	public static int IndexAt<T>(IReadOnlyList<T> ranges, byte value, Func<ChannelFunctionCategory, bool>? among) where T : IDmxRange =>
		IndexAtCore<IReadOnlyList<T>, T>(ranges, value, among);

	/// <summary>
	/// Both collection shapes are generic parameters, so ImmutableArray is read without boxing it
	/// into an interface.
	/// </summary>
	private static int IndexAtCore<TRanges, TRange>(TRanges ranges, byte value, Func<ChannelFunctionCategory, bool>? among)
		where TRanges : IReadOnlyList<TRange>
		where TRange : IDmxRange
	{
		int found = -1;
		int narrowest = int.MaxValue;

		for (int at = 0; at < ranges.Count; at++)
		{
			TRange range = ranges[at];
			// Ends are inclusive, so 0..0 holds only 0 and a stop with Min above Max holds
			// nothing.
			if (!Holds(range, value)) continue;
			// The filter applies only to stops that hold the value; a null filter accepts every
			// category.
			if (among is not null && !among(range.Category)) continue;

			// Width is Max minus Min, so 0..9 has width 9 and 5..5 has width 0. With 0..127 and
			// 10..20 both holding 15, the second stop wins.
			int width = range.Max - range.Min;
			// A strict less-than keeps the earlier stop when two stops have equal widths.
			if (width < narrowest)
			{
				found = at;
				narrowest = width;
			}
		}

		return found;
	}

	/// <summary>The stop that holds <paramref name="value"/>, named or not. Null when no stop holds it.</summary>
	public static ChannelPreset? PresetAt(IReadOnlyList<ChannelPreset> presets, byte value)
	{
		int index = IndexAt(presets, value);
		return index < 0 ? null : presets[index];
	}

	/// <summary>The narrowest named stop that holds <paramref name="value"/>; at a width, the earlier. Null when none does.</summary>
	public static ChannelPreset? NamedPresetAt(IReadOnlyList<ChannelPreset> presets, byte value)
	{
		ChannelPreset? named = null;
		int narrowest = int.MaxValue;

		for (int at = 0; at < presets.Count; at++)
		{
			ChannelPreset stop = presets[at];
			// A stop with a null or empty name is skipped even if it is the narrowest, so the
			// answer can differ from PresetAt.
			if (string.IsNullOrEmpty(stop.Name) || !Holds(stop.MinValue, stop.MaxValue, value)) continue;

			int width = stop.MaxValue - stop.MinValue;
			if (width < narrowest)
			{
				named = stop;
				narrowest = width;
			}
		}

		return named;
	}

	/// <summary>Where <paramref name="value"/> lies inside <paramref name="min"/>..<paramref name="max"/>, as a fraction. 0 when the range is empty.</summary>
	public static double FractionIn(int min, int max, double value) => max <= min ? 0 : (value - min) / (max - min);

	/// <summary>
	/// The fraction is clamped to 0..1, and a one-byte stop gives 0. In 0..100, the byte 25 gives
	/// 0.25.
	/// </summary>
	public static float FractionIn(ChannelPreset preset, byte value) =>
		(float)Math.Clamp(FractionIn(preset.MinValue, preset.MaxValue, value), 0, 1);

	/// <summary>A straight line.</summary>
	public static double Lerp(double from, double to, double fraction) => from + fraction * (to - from);

	/// <summary>The physical value at <paramref name="value"/>, interpolated across the stop that
	/// holds it. Null when no stop holds it or that stop states no physical range.</summary>
	public static float? PhysicalAt(IReadOnlyList<ChannelPreset> presets, byte value)
	{
		ChannelPreset? preset = PresetAt(presets, value);
		// Both ends of the physical range are needed; a stop that states only one of them gives
		// null.
		if (preset is not { PhysicalFrom: { } from, PhysicalTo: { } to })
			return null;

		// For a stop 0..100 with a physical range from 0 to 360, the byte 25 gives 90.
		return (float)Lerp(from, to, FractionIn(preset, value));
	}
}
