using System.Collections.Generic;
using RALBENOR.Avalonia.Utils.Faders;

namespace RALBENOR.Utils.Faders.MoveFaders;

/// <summary>
/// Provides the functionality of moving faders
/// </summary>
public interface IFaderMover
{
	/// <summary>
	/// Move all faders within the range defined by the min and max percentage
	/// </summary>
	/// <param name="minPercent"></param>
	/// <param name="maxPercent"></param>
	void Move(double minPercent, double maxPercent);

	/// <summary>
	/// returns the IFaderUserValueHandlers that are moved by the FaderMover
	/// </summary>
	IReadOnlyList<IFaderUserValueHandler> Handlers { get; }

	/// <summary>
	/// Called after each <see cref="Move"/> batch dispatches.
	/// </summary>
	System.Action? OnBatchCompleted { get; set; }
}
