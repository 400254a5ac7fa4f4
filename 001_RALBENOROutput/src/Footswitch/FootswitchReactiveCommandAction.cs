/*
 * Adapts a ReactiveUI command with no input and no output into a footswitch action that callers
 * can await.
 */
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;

namespace RALBENOR.Output.Footswitch;

public sealed class FootswitchReactiveCommandAction : IFootswitchAction
{
	private readonly ReactiveCommand<Unit, Unit> _command;

	public FootswitchReactiveCommandAction(ReactiveCommand<Unit, Unit> command)
	{
		if (command == null)
		{
			throw new ArgumentNullException(nameof(command));
		}
		_command = command;
	}

	private ReactiveCommand<Unit, Unit> Command => _command;

	public async Task ExecuteActionAsync(CancellationToken cancellationToken)
	{
		// The token is checked only before the command starts; once Execute is awaited, cancelling
		// does not stop the running command.
		cancellationToken.ThrowIfCancellationRequested();
		await Command.Execute();
	}
}
