/*
 * Snapshots an OscillationManager by wrapping each of its oscillators in an OscillatorState,
 * keeping the manager's order; the parameterless constructor leaves the list empty.
 */
using System.Collections.Immutable;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

public sealed record OscillationManagerState {
	public OscillationManagerState() { }

	public OscillationManagerState(OscillationManager oscillationManager) {
		ArgumentNullException.ThrowIfNull(oscillationManager);
		Oscillators = oscillationManager.Oscillators.Select(o => new OscillatorState(o))
			.ToImmutableList()
			.WithValueSemantics();
	}

	public ImmutableListWithValueSemantics<OscillatorState> Oscillators { get; init; } = [];
}
