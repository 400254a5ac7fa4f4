namespace RALBENOR.ObveZa;

/// <summary>
/// Describes the single fixture the Easter egg drives.
/// </summary>
internal static class StageFixture
{
	/// <summary>
	/// The name of the fixture this control surface drives.
	/// </summary>
	public const string FixtureName = "RALBENOR Stage Head";

	/// <summary>
	/// Patches its eight channels from universe one, channel one, each defaulting
	/// to the home state of the light.
	/// </summary>
	public static RALBENOR.Data.Fixtures.FixtureRecord Describe()
	{
		// Each channel's default is read from the home state, so the patch and the light start out
		// matching.
		StageLightState l = StageLightState.Home;
		// Channel order here fixes the order the session reads values back into the light's eight
		// fields.
		System.Collections.Immutable.ImmutableArray<RALBENOR.Data.Fixtures.ChannelRecord> cs =
		[
			Channel(0, "Pan", RALBENOR.Data.Fixtures.ChannelType.Pan, l.Pan),
			Channel(1, "Tilt", RALBENOR.Data.Fixtures.ChannelType.Tilt, l.Tilt),
			Channel(2, "Dimmer", RALBENOR.Data.Fixtures.ChannelType.Dimmer, l.Dimmer),
			Channel(3, "Red", RALBENOR.Data.Fixtures.ChannelType.Red, l.Red),
			Channel(4, "Green", RALBENOR.Data.Fixtures.ChannelType.Green, l.Green),
			Channel(5, "Blue", RALBENOR.Data.Fixtures.ChannelType.Blue, l.Blue),
			Channel(6, "Zoom", RALBENOR.Data.Fixtures.ChannelType.Zoom, l.Zoom),
			Channel(
				7,
				"Shutter",
				RALBENOR.Data.Fixtures.ChannelType.Shutter,
				l.Shutter,
				Presets())
		];
		// ChannelCount follows the array, so it stays eight as long as eight channels are listed.
		return new RALBENOR.Data.Fixtures.FixtureRecord
		{
			Id = System.Guid.NewGuid(),
			Name = FixtureName,
			Universe = 1,
			StartChannel = 1,
			ChannelCount = (ushort)cs.Length,
			Channels = cs,
			Source = RALBENOR.Data.Fixtures.FixtureSource.Manual
		};
	}

	/// <summary>
	/// The same name, type and default go into both metadata records, so the two always agree.
	/// </summary>
	private static RALBENOR.Data.Fixtures.ChannelRecord Channel(
		ushort index,
		string name,
		RALBENOR.Data.Fixtures.ChannelType type,
		byte value,
		System.Collections.Immutable.ImmutableArray<RALBENOR.Data.Fixtures.ChannelPreset>? presets = null) =>
		new(
			System.Guid.NewGuid(),
			index,
			new RALBENOR.Data.Fixtures.LedChannelMetadata { Name = name, Function = type, DefaultValue = value },
			"",
			new RALBENOR.Data.Fixtures.ChannelMetadata
			{
				Name = name,
				ChannelType = type,
				DefaultValue = value,
				Presets = presets ?? System.Collections.Immutable.ImmutableArray<RALBENOR.Data.Fixtures.ChannelPreset>.Empty
			});

	/// <summary>
	/// The shutter's presets: closed below DMX 32, open up to 63, and strobe
	/// over the rest.
	/// </summary>
	private static System.Collections.Immutable.ImmutableArray<RALBENOR.Data.Fixtures.ChannelPreset> Presets() =>
	[
		new()
		{
			// Closed sits under the Unknown category, unlike the Open and Strobe ranges. The three
			// ranges cover 0 to 255 with no gaps and no overlaps.
			Name = "Closed",
			MinValue = 0,
			MaxValue = 31,
			Category = RALBENOR.Data.Fixtures.ChannelFunctionCategory.Unknown
		},
		new()
		{
			Name = "Open",
			MinValue = 32,
			MaxValue = 63,
			Category = RALBENOR.Data.Fixtures.ChannelFunctionCategory.Shutter
		},
		new()
		{
			Name = "Strobe",
			MinValue = 64,
			MaxValue = 255,
			Category = RALBENOR.Data.Fixtures.ChannelFunctionCategory.Strobe
		}
	];
}
