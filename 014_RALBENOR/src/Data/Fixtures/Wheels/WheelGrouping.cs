using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace RALBENOR.Data.Fixtures.Wheels;

/// <summary>
/// Which channels ride on which wheel.
///
/// Each selector channel of a wheel is paired with the rotation channel that turns
/// it, read off the channels' types and names: a name that spells the wheel and a
/// number ("GOBO 3", "GOBO 3 SPIN") states the pair, and a selector whose name says
/// "STATIC" takes no rotation beyond the numbered one.
/// </summary>
public static class WheelGrouping
{
	/// <summary>
	/// All three patterns are built once and shared by every call; they are compiled because each
	/// name may be matched several times.
	/// </summary>
	private static readonly Regex Gobo = FormOf("GOBO");
	private static readonly Regex Prism = FormOf("PRISM");
	private static readonly Regex Animation = FormOf("ANIMATION");
	private static readonly Regex Static = new(@"\bSTATIC\b",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	/// <summary>
	/// The channel type that turns a wheel of the given type.
	/// </summary>
	public static ChannelType RotationTypeOf(ChannelType wheelType) => wheelType switch
	{
		ChannelType.Gobo => ChannelType.GoboRotation,
		ChannelType.Prism => ChannelType.PrismRotation,
		ChannelType.AnimationWheel => ChannelType.AnimationWheelRotation,
		_ => throw new ArgumentOutOfRangeException(nameof(wheelType), wheelType,
			"not a wheel that turns."),
	};

	/// <param name="wheelType">
	/// Gobo, Prism or AnimationWheel. Any other type is refused by
	/// <see cref="RotationTypeOf"/>.
	/// </param>
	/// <param name="channels">All channels of one fixture mode, in order.</param>
	/// <param name="read">
	/// Everything the grouping reads off a channel: its type, its name and whether it
	/// is a fine byte.
	/// </param>
	public static ImmutableArray<WheelChannels<T>> WheelsOf<T>(ChannelType wheelType,
		IEnumerable<T> channels, Func<T, WheelChannel> read)
		where T : class
	{
		ChannelType rotationType = RotationTypeOf(wheelType);
		Regex form = FormOf(wheelType);

		// Selectors and rotators keep the fixture's channel order, and the pairing below depends
		// on that order.
		var selectors = new List<(T channel, string name)>();
		var rotators = new List<(T channel, string name)>();

		// Fine and 16-bit variants are changes of precision, not of what the channel
		// does, so they are left out.

		var rotationNames = new List<T>();
		foreach (T channel in channels)
		{
			WheelChannel shown = read(channel);
			// A fine channel is left out by either test: the flag on the channel or a fine channel
			// type.
			if (shown.Is16BitFine || shown.Type.IsFineVariant()) continue;

			ChannelType type = shown.Type.CoarseVariant();
			if (type == wheelType) selectors.Add((channel, shown.Name));
			else if (type == rotationType)
			{
				string? name = shown.Name;
				// A rotation whose name never spells the wheel can't be paired by name and waits
				// in rotationNames for the lone-selector rule below.
				if (name != null && form.IsMatch(name)) rotators.Add((channel, name));
				else rotationNames.Add(channel);
			}
		}

		// The same rule for both halves: the wheel it spells is one it spells.
		List<int?> selectorIndices = selectors.ConvertAll(entry => Index(entry.name, form));
		// Index reads the same pattern on both sides, so "GOBO 3" and "GOBOS 3 SPIN" both give 3.
		List<int?> rotatorIndices = rotators.ConvertAll(entry => Index(entry.name, form));

		var claimed = new bool[rotators.Count];
		var paired = new int[selectors.Count];
		Array.Fill(paired, -1);

		// First, the numbered pairs. "GOBO 3" <-> "GOBO 3 SPIN" is stated by the
		// manufacturer; pairing those first stops an earlier selector taking the one
		// that belongs to {3}.
		for (int index = 0; index < selectors.Count; index++)
		{
			// An unnumbered selector waits for the second pass so it can't take a rotation that a
			// numbered one states.
			if (selectorIndices[index] is not { } number) continue;

			// The number must be equal: "GOBO 3" never takes "GOBO 2 SPIN" here, and it gets -1
			// when no free rotation carries a 3.
			paired[index] = claim(at => rotatorIndices[at] == number);
		}

		// Then the rest, unless the selector is static: a numbered selector takes an
		// unnumbered rotation, an unnumbered selector takes any that is still free.
		for (int index = 0; index < selectors.Count; index++)
		{
			if (paired[index] >= 0) continue;
			// A static selector is only ever paired by number; it never gets a leftover rotation.
			if (isStatic(selectors[index].name)) continue;

			int? selectorIndex = selectorIndices[index];
			// Two numbered channels whose numbers differ never pair. With selector "GOBO 1" and
			// rotators "GOBO 2 SPIN" and "SPIN", only "SPIN" is takable.
			paired[index] = claim(at => !selectorIndex.HasValue || !rotatorIndices[at].HasValue);
		}

		// The builder is sized to selectors.Count so MoveToImmutable succeeds; an empty selector
		// list gives an empty result.
		var result = ImmutableArray.CreateBuilder<WheelChannels<T>>(selectors.Count);
		for (int index = 0; index < selectors.Count; index++)
		{
			result.Add(new WheelChannels<T>(
				selectors[index].channel,
				paired[index] < 0 ? null : rotators[paired[index]].channel));
		}

		// A lone selector left without a rotation takes the first rotation channel
		// whose name does not spell the wheel.
		if (selectors.Count == 1 && paired[0] < 0 && rotationNames.Count > 0 && !isStatic(selectors[0].name))
		{
			// Results are records, so the with expression keeps the selector and replaces only the
			// rotation.
			result[0] = result[0] with { Rotation = rotationNames[0] };
		}

		return result.MoveToImmutable();

		// The first free rotation that takable accepts, claimed; -1 when there is none.
		int claim(Func<int, bool> takable)
		{
			// Scanning in order means a tie always goes to the earliest free rotator.
			for (int at = 0; at < rotators.Count; at++)
			{
				if (claimed[at]) continue;
				if (takable(at))
				{
					claimed[at] = true;
					return at;
				}
			}
			return -1;
		}
	}

	/// <summary>The pattern a wheel's channel names carry.</summary>
	private static Regex FormOf(ChannelType wheelType) => wheelType switch
	{
		ChannelType.Gobo => Gobo,
		ChannelType.Prism => Prism,
		_ => Animation,
	};

	/// <summary>
	/// In "GOBO WHEEL 2" group 1 is "2". The number part is optional, so a bare "GOBO" still
	/// matches with group 1 failed, and a match can begin inside a longer word.
	/// </summary>
	private static Regex FormOf(string form) => new(form + @"S?(?:\s*(?:WHEEL\s*)?(\d+))?",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

	/// <summary>
	/// The number a name gives its wheel, if it gives one.
	///
	/// The first number that follows the wheel's word, as in "GOBO 3". "S" is a
	/// plural; "WHEEL" may stand between the word and the number.
	/// </summary>
	private static int? Index(string? name, Regex form)
	{
		if (string.IsNullOrEmpty(name)) return null;

		// A name can match more than once ("GOBO SPIN GOBO 4"); the first match that carries a
		// number wins, giving 4 here.
		foreach (Match match in form.Matches(name))
		{
			if (match.Groups[1].Success && int.TryParse(match.Groups[1].Value, out int number))
				return number;
		}

		return null;
	}

	private static bool isStatic(string? name) => name is not null && Static.IsMatch(name);
}
