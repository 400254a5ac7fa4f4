namespace RALBENOR.Data.Models.State;


/// <summary>
/// Ring-transit oscillator entry, keyed by <see cref="OscId"/>.
/// </summary>
public readonly record struct LiveOscillatorEntry
{
	/// <summary>
	/// Required, so every entry names the oscillator it updates or removes.
	/// </summary>
	public required System.Guid OscId { get; init; }

	/// <summary>
	/// True when the snapshot is a tombstone (clear) and the oscillator with this id
	/// is to be treated as removed.
	/// </summary>
	public bool IsCleared { get; init; }

	/// <summary>
	/// Carries no meaning when IsCleared is true; readers should check the flag first.
	/// </summary>
	public OscillatorState State { get; init; }
}
