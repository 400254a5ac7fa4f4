/*
 * Turns a fixture record into a FixtureProfile. Build sorts the channels, converts the 1-based
 * start address to a 0-based base offset and resolves pan, tilt, dimmer, shutter and colour
 * references. It then classifies the kind and fills kind-dependent data on a copy. BuildStrip
 * builds each LED as an LedBar and merges cells, RGB group counts and the channel span. It then
 * classifies the merged profile and rebuilds the beam when the kind differs. The remaining helpers
 * decide a channel's function, whether it is fine, and its physical span.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Data.Fixtures.Wheels;
using RALBENOR.Utils;
namespace RALBENOR.Rendering.Stage.Profiles;

public static partial class FixtureProfileBuilder
{
	public static FixtureProfile Build(FixtureRecord fixture, IGdtfFixtureLookup? gdtf = null, FixtureKind? kind = null)
	{
		// Sorting makes each First… lookup return the lowest-offset match and makes channels[^1]
		// the highest channel.
		var channels = fixture.Channels.OrderBy(c => c.Offset).ToArray();
		// The start address is 1-based, so address 1 gives base 0 and a channel at offset 3 maps
		// to absolute channel 3.
		var baseOffset = fixture.AbsoluteStartAddress - 1;

		ChannelRecord? FirstOfType(ChannelType type) =>
			channels.FirstOrDefault(c => !IsFine(c) && Function(c) == type);

		// This returns the first fine channel whose coarse variant equals the requested type.
		ChannelRecord? FirstCoarseOfType(ChannelType type) =>
			channels.FirstOrDefault(c => IsFine(c) && Function(c).CoarseVariant() == type);
		int CountOfType(ChannelType type) => channels.Count(c => !IsFine(c) && Function(c) == type);

		ChannelRef? ToChannelRef(ChannelType type, bool takeShadowFine)
		{
			var coarse = FirstOfType(type);
			if (coarse is null) return null;
			// Colour and shutter refs pass false, so they never carry a fine channel.
			var fine = takeShadowFine ? FirstCoarseOfType(type) : null;
			return new ChannelRef(baseOffset + coarse.Offset, fine is null ? null : baseOffset + fine.Offset);
		}

		var colourModel = ColourModel.Mono;
		var channelRefs = ImmutableArray<ChannelRef>.Empty;
		// RGB is chosen before CMY, and W counts only alongside RGB; with neither set, the model
		// stays Mono with no colour refs.
		if (ToChannelRef(ChannelType.ColourAdd_R, takeShadowFine: false) is { } r &&
		    ToChannelRef(ChannelType.ColourAdd_G, takeShadowFine: false) is { } g &&
		    ToChannelRef(ChannelType.ColourAdd_B, takeShadowFine: false) is { } b)
		{
			if (ToChannelRef(ChannelType.ColourAdd_W, takeShadowFine: false) is { } w)
			{
				colourModel = ColourModel.Rgbw;
				channelRefs = ImmutableArray.Create(r, g, b, w);
			}
			else
			{
				colourModel = ColourModel.Rgb;
				channelRefs = ImmutableArray.Create(r, g, b);
			}
		}
		else if (ToChannelRef(ChannelType.ColourSub_C, takeShadowFine: false) is { } c &&
		         ToChannelRef(ChannelType.ColourSub_M, takeShadowFine: false) is { } m &&
		         ToChannelRef(ChannelType.ColourSub_Y, takeShadowFine: false) is { } y)
		{
			colourModel = ColourModel.Cmy;
			channelRefs = ImmutableArray.Create(c, m, y);
		}

		// The GDTF lookup runs only when a lookup is supplied and the database id is non-empty.
		var info = gdtf is not null && fixture.DatabaseId != Guid.Empty ? gdtf.GetById(fixture.DatabaseId) : null;
		// The beam and kind are placeholders that are filled on a copy after classification, which
		// reads this profile. Pan and tilt fall back to 540° and 270°. The RGB group count is the
		// smallest of the R, G and B counts, so 4, 4 and 3 give 3.
		var profile = new FixtureProfile(
			fixture.Id,
			ToChannelRef(ChannelType.Pan, takeShadowFine: true),
			ToChannelRef(ChannelType.Tilt, takeShadowFine: true),
			Range(FirstOfType(ChannelType.Pan), 540f),
			Range(FirstOfType(ChannelType.Tilt), 270f),
			ToChannelRef(ChannelType.Dimmer, takeShadowFine: true),
			colourModel,
			channelRefs,
			BeamCapabilities.None,
			ToChannelRef(ChannelType.Shutter, takeShadowFine: false),
			Ranges(FirstOfType(ChannelType.Shutter)),
			fixture.HasVirtualDimmer,
			Math.Min(
				CountOfType(ChannelType.ColourAdd_R),
				Math.Min(CountOfType(ChannelType.ColourAdd_G),
					CountOfType(ChannelType.ColourAdd_B))),
			FixtureKind.Unknown,
			info?.Beam)
		{
			Cells = Cells(fixture, baseOffset),
			FirstChannel = baseOffset,
		};

		// The channel count is the larger of the declared count and the highest offset plus one.
		profile.ChannelCount = Math.Max(fixture.ChannelCount,
			channels.Length > 0 ? channels[^1].Offset + 1 : 0);

		var resolvedKind = kind ?? FixtureKindClassifier.Classify(profile, channels.Select(Function).ToArray(), FixtureLibraryFacts.Of(fixture, info));
		var result = profile.CreateCopy();
		result.Kind = resolvedKind;
		result.Beam = Beam(channels, baseOffset, info, resolvedKind);
		// Disco fixtures expose every channel, fine ones included, as a status channel.
		result.StatusChannels = resolvedKind == FixtureKind.Disco
			? channels.Select(c => new ChannelRef(baseOffset + c.Offset, null)).ToImmutableArray()
			: ImmutableArray<ChannelRef>.Empty;
		return result;
	}

	public static FixtureProfile BuildStrip(IReadOnlyList<FixtureRecord> leds, FixtureKind? kind = null)
	{
		ArgumentNullException.ThrowIfNull(leds);
		if (leds.Count == 0) throw new ArgumentException("Strip needs at least one LED.", nameof(leds));
		// The first LED is built outside the loop to seed the span bounds, and the loop reuses it
		// at index 0.
		var first = Build(leds[0], kind: FixtureKind.LedBar);
		var cells = ImmutableArray.CreateBuilder<LedCell>();
		int groups = 0, firstChannel = first.FirstChannel;
		int end = first.FirstChannel + first.ChannelCount;
		for (var i = 0; i < leds.Count; i++)
		{
			var led = i == 0 ? first : Build(leds[i], kind: FixtureKind.LedBar);
			cells.AddRange(led.Cells);
			groups += led.RgbGroupCount;
			firstChannel = Math.Min(firstChannel, led.FirstChannel);
			end = Math.Max(end, led.FirstChannel + led.ChannelCount);
		}
		var merged = first.CreateCopy();
		merged.Cells = cells.ToImmutable();
		merged.RgbGroupCount = groups;
		merged.FirstChannel = firstChannel;
		// With LEDs at base 10 (3 channels) and base 0 (3 channels), firstChannel is 0, end is 13
		// and the count is 13.
		merged.ChannelCount = end - firstChannel;
		var joined = leds[0].Channels.OrderBy(c => c.Offset).Select(Function).ToArray();
		// Classification sees only the first LED's channel functions.
		var resolvedKind = kind ?? FixtureKindClassifier.Classify(merged, joined, new FixtureLibraryFacts(leds[0].Name, null, null, null, true, null));
		var result = merged.CreateCopy();
		result.Kind = resolvedKind;
		// The beam depends on the kind, so it is rebuilt from the first LED whenever the resolved
		// kind is not LedBar.
		result.Beam = resolvedKind == FixtureKind.LedBar ? first.Beam : Build(leds[0], kind: resolvedKind).Beam;
		return result;
	}

	/// <summary>
	/// channel.Coarse indexes fixture.Channels in its stored order, not by offset.
	/// </summary>
	private static ChannelRef Ref(FixtureRecord fixture, PixelChannel channel, int start) =>
		new(start + fixture.Channels[channel.Coarse].Offset, null);

	private static ChannelType Function(ChannelRecord channel)
	{
		var type = channel.EnrichedMetadata?.ChannelType ?? channel.Metadata.Function;
		// ColourAdd_D keeps its own type; every other type is collapsed to its coarse variant.
		return type is ChannelType.ColourAdd_D ? type : type.CoarseVariant();
	}

	private static WheelChannel WheelOf(ChannelRecord channel)
	{
		var meta = channel.EnrichedMetadata;
		var type = channel.Metadata.Function;
		var name = channel.Metadata.Name;
		// The mapping name stands in when the metadata name is null or empty.
		return WheelChannel.Of(meta, type, name is { Length: > 0 } ? name : channel.MappingName);
	}

	/// <summary>
	/// A channel counts as fine when its type is a fine variant or its enriched metadata flags it
	/// as 16-bit fine.
	/// </summary>
	private static bool IsFine(ChannelRecord c) => (c.EnrichedMetadata?.ChannelType ?? c.Metadata.Function).IsFineVariant()
	                                               || (c.EnrichedMetadata?.Is16BitFine ?? false);

	private static IReadOnlyList<ChannelPreset> PresetsOf(ChannelRecord? channel) => channel?.EnrichedMetadata?.Presets ?? [];

	private static float Range(ChannelRecord? channel, float fallback)
	{
		var (min, max, _) = PhysicalSpan(channel, 0f, fallback);
		// The fallback span runs from 0 to the fallback value, so the result equals the fallback.
		return max - min;
	}

	private static (float Min, float Max, bool Declared) PhysicalSpan(ChannelRecord? channel, float fallbackMin, float fallbackMax)
	{
		ChannelPreset? lowest = null, highest = null;
		foreach (var p in PresetsOf(channel))
		{
			// The low end comes from the preset with the smallest MinValue that has a
			// PhysicalFrom, and the high end from the largest MaxValue that has a PhysicalTo.
			// Equal ends are treated as undeclared.
			if (p.PhysicalFrom is not null && (lowest is null || p.MinValue < lowest.MinValue)) lowest = p;
			if (p.PhysicalTo is not null && (highest is null || p.MaxValue > highest.MaxValue)) highest = p;
		}
		if (lowest?.PhysicalFrom is { } min && highest?.PhysicalTo is { } max && min != max)
			return (min, max, true);
		return (fallbackMin, fallbackMax, false);
	}

	private static bool Covers(SpeedRange span, ChannelPreset preset) =>
		preset.MinValue >= span.Min && preset.MaxValue <= span.Max;

	private static bool TryColourMacroRgb(string? colour, out Vector3 rgb)
	{
		rgb = default;
		if (colour is null) return false;
		ReadOnlySpan<char> hex = colour.AsSpan().TrimStart('#');
		// All leading '#' characters are trimmed and exactly six hex digits must remain; "#FF8000"
		// yields (1, 0.502, 0).
		if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed)) return false;
		rgb = new Vector3((packed >> 16 & 0xFF) / 255f,
			(packed >> 8 & 0xFF) / 255f, (packed & 0xFF) / 255f);
		return true;
	}

	private static ImmutableArray<ShutterRange> Ranges(ChannelRecord? channel)
	{
		var built = ImmutableArray.CreateBuilder<ShutterRange>();
		// Ranges are returned in ascending DMX order, and presets whose category has no shutter
		// meaning are skipped.
		foreach (var p in PresetsOf(channel).OrderBy(p => p.MinValue))
		{
			var kind = p.Category switch
			{
				ChannelFunctionCategory.PowerOff => (ShutterKind?)ShutterKind.Off,
				ChannelFunctionCategory.ShutterClosed => ShutterKind.Closed,
				ChannelFunctionCategory.ShutterOpen or ChannelFunctionCategory.ShutterSlow
					or ChannelFunctionCategory.ShutterMedium or ChannelFunctionCategory.ShutterFast => ShutterKind.Open,
				_ => null,
			};
			if (kind is { } k) built.Add(new ShutterRange(p.MinValue, p.MaxValue, k));
		}
		return built.ToImmutable();
	}
}
