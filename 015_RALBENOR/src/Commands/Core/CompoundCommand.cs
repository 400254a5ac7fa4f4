using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Commands.Core;

/// <summary>
/// Composite command that groups multiple commands into one undoable operation.
/// Commands added to this compound execute in order, and undo in reverse order.
/// </summary>
public sealed class CompoundCommand : IUndoableCommand
{
	/// <summary>
	/// Child order is the execution order; undo walks this list backwards, so later children roll
	/// back before the ones they may depend on.
	/// </summary>
	private readonly List<IUndoableCommand> _commands;
	private readonly string _description;

	/// <summary>
	/// Initializes a new instance of <see cref="CompoundCommand"/>.
	/// </summary>
	/// <param name="description">Human-readable description shown as the undo/redo entry.</param>
	/// <param name="commands">Ordered commands to execute/undo as a single unit.</param>
	public CompoundCommand(string description, IEnumerable<IUndoableCommand> commands)
	{
		if (string.IsNullOrWhiteSpace(description)) throw new ArgumentException("Description cannot be null or empty.", nameof(description));

		// The input is copied once here, so later changes to the caller's sequence do not alter
		// this compound; an empty sequence is allowed and makes execute and undo no-ops.
		var convertedCommands = commands != null ? commands.ToList() : null;
		_commands = convertedCommands ?? throw new ArgumentNullException(nameof(commands));
		this._description = description;
	}

	/// <summary>
	/// Gets a human-readable description of the command.
	/// </summary>
	public string Description => _description;

	/// <summary>
	/// Gets the number of child commands currently grouped in this command.
	/// </summary>
	public int CommandCount => _commands.Count;

	/// <summary>
	/// Executes all child commands in order.
	/// </summary>
	/// <param name="ct">Token used to cancel execution.</param>
	/// <returns>A task that completes when all child commands execute.</returns>
	public async Task ExecuteAsync(CancellationToken ct = default)
	{
		foreach (var command in _commands)
		{
			// Cancellation is checked between children, so a cancelled run leaves earlier children
			// applied and later ones untouched, with no automatic rollback.
			ct.ThrowIfCancellationRequested();
			await command.ExecuteAsync(ct).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Undoes all child commands in reverse order.
	/// </summary>
	/// <param name="ct">Token used to cancel undo.</param>
	/// <returns>A task that completes when all child commands roll back.</returns>
	public async Task UndoAsync(CancellationToken ct = default)
	{
		// Reverse index loop: with three children, undo runs index 2, then 1, then 0.
		for (int i = _commands.Count - 1; i >= 0; i--)
		{
			ct.ThrowIfCancellationRequested();
			await _commands[i].UndoAsync(ct).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Adds a command to the compound before execution or undo.
	/// </summary>
	/// <param name="command">Command to append to the ordered child command list.</param>
	internal void Add(IUndoableCommand command)
	{
		if (command == null) throw new ArgumentNullException(nameof(command));

		// Appending after a run has no effect on that run; the new child takes part only from the
		// next execute or undo.
		_commands.Add(command);
	}
}
