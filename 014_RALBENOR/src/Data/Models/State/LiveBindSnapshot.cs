namespace RALBENOR.Data.Models.State;


/// <summary>
/// Ring-transit snapshot of one fader endpoint binding, keyed by <see cref="FaderId"/>.
/// </summary>
public readonly record struct LiveBindSnapshot
{
	/// <summary>
	/// Required, so a snapshot always names the fader it updates.
	/// </summary>
	public required System.Guid FaderId { get; init; }

	public required LiveBindEntry Entry { get; init; }
}
