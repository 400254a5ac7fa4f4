/*
 * Keeps the last known pressed state of two hardware footswitches. Each device report updates one
 * of them and raises FootswitchStatusChanged with both states.
 */
using CommunityToolkit.Diagnostics;

using RALBENOR.Output.OutputDevices.Usb.Ralbenor;

namespace RALBENOR.Output.Footswitch;

public sealed class RalbenorHwFootswitch : IRalbenorHwFootswitch
{
	public const byte FootswitchCount = 2;

	private bool _footswitch0Status;

	private bool _footswitch1Status;

	public event EventHandler<bool[]>? FootswitchStatusChanged;

	public void OnFootswitchStatusChanged(object? sender, bool[] ports)
	{
		var handler = FootswitchStatusChanged;
		handler?.Invoke(sender, ports);
	}

	public void ProcessFootswitchData(RalbenorHwFootswitchParameters data)
	{
		// Numbers 2 and above throw before any state changes.
		Guard.IsLessThan(data.FootswitchNumber, FootswitchCount, nameof(data.FootswitchNumber));

		// Only a state of exactly 1 counts as pressed. For example, a report for number 1 with
		// state 1, while switch 0 is held, gives [true, true].
		var footswitch0Status = data.FootswitchNumber == 0 ? data.FootswitchState == 1 : _footswitch0Status;
		_footswitch0Status = footswitch0Status;

		var footswitch1Status = data.FootswitchNumber == 1 ? data.FootswitchState == 1 : _footswitch1Status;
		_footswitch1Status = footswitch1Status;

		bool[] ports = [footswitch0Status, footswitch1Status];

		OnFootswitchStatusChanged(this, ports);
	}
}
