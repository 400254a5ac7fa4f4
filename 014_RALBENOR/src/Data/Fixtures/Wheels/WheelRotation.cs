using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace RALBENOR.Data.Fixtures.Wheels;

/// <summary>
/// What a rotation byte <em>does</em>, when the fixture's wheel has a selector and a
/// rotation channel.
///
/// The selector's stop decides the mode: in <em>angle</em> mode a rotation byte
/// indexes a position of the wheel, in <em>turn</em> mode it spins the wheel, and
/// where the stop says nothing either reading applies.
/// </summary>
public static class WheelRotation
{
	/// <summary>The mode the stop at <paramref name="at"/> of <paramref name="selector"/> puts the
	/// rotation in. <see cref="RotationMode.Either"/> when the stop says nothing about it, or when
	/// <paramref name="at"/> is not a stop of <paramref name="selector"/>.</summary>
	public static RotationMode ModeOf<T>(ImmutableArray<T> selector, int at) where T : IDmxRange =>
		modeOf<ImmutableArray<T>, T>(selector, at);

	/// <summary>The mode the stop at <paramref name="at"/> of <paramref name="selector"/> puts the
	/// rotation in. <see cref="RotationMode.Either"/> when the stop says nothing about it, or when
	/// <paramref name="at"/> is not a stop of <paramref name="selector"/>.</summary>
	public static RotationMode ModeOf<T>(IReadOnlyList<T> selector, int at) where T : IDmxRange =>
		modeOf<IReadOnlyList<T>, T>(selector, at);

	/// <summary>The stop a rotation byte lands in: among the stops the mode reads first, among all
	/// stops second. -1 when no stop holds it.</summary>
	public static int RangeAt<T>(ImmutableArray<T> rotation, byte value, RotationMode mode) where T : IDmxRange
	{
		// Mode Either filters nothing, so it goes straight to the unfiltered search.
		int matched = mode switch
		{
			RotationMode.Angle => WheelMath.IndexAt(rotation, value, IndexedNegative),
			RotationMode.Turn => WheelMath.IndexAt(rotation, value, Turning),
			_ => -1,
		};

		// If no stop of the mode's kind holds the byte, the narrowest stop of any kind is used
		// instead; -1 only when no stop holds it at all.
		return matched >= 0 ? matched : WheelMath.IndexAt(rotation, value);
	}

	/// <summary>List form of <see cref="RangeAt{T}(ImmutableArray{T},byte,RotationMode)"/>.</summary>
	public static int RangeAt<T>(IReadOnlyList<T> rotation, byte value, RotationMode mode) where T : IDmxRange
	{
		int matched = mode switch
		{
			RotationMode.Angle => WheelMath.IndexAt(rotation, value, IndexedNegative),
			RotationMode.Turn => WheelMath.IndexAt(rotation, value, Turning),
			_ => -1,
		};

		return matched >= 0 ? matched : WheelMath.IndexAt(rotation, value);
	}

	/// <summary>
	/// What a rotation byte <em>shows on the icon</em> while the selector stands at
	/// <paramref name="selectorValue"/>.
	///
	/// Null where the byte lands in no stop or in one that stops the wheel, and - when
	/// the selector's stop says nothing about the mode - at 0 or at
	/// <paramref name="home"/>.
	/// </summary>
	public static ChannelFunctionCategory? TurnShown<T>(
		IReadOnlyList<T> selector, byte selectorValue,
		IReadOnlyList<T> rotation, byte rotationValue,
		byte home) where T : IDmxRange
	{
		// A selector byte in no stop gives index -1, which modeOf reads as Either.
		RotationMode mode = ModeOf(selector, WheelMath.IndexAt(selector, selectorValue));

		int at = RangeAt(rotation, rotationValue, mode);
		if (at < 0) return null;

		ChannelFunctionCategory category = rotation[at].Category;
		bool showsNothing = category is ChannelFunctionCategory.GoboStop or ChannelFunctionCategory.PrismOff
			or ChannelFunctionCategory.PrismStop or ChannelFunctionCategory.AnimationStop;
		if (showsNothing) return null;

		// When the mode is known, any category that does not stop the wheel is shown. In Either
		// mode the bytes 0 and home show nothing.
		if (mode != RotationMode.Either || rotationValue != 0 && rotationValue != home)
			return category;

		return null;
	}

	private static bool IndexedNegative(ChannelFunctionCategory category) =>
		category is ChannelFunctionCategory.GoboIndexing or ChannelFunctionCategory.PrismIndexing;

	private static bool Turning(ChannelFunctionCategory category) => category
		is ChannelFunctionCategory.GoboWheelSpin
		or ChannelFunctionCategory.GoboRotating
		or ChannelFunctionCategory.PrismRotation
		or ChannelFunctionCategory.PrismStop
		or ChannelFunctionCategory.AnimationWheelRotation
		or ChannelFunctionCategory.AnimationStop;

	/// <summary>Whether <paramref name="rotation"/>, read in the modes the selector's stops ask for,
	/// lands in an indexing stop at any byte.</summary>
	/// <remarks>
	/// Without a rotation the selector's own stops are read; with an empty selector the rotation
	/// is read in either mode.
	/// </remarks>
	public static bool GivesAngle<T>(IReadOnlyList<T> selector, IReadOnlyList<T>? rotation)
		where T : IDmxRange
	{
		// With no rotation, the selector's own stops are searched for an indexing stop in Either
		// mode.
		if (rotation is null) return AnyByteIndexes(selector, RotationMode.Either);
		if (selector.Count == 0) return AnyByteIndexes(rotation, RotationMode.Either);

		// Each mode the selector's stops ask for is tried once.
		Span<bool> seen = stackalloc bool[3];
		for (int at = 0; at < selector.Count; at++)
		{
			RotationMode mode = ModeOf(selector, at);
			if (seen[(int)mode]) continue;
			seen[(int)mode] = true;

			// Reading the rotation once per distinct mode limits this to at most three scans of
			// 256 bytes each.
			if (AnyByteIndexes(rotation, mode)) return true;
		}

		return false;
	}

	/// <summary>Whether some byte, read in <paramref name="mode"/>, lands in an indexing stop, over all 256 bytes.</summary>
	private static bool AnyByteIndexes<T>(IReadOnlyList<T> rotation, RotationMode mode) where T : IDmxRange
	{
		// The counter is an int, because a byte counter would wrap from 255 to 0 and the loop
		// would never end.
		for (int value = byte.MinValue; value <= byte.MaxValue; value++)
		{
			int at = RangeAt(rotation, (byte)value, mode);
			// Only indexing categories count; a byte that falls back to another stop does not.
			if (at >= 0 && IndexedNegative(rotation[at].Category)) return true;
		}

		return false;
	}

	/// <summary>
	/// Whether a selector stop of this category turns its own wheel, with no rotation
	/// channel needed.
	/// </summary>
	public static bool TurnsByItself(ChannelFunctionCategory selector) => selector
		is ChannelFunctionCategory.GoboRotating or ChannelFunctionCategory.PrismRotation
		or ChannelFunctionCategory.PrismWheelSpin;

	private static RotationMode modeOf<TRanges, TRange>(TRanges selector, int at)
		where TRanges : IReadOnlyList<TRange>
		where TRange : IDmxRange
	{
		// An index outside the list, -1 included, gives Either.
		if (at < 0 || at >= selector.Count) return RotationMode.Either;

		return selector[at].Category switch
		{
			ChannelFunctionCategory.GoboIndexing or ChannelFunctionCategory.PrismIndexing => RotationMode.Angle,
			ChannelFunctionCategory.GoboRotating or ChannelFunctionCategory.GoboWheelSpin
				or ChannelFunctionCategory.PrismRotation or ChannelFunctionCategory.PrismWheelSpin => RotationMode.Turn,
			ChannelFunctionCategory.GoboStatic or ChannelFunctionCategory.GoboShake
				when rotatesGobo<TRanges, TRange>(selector) => RotationMode.Angle,
			ChannelFunctionCategory.PrismInserted
				when turnsPrism<TRanges, TRange>(selector) => RotationMode.Angle,
			_ => RotationMode.Either,
		};
	}

	/// <summary>Whether the selector turns the prism and has no indexing stop of its own.</summary>
	private static bool turnsPrism<TRanges, TRange>(TRanges selector)
		where TRanges : IReadOnlyList<TRange>
		where TRange : IDmxRange
	{
		bool turns = false;
		for (int at = 0; at < selector.Count; at++)
		{
			ChannelFunctionCategory category = selector[at].Category;
			// If any stop indexes the prism, the answer is false, whatever stop comes before it.
			if (category == ChannelFunctionCategory.PrismIndexing) return false;

			turns |= category is ChannelFunctionCategory.PrismRotation or ChannelFunctionCategory.PrismWheelSpin;
		}

		return turns;
	}

	/// <summary>Whether any stop of the selector rotates the gobo.</summary>
	private static bool rotatesGobo<TRanges, TRange>(TRanges selector)
		where TRanges : IReadOnlyList<TRange>
		where TRange : IDmxRange
	{
		for (int at = 0; at < selector.Count; at++)
		{
			if (selector[at].Category == ChannelFunctionCategory.GoboRotating) return true;
		}

		return false;
	}
}
