/*
 * Relays a footswitch port-state array to every FootswitchStatusChanged subscriber, and does
 * nothing when there are none.
 */
namespace RALBENOR.Output.Footswitch;

public sealed class Footswitch : IFootswitch
{
	public event EventHandler<bool[]>? FootswitchStatusChanged;
	public void OnFootswitchStatusChanged(object? sender, bool[] ports)
	{
		var handler = FootswitchStatusChanged;
		handler?.Invoke(sender, ports);
	}
}
