/*
 * Immutable record holding one oscillator's settings: amount, chase, phase, shape, speed,
 * function, running flag, names and the ids of the faders it drives.
 */
namespace RALBENOR.Data.Models;

[System.Serializable]
public sealed record Oscillator
{
	public Oscillator()
	{
		
	}

	/// <summary>
	/// Each new instance gets a fresh random id unless an initializer sets one.
	/// </summary>
	public Guid Id { get; init; } = Guid.NewGuid();
	public double Amount { get; init; }
	public double Chase { get; init; }
	public Guid[] FadersIds { get; init; } = [];
	public OscillationFunc Func { get; init; }
	public bool IsRunning { get; init; }
	public string Name { get; init; } = string.Empty;
	public double Phase { get; init; }
	public double Shape { get; init; }
	public double Speed { get; init; }
	public string BaseName { get; init; } = string.Empty;
}
