namespace RALBENOR.Data.Fixtures.Gdtf;

/// <summary>
///   Cached result of parsing one channel's ChannelFunctionGroup schedule.
///   A null master id means the group is unconditional (applies on every
///   master DMX value).
/// </summary>
public sealed record GdtfChannelFunctionGroup
{
	public string? ModeMasterChannelId { get; init; }

	public byte? ModeFromDmx { get; init; }

	public byte? ModeToDmx { get; init; }

	public ChannelFunctionCategory Category { get; init; }

	public List<ChannelPreset> Presets { get; init; } = new();

	/// <summary>
	/// Derived from ModeMasterChannelId, so it is left out of JSON and cannot disagree after
	/// reload.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public bool HasModeMaster => ModeMasterChannelId != null;

	public bool IsActiveForMasterValue(byte masterDmx)
	{
		if (!HasModeMaster)
			return true;

		// Both range ends are inclusive; with a master set but either bound missing, the group is
		// never active.
		return ModeFromDmx != null && ModeToDmx != null && masterDmx >= ModeFromDmx.Value && masterDmx <= ModeToDmx.Value;
	}
}
