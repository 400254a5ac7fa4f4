/*
 * Bundles four automation on/off flags into an immutable value that is either all on or copied
 * from a ShowState's four matching flags.
 */
using System.Runtime.CompilerServices;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

public sealed record AutomationSwitches(
		bool Oscillators,
		bool Audio,
		bool Midi,
		bool Vst
		) {

	public static AutomationSwitches AllOn { get; } = new AutomationSwitches(true, true, true, true);

	public static AutomationSwitches Of(ShowState state) => new(
		state.IsOscillatorEnabled, state.IsAudioEnabled,
		state.IsMidiEnabled, state.IsVstEnabled
		);
}
