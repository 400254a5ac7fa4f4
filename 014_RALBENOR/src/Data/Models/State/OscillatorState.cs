/*
 * Copies an oscillator's settings into an init-only record and turns its fader id list into an
 * immutable list, so later changes to the source list do not reach the copy. The parameterless
 * constructor keeps each property's default.
 */
using System.Collections.Immutable;

using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Immutable, closure-free snapshot of an oscillator, safe to hand to worker threads.
/// </summary>
public sealed record OscillatorState
{

	public OscillatorState()
	{
	}

	public OscillatorState(Oscillator oscillator)
	{
		if (oscillator == null)
		{
			throw new ArgumentNullException("oscillator");
		}

		// An empty source Id is replaced with a new random Guid, so the copy never carries
		// Guid.Empty.
		Id = ((oscillator.Id != Guid.Empty) ? oscillator.Id : Guid.NewGuid());
		Amount = oscillator.Amount;
		Chase = oscillator.Chase;
		FadersIds = oscillator.FadersIds.ToImmutableList().WithValueSemantics();
		Func = oscillator.Func;
		IsRunning = oscillator.IsRunning;
		Name = oscillator.Name;
		// A null base name becomes empty, matching the parameterless constructor's default.
		BaseName = oscillator.BaseName ?? string.Empty;
		Phase = oscillator.Phase;
		Shape = oscillator.Shape;
		Speed = oscillator.Speed;
	}

	public Guid Id
	{
		get;
		init;
	} = Guid.NewGuid();


	public double Amount
	{
		get;
		init;
	}

	public double Chase
	{
		get;
		init;
	}

	public ImmutableListWithValueSemantics<Guid> FadersIds
	{
		get;
		init;
	} = new ImmutableListWithValueSemantics<Guid>();


	public OscillationFunc Func
	{
		get;
		init;
	}

	public bool IsRunning
	{
		get;
		init;
	}

	public string Name
	{
		get;
		init;
	} = string.Empty;


	public string BaseName
	{
		get;
		init;
	} = string.Empty;


	public double Phase
	{
		get;
		init;
	}

	public double Shape
	{
		get;
		init;
	}

	public double Speed
	{
		get;
		init;
	}
}
