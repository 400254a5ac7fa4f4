/*
 * Wraps a delegate that takes a cancellation token as a footswitch action; executing it calls the
 * delegate and returns its task as is.
 */
namespace RALBENOR.Output.Footswitch;

public sealed class FootswitchFuncAction : IFootswitchAction
{
	private readonly Func<CancellationToken,Task> _action;

	private Func<CancellationToken,Task> Action => _action;

	public FootswitchFuncAction(Func<CancellationToken, Task> action)
	{
		if (action == null)
		{
			throw new ArgumentNullException(nameof(action));
		}

		_action = action;
	}

	public Task ExecuteActionAsync(CancellationToken cancellationToken)
	{
		return Action(cancellationToken);
	}

}
